/*
 * Implements the provider interface for MySQL: it runs commands, converts values between .NET and
 * database form, and generates SQL from classes marked with attributes. The builders read
 * DBPropAttribute or DBMethodParamAttribute markings by reflection. They put table and column
 * names into the SQL text and values into "?"-prefixed parameters converted by ToDBValue. The
 * Execute methods then open the command's own connection, run the command and dispose both. Reads
 * turn database NULL back into MinValue or empty sentinels through FromDBValue, the mirror of
 * ToDBValue. The schema methods query information_schema for the configured database and return
 * CREATE TABLE, ALTER TABLE and CREATE PROCEDURE scripts as strings without running them.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Reflection;
using System.Text;
using MySql.Data.MySqlClient;

namespace EllaTix {
	class MySqlDBProvider : IDBProvider {
		/// <summary>
		/// Cached connection string; null means it has not been read yet.
		/// </summary>
		private string _ConnectionString;
		public string ConnectionString {
			// On first read, loads the "MySql" entry from the application configuration and keeps
			// it; assigning null makes the next read load it again.
			get {
				if (_ConnectionString == null)
					_ConnectionString = System.Configuration.ConfigurationManager.ConnectionStrings["MySql"].ToString();
				return _ConnectionString;
			}
			set {
				_ConnectionString = value;
			}
		}
		/// <summary>
		/// False, matching CreateStoredProcedure, which refuses procedures that declare table-type
		/// parameters.
		/// </summary>
		public bool SupportsTableParameters { get { return false; } }

		#region DB Commands
		/// <summary>
		/// Fills a DataSet with every result set the command returns. A multi-statement command,
		/// like the one in CurrentSchema, yields one DataTable per SELECT. Because the command and
		/// its connection are disposed on return, each command built here is run only once.
		/// </summary>
		public DataSet ExecuteQuery(IDbCommand cmd) {
			DataSet result = new DataSet();
			using (cmd.Connection){
			using (cmd) {
				cmd.Connection.Open();
				using (MySqlDataAdapter dataAdapter = new MySqlDataAdapter((MySqlCommand)cmd)) {
					dataAdapter.Fill(result);
				}
			}
			}
			return result;
		}

		/// <summary>
		/// Converts the first column of the first row to T through FromDBValue. A NULL, or no row
		/// at all (ADO.NET returns null then), becomes the type's sentinel, e.g. Int32.MinValue for
		/// int. With BuildInsert this returns the new identity value.
		/// </summary>
		public T ExecuteScalar<T>(IDbCommand cmd) {
			using (cmd.Connection) {
			using (cmd) {
				cmd.Connection.Open();
				Object result = cmd.ExecuteScalar();
				return (T)FromDBValue(result, typeof(T));
			}
			}
		}

		/// <summary>
		/// Runs the command for its side effects only; any row count from the driver is discarded.
		/// </summary>
		public void ExecuteNonQuery(IDbCommand cmd) {
			using (cmd.Connection) {
			using (cmd) {
				cmd.Connection.Open();
				cmd.ExecuteNonQuery();
			}
			}
		}

		/// <summary>
		/// Empty command text, for builders that set CommandText after adding parameters.
		/// </summary>
		public IDbCommand GetDBCommand() {
			return GetDBCommand("");
		}
		/// <summary>
		/// Every command gets a new connection of its own, which the Execute methods dispose after
		/// use.
		/// </summary>
		public IDbCommand GetDBCommand(string sql) {
			return new MySqlCommand(sql, new MySqlConnection(ConnectionString));
		}
		public IDbDataParameter GetParameter(string ParameterName, object ParameterValue) {
			return new MySqlParameter(ParameterName, ParameterValue);
		}
		#endregion

		#region Utilities
		/// <summary>
		/// Maps a .NET value to what is stored. null, empty strings and each numeric or DateTime
		/// MinValue become DBNull, the inverse of FromDBValue's NULL mapping. Over-long strings are
		/// cut to MaxLength, TimeSpan becomes a DateTime offset from 1900-01-01, and bool becomes 1
		/// or 0. Types not listed, such as enums, pass through unchanged.
		/// </summary>
		public object ToDBValue(object obj, DBPropAttribute dbProp) {
			if (obj == null) return DBNull.Value;
			// The switch is on the runtime type name, so a boxed nullable arrives here as its
			// underlying type.
			switch (obj.GetType().ToString()) {
				case "System.String":
					if (obj.ToStringSafe() == String.Empty)
						return DBNull.Value;
					else {
						// Truncates only when a positive MaxLength is set, e.g. MaxLength 10 turns
						// "HelloWorld!!" into "HelloWorld".
						if (dbProp != null && dbProp.MaxLength > 0 && ((string)obj).Length > dbProp.MaxLength)
							return ((string)obj).Substring(0, dbProp.MaxLength);
						break;
					}
				case "System.Int32":
					if (obj.ToInt() == Int32.MinValue)
						return DBNull.Value;
					break;
				case "System.Int64":
					if (obj.ToLong() == Int64.MinValue)
						return DBNull.Value;
					break;
				case "System.Double":
					if (obj.ToDouble() == Double.MinValue)
						return DBNull.Value;
					break;
				case "System.Decimal":
					if (obj.ToDecimal() == Decimal.MinValue)
						return DBNull.Value;
					break;
				case "System.DateTime":
					if (obj.ToDateTime() == DateTime.MinValue)
						return DBNull.Value;
					break;
				case "System.TimeSpan":
					if (((TimeSpan?)obj) == TimeSpan.MinValue || obj == null)
						return DBNull.Value;
					else {
						// A TimeSpan is stored in a datetime column: 1h30m becomes 1900-01-01
						// 01:30:00, and FromDBValue subtracts the same base date to get 1h30m
						// back.
						DateTime d = new DateTime(1900, 01, 01);
						return d.Add((TimeSpan)obj);
					}
				case "System.Boolean":
					// Booleans go to the tinyint(1) column type that DBTypeName gives them.
					return Convert.ToInt32(obj);
			}
			return obj;
			
		}

		/// <summary>
		/// Maps a database value to objType. NULL becomes the sentinel that ToDBValue turns back
		/// into NULL (empty string, MinValue, false). Unlisted types get null on NULL and the raw
		/// value otherwise.
		/// </summary>
		public object FromDBValue(object value, Type objType) {
			if (value == null || value == DBNull.Value) {
				// For unsigned types MinValue is 0, so a NULL read as uint or ulong is
				// indistinguishable from a stored 0.
				switch (objType.ToString()) {
					case "System.String":
						return String.Empty;
					case "System.Int32":
						return Int32.MinValue;
					case "System.UInt32":
						return UInt32.MinValue;
					case "System.Int64":
						return Int64.MinValue;
					case "System.UInt64":
						return UInt64.MinValue;
					case "System.Double":
						return Double.MinValue;
					case "System.Decimal":
						return Decimal.MinValue;
					case "System.DateTime":
						return DateTime.MinValue;
					case "System.TimeSpan":
						return TimeSpan.MinValue;
					case "System.Boolean":
						return false;

				}
				return null;
			}

			switch (objType.ToString()) {
				case "System.String":
					return value.ToStringSafe();
				case "System.UInt32":
					return Convert.ToUInt32(value);
				case "System.Int32":
					return value.ToInt();
				case "System.UInt64":
					return Convert.ToUInt64(value);
				case "System.Int64":
					return value.ToLong();
				case "System.Double":
					return value.ToDouble();
				case "System.Decimal":
					return value.ToDecimal();
				case "System.DateTime":
					return value.ToDateTime();
				case "System.TimeSpan":
					// A datetime at or before DateTime.MinValue reads back as TimeSpan.MinValue,
					// the same sentinel used for NULL.
					if (value.ToDateTime() > DateTime.MinValue)
						return value.ToDateTime() - new DateTime(1900, 01, 01);
					else
						return TimeSpan.MinValue;
				case "System.Boolean":
					return value.ToBool();
				case "System.SByte":
					return Convert.ToSByte(value);
			}
			return value;
		}

		/// <summary>
		/// Typed shortcut; the cast fails when FromDBValue returns null for a value type not listed
		/// there.
		/// </summary>
		public T FromDBValue<T>(object value) { 
			return (T)FromDBValue(value, typeof(T));
		}


		#endregion

		#region SQL Code Generation Methods

		#region Select
		/// <summary>
		/// Selects one row by primary key. The names go into the text, and only the key value is a
		/// parameter.
		/// </summary>
		public IDbCommand BuildSelect(BaseDBObject obj) {
			IDbCommand cmd = GetDBCommand();
			String stbSQL = String.Format("SELECT * FROM {0} WHERE {1} = ?{1}", obj.TableName, obj.PrimaryKeyName);
			cmd.Parameters.Add(GetParameter("?" + obj.PrimaryKeyName, obj.PrimaryKeyValue));
			cmd.CommandText = stbSQL;
			return cmd;
		}
		#endregion

		#region Update
		/// <summary>
		/// Sets every non-key column whose DBPropAttribute has AutoUpdate, and leaves other columns
		/// unchanged in the row.
		/// </summary>
		public IDbCommand BuildUpdate(BaseDBObject obj) {
			IDbCommand cmd = GetDBCommand();
			StringBuilder stbSQL = new StringBuilder();
			stbSQL.AppendFormat("UPDATE {0} SET ", obj.TableName);

			foreach (PropertyInfo prop in obj.GetType().GetProperties()) {
				DBPropAttribute dbProp = null;
				object[] attrs = prop.GetCustomAttributes(typeof(DBPropAttribute), true);
				if (attrs != null && attrs.Length > 0) dbProp = attrs[0] as DBPropAttribute;

				// Only the first DBPropAttribute on a property is read; properties without one are
				// ignored.
				if (dbProp != null && !dbProp.IsPrimaryKey && dbProp.AutoUpdate){
					stbSQL.AppendFormat("{0} = ?{0}, ", dbProp.ColumnName);
					cmd.Parameters.Add(GetParameter("?" + dbProp.ColumnName, ToDBValue(prop.GetValue(obj, null), dbProp)));
				}
				
			}
			// Removes only the comma of the final ", ", so the kept space separates the last
			// assignment from WHERE.
			stbSQL.Remove(stbSQL.Length - 2, 1);
			stbSQL.AppendFormat("WHERE {0} = ?{0}", obj.PrimaryKeyName);
			// The key parameter is added last, and its name differs from the SET parameters
			// because key columns are skipped above.
			cmd.Parameters.Add(GetParameter("?" + obj.PrimaryKeyName, obj.PrimaryKeyValue));
			cmd.CommandText = stbSQL.ToString();
			return cmd;
		}
		#endregion

		#region Insert
		public IDbCommand BuildInsert(BaseDBObject obj) {
			IDbCommand cmd = GetDBCommand();
			StringBuilder stbInsertLHS = new StringBuilder();
			stbInsertLHS.AppendFormat("INSERT INTO {0} (", obj.TableName);
			StringBuilder stbInsertRHS = new StringBuilder("VALUES(");

			foreach (PropertyInfo prop in obj.GetType().GetProperties()) {
				DBPropAttribute dbProp = null;
				object[] attrs = prop.GetCustomAttributes(typeof(DBPropAttribute), true);
				if (attrs != null && attrs.Length > 0) dbProp = attrs[0] as DBPropAttribute;


				if (dbProp != null && !dbProp.IsPrimaryKey) {
					stbInsertLHS.AppendFormat("{0}, ", dbProp.ColumnName);
					stbInsertRHS.AppendFormat("?{0}, ", dbProp.ColumnName);
					cmd.Parameters.Add(GetParameter("?" + dbProp.ColumnName, ToDBValue(prop.GetValue(obj, null), dbProp)));
				}

			}
			// Strips the trailing ", " from both the column list and the value list before they
			// are joined.
			stbInsertLHS.Remove(stbInsertLHS.Length - 2, 2);
			stbInsertRHS.Remove(stbInsertRHS.Length - 2, 2);
			stbInsertLHS.AppendFormat(") {0}); select @@identity;", stbInsertRHS.ToString());
			cmd.CommandText = stbInsertLHS.ToString();
			return cmd;
		}
		#endregion

		#region Delete
		public IDbCommand BuildDelete(BaseDBObject obj) {
			IDbCommand cmd = GetDBCommand();
			String stbSQL = String.Format("DELETE FROM {0} WHERE {1} = ?{1}", obj.TableName, obj.PrimaryKeyName);
			cmd.Parameters.Add(GetParameter("?" + obj.PrimaryKeyName, obj.PrimaryKeyValue));
			cmd.CommandText = stbSQL;
			return cmd;
		}
		#endregion

		#region SelectAll
		/// <summary>
		/// Returns all rows with no parameters.
		/// </summary>
		public IDbCommand BuildSelectAll(BaseDBObject obj) {
			return GetDBCommand(
				String.Format("SELECT * FROM {0}", obj.TableName)
			);
		}
		#endregion

		#region SelectByForeignKey
		/// <summary>
		/// foreignKeyProp is used as the column name in the SQL, and the value is converted with no
		/// MaxLength truncation.
		/// </summary>
		public IDbCommand BuildSelectByForeignKey(BaseDBObject obj, string foreignKeyProp, object foreignKeyValue) {
			IDbCommand cmd = GetDBCommand(String.Format("SELECT * FROM {0} WHERE {1} = ?{1}",
									obj.TableName, foreignKeyProp));
			cmd
				.Parameters.Add(GetParameter(String.Format("?{0}", foreignKeyProp), ToDBValue(foreignKeyValue, null)));
			return cmd;
		}

		#endregion

		#region BuildSelectByForeignKeys
		/// <summary>
		/// Builds one equality per name/value pair joined with AND. The arrays must be non-empty
		/// and of equal length, otherwise ArgumentException.
		/// </summary>
		public IDbCommand BuildSelectByForeignKeys(BaseDBObject obj, string[] foreignKeyProp, object[] foreignKeyValue) {
			if (foreignKeyProp.Length < 1 || foreignKeyProp.Length != foreignKeyValue.Length) throw new ArgumentException("Invalid Array Length");
			IDbCommand cmd = GetDBCommand();
			StringBuilder stbSQL = new StringBuilder();
			stbSQL.AppendFormat("SELECT * FROM {0} ", obj.TableName);
			for (int i=0;i<foreignKeyProp.Length;i++){
				if (i == 0)
					stbSQL.AppendFormat("WHERE {0} = ?{0} ", foreignKeyProp[i]);
				else
					stbSQL.AppendFormat("AND {0} = ?{0} ", foreignKeyProp[i]);
				cmd.Parameters.Add(GetParameter(foreignKeyProp[i], ToDBValue(foreignKeyValue[i], null)));
			}
			cmd.CommandText = stbSQL.ToString();
			return cmd;
		}
		#endregion
		#endregion

		#region Calling Procedures
		/// <summary>
		/// Produces "call Proc(?a,?b)" from the DBMethodParamAttribute properties, in reflection
		/// order, with values converted by ToDBValue. With no parameters the text ends as "call
		/// Proc()".
		/// </summary>
		public IDbCommand BuildProcedure(BaseDBMethod obj) {
			
			IDbCommand cmd = GetDBCommand(
								"call " + obj.ProcedureName + "("
							);
			// The timeout is taken from the method object, so long procedures can set their own.
			cmd.CommandTimeout = obj.CommandTimeout;
			foreach (PropertyInfo prop in obj.GetType().GetProperties()) {
				DBMethodParamAttribute dbProc = null;
				object[] attrs = prop.GetCustomAttributes(typeof(DBMethodParamAttribute), true);
				if (attrs != null && attrs.Length > 0) dbProc = attrs[0] as DBMethodParamAttribute;

				if (dbProc != null) {
					cmd.Parameters.Add(GetParameter("?" + dbProc.ParameterName, ToDBValue(prop.GetValue(obj, null), null)));
					cmd.CommandText = cmd.CommandText + "?" + dbProc.ParameterName + ",";
				}
			}
			// Trims the trailing comma left by the last parameter before closing the call.
			cmd.CommandText = cmd.CommandText.TrimEnd(new char[] { ',' }) + ")";
			return cmd;
		}

		#endregion

		#region Meta Data

		/// <summary>
		/// Returns two tables: Tables[0] lists the table's columns with type, nullability, default
		/// and length, and Tables[1] lists its key constraints with referenced table and column.
		/// The schema is the Database named in the connection string, parsed without opening a
		/// connection.
		/// </summary>
		private DataSet CurrentSchema(Type dBClassType) {
			DBClassAttribute dbClass = dBClassType.GetAttribute<DBClassAttribute>();
			if (dbClass == null) throw new MissingDataBaseAttribute("No Table Name Defined", this);

			string stbSql = @"SELECT Column_Name, Column_Default, Is_Nullable, Data_Type, Character_Maximum_Length
                            FROM Information_Schema.COLUMNS
                            WHERE Table_Name = ?TableName
                            AND Table_Schema = ?TableSchema;

                            SELECT kcu.Constraint_Name, kcu.Column_Name, kcu.Referenced_Table_Name, kcu.Referenced_Column_Name, tc.Constraint_Type
                            FROM Information_Schema.KEY_COLUMN_USAGE kcu
                            INNER JOIN Information_Schema.TABLE_CONSTRAINTS tc ON tc.Constraint_Name = kcu.Constraint_Name
                            WHERE kcu.Table_Name = ?TableName
                            AND kcu.Table_Schema = ?TableSchema
                            AND tc.Table_Schema = ?TableSchema
                            AND tc.Table_Name = kcu.Table_Name;";
			IDbCommand cmd = GetDBCommand(stbSql);
			cmd.Parameters.Add(GetParameter("?TableName", dbClass.TableName));
			cmd.Parameters.Add(GetParameter("?TableSchema", new MySqlConnection(ConnectionString).Database));
			return ExecuteQuery(cmd);
		}
		/// <summary>
		/// Looks up the routine by name in the same database the connection string names.
		/// </summary>
		protected DataSet CurrentProc(Type dBMethodType) {
			DBMethodAttribute dbMethodAtt = dBMethodType.GetAttribute<DBMethodAttribute>();
			if (dbMethodAtt == null) throw new MissingDataBaseAttribute("No Proc Name Defined", this);

			string stbSql = @"SELECT  ROUTINE_NAME, ROUTINE_TYPE, ROUTINE_CATALOG, ROUTINE_DEFINITION, CREATED, LAST_ALTERED 
                            FROM Information_Schema.ROUTINES 
                            WHERE ROUTINE_SCHEMA = ?RoutineSchema 
                            AND ROUTINE_NAME = ?RoutineName;";
			IDbCommand cmd = GetDBCommand(stbSql);
			cmd.Parameters.Add(GetParameter("?RoutineName", dbMethodAtt.ProcedureName));
			cmd.Parameters.Add(GetParameter("?RoutineSchema", new MySqlConnection(ConnectionString).Database));
			return ExecuteQuery(cmd);
		}

		#region Tables
		/// <summary>
		/// A table counts as existing when information_schema reports at least one column for it.
		/// </summary>
		public bool TableExists(Type dBClassType) {
			return CurrentSchema(dBClassType).Tables[0].Rows.Count > 0;
		}

		/// <summary>
		/// Returns a CREATE TABLE script as text and does not run it. Classes with Skip return a
		/// note instead. Each mapped property becomes a column. Primary-key columns are put first
		/// and made AUTO_INCREMENT, and each DBForeignKeyAttribute adds a named
		/// FK_&lt;table&gt;_&lt;referenced table&gt;_&lt;column&gt; constraint.
		/// </summary>
		public string CreateTable(Type dBClassType) {
			DBClassAttribute dbClass = dBClassType.GetAttribute<DBClassAttribute>();
			if (dbClass == null) throw new MissingDataBaseAttribute("No Table Name Defined", this);
			if (dbClass.Skip) return string.Format("{0} Skipped \r\n", dbClass.TableName);
			StringBuilder stbProps = new StringBuilder();
			string stbPrim = string.Empty;
			StringBuilder stbForeign = new StringBuilder();

			foreach (PropertyInfo prop in dBClassType.GetProperties()) {
				DBPropAttribute dbProp = null;
				object[] attrs = prop.GetCustomAttributes(typeof(DBPropAttribute), true);
				if (attrs != null && attrs.Length > 0) dbProp = attrs[0] as DBPropAttribute;

				if (dbProp != null) {
					DBForeignKeyAttribute foreignKey = null;
					object[] fkAttributes = prop.GetCustomAttributes(typeof(DBForeignKeyAttribute), true);
					if (fkAttributes != null && fkAttributes.Length > 0) foreignKey = fkAttributes[0] as DBForeignKeyAttribute;

					if (dbProp.IsPrimaryKey) {
						
						// Inserting at position 0 puts the key column ahead of the columns already
						// appended.
						stbProps.Insert(0,
							String.Format("\t`{0}` {1} {2}{3}{4},\r\n",
								dbProp.ColumnName,
								DBTypeName(prop.PropertyType, dbProp, foreignKey),
								dbProp.AllowNull ? "NULL" : "NOT NULL",
								dbProp.DefaultValue != null ? String.Format(" DEFAULT {0}", ToDBValue(dbProp.DefaultValue, dbProp)) : "",
								dbProp.IsPrimaryKey ? " AUTO_INCREMENT" : ""
								)
						);
						// Only one PRIMARY KEY clause is kept; with several key properties the
						// last one seen wins.
						stbPrim = String.Format("\r\n\tPRIMARY KEY (`{0}`),", dbProp.ColumnName);

					} else {
						stbProps.AppendFormat("\t`{0}` {1} {2}{3}{4},\r\n",
								dbProp.ColumnName,
								DBTypeName(prop.PropertyType, dbProp, foreignKey),
								dbProp.AllowNull ? "NULL" : "NOT NULL",
								dbProp.DefaultValue != null ? String.Format(" DEFAULT {0}", ToDBValue(dbProp.DefaultValue, dbProp)) : "",
								dbProp.IsPrimaryKey ? " AUTO_INCREMENT" : "");
					}
					if (foreignKey != null) {
						stbForeign.AppendFormat("\r\n\tCONSTRAINT `FK_{0}_{1}_{2}` FOREIGN KEY (`{2}`) REFERENCES `{1}` (`{3}`),",
							dbClass.TableName, foreignKey.ReferenceTableName, dbProp.ColumnName, foreignKey.ReferenceColumnName);

					}
				}
			}
			StringBuilder stbSql = new StringBuilder();
			stbSql.AppendFormat("CREATE TABLE `{0}` (\r\n", dbClass.TableName);
			stbSql.Append(stbProps);
			stbSql.Append(stbPrim);
			stbSql.Append(stbForeign);
			// Drops the final character, which is the trailing comma when a PRIMARY KEY or
			// CONSTRAINT clause ends the list.
			stbSql.Remove(stbSql.Length - 1, 1);
			stbSql.Append("\r\n);");
			return stbSql.ToString();
		}
		/// <summary>
		/// Chooses the MySQL column type for a property. Strings use MaxLength: int.MaxValue gives
		/// longtext, a positive value gives varchar(n), and otherwise varchar(2000); International
		/// adds utf8. For Double and Decimal, MaxLength is the scale, e.g. 2 gives decimal(18,2).
		/// Enums map to int, and unlisted types to an empty string.
		/// </summary>
		private string DBTypeName(Type propType, DBPropAttribute dBPropAtt, DBForeignKeyAttribute dbForKey) {
			switch (propType.ToString()) {
				case "System.String":
					string strFormat = (dBPropAtt.International) ? "varchar({0}) character set utf8" : "varchar({0})";
					if (dBPropAtt.MaxLength == int.MaxValue)
						return (dBPropAtt.International) ? "longtext character set utf8" : "longtext";
					if (dBPropAtt.MaxLength > 0)
						return string.Format(strFormat, dBPropAtt.MaxLength);
					else
						return string.Format(strFormat,2000);
				case "System.Int32":
					return "int";
				case "System.Int64":
					// Keys and foreign keys are unsigned so that a referencing column's type
					// matches the unsigned bigint key it points to.
					if (dBPropAtt.IsPrimaryKey || dbForKey != null)
						return "bigint(20) unsigned";
					return "bigint(20)";
				case "System.Double":
				case "System.Decimal":
					if (dBPropAtt.MaxLength > 0)
						return string.Format("decimal(18,{0})", dBPropAtt.MaxLength);
					else
						return "decimal(18,4)";
				case "System.DateTime":
					return "datetime";
				case "System.TimeSpan":
					return "datetime";
				case "System.Boolean":
					return "tinyint(1)";
				case "System.Byte[]":
				case "System.Object":
					if (dBPropAtt.MaxLength > 0 && dBPropAtt.MaxLength<int.MaxValue)
						return string.Format("varbinary({0})", dBPropAtt.MaxLength.ToString());
					else
						return "longblob";

			}
			if (propType.IsEnum)
				return "int";

			return "";
		}
		#endregion

		#region Automatic Behaviours
		/// <summary>
		/// Same test as TableExists, applied to information_schema.ROUTINES.
		/// </summary>
		public bool ProcExists(Type dBMethodType) {
			return CurrentProc(dBMethodType).Tables[0].Rows.Count > 0;
		}
		public string MissingStoredProcedure(Type dBMethodType) {
			return "";
		}
		/// <summary>
		/// The create script starts with DROP PROCEDURE IF EXISTS, so it also serves as the alter
		/// script.
		/// </summary>
		public string AlterStoredProcedure(Type dBMethodType) {
			return CreateStoredProcedure(dBMethodType);
		}

		/// <summary>
		/// Returns a mysql-client script that drops and recreates the procedure, using the last
		/// DBMethodBodyAttribute marked for MySql as its body. Parameters are declared as
		/// param&lt;Name&gt;, and every "?" in the body becomes "param", so "?Id" in the body
		/// matches paramId. Returns an empty string without a DBMethodAttribute.
		/// </summary>
		public string CreateStoredProcedure(Type dBMethodType) {
			StringBuilder stbProc = new StringBuilder();
			DBMethodAttribute dbAttMethod = dBMethodType.GetAttribute<DBMethodAttribute>();
			if (dbAttMethod == null) return "";
			string body = string.Empty;
			foreach (var attr in dBMethodType.GetAttributes<DBMethodBodyAttribute>()) {
				if (attr.DB == DBMS.MySql) body = attr.Body;
			}

			// DELIMITER $$ lets the semicolons inside the body stay inside the CREATE statement.
			stbProc.AppendLine("DELIMITER $$");
			stbProc.AppendFormat("DROP PROCEDURE IF EXISTS `{0}`$$\r\n", dbAttMethod.ProcedureName);
			stbProc.AppendLine();
			stbProc.AppendFormat("CREATE PROCEDURE `{0}`( ", dbAttMethod.ProcedureName);

			foreach (PropertyInfo prop in dBMethodType.GetProperties()) {
				DBMethodParamAttribute dbProc = null;
				object[] attrs = prop.GetCustomAttributes(typeof(DBMethodParamAttribute), true);
				if (attrs != null && attrs.Length > 0) dbProc = attrs[0] as DBMethodParamAttribute;

				if (dbProc != null) {
					if (string.IsNullOrEmpty(dbProc.ParameterTableType))
						stbProc.AppendFormat("\r\n\tparam{0} {1},", dbProc.ParameterName, DBTypeName(dbProc.ParameterType, new DBPropAttribute(""), null));
					else
						return string.Format("-- {0} cannot be created with table parameters", dbAttMethod.ProcedureName);
				}
			}
			// Removes the last parameter's comma, or the space after "(" when there are no
			// parameters.
			stbProc.Remove(stbProc.Length - 1, 1);
			stbProc.AppendLine("\r\n)");
			stbProc.AppendLine("BEGIN");
			stbProc.AppendLine();
			stbProc.AppendFormat("\t{0}\r\n", body.Replace("?","param"));
			stbProc.AppendLine();
			stbProc.AppendLine("END$$");
			stbProc.AppendLine("DELIMITER ;");
			return stbProc.ToString();	
		}

		/// <summary>
		/// Returns an ALTER TABLE script that brings the table in line with the class, or an empty
		/// string when nothing differs. Non-key columns are added when missing and redefined with
		/// CHANGE when their type, length, nullability or default differs. Key columns and columns
		/// that exist only in the database are left alone.
		/// </summary>
		public string AlterTable(Type dBClassType) {
			DBClassAttribute dbClass = dBClassType.GetAttribute<DBClassAttribute>();
			if (dbClass == null) throw new MissingDataBaseAttribute("No Table Name Defined", this);
			if (dbClass.Skip) return string.Format("{0} Skipped \r\n", dbClass.TableName);

			DataSet ds = CurrentSchema(dBClassType);
			StringBuilder stbProps = new StringBuilder();
			StringBuilder stbForeign = new StringBuilder();

			foreach (PropertyInfo prop in dBClassType.GetProperties()) {
				DBPropAttribute dbProp = null;
				object[] attrs = prop.GetCustomAttributes(typeof(DBPropAttribute), true);
				if (attrs != null && attrs.Length > 0) dbProp = attrs[0] as DBPropAttribute;

				if (dbProp != null) {
					DBForeignKeyAttribute foreignKey = null;
					object[] fkAttributes = prop.GetCustomAttributes(typeof(DBForeignKeyAttribute), true);
					if (fkAttributes != null && fkAttributes.Length > 0) foreignKey = fkAttributes[0] as DBForeignKeyAttribute;

					if (!dbProp.IsPrimaryKey) {
						bool colExists = false;
						bool colMatches = true;
						foreach (DataRow dr in ds.Tables[0].Rows) { //For Each Column
							if (dr["Column_Name"].ToStringSafe().ToLower() == dbProp.ColumnName.ToLower()) {
								colExists = true;
								// The comparison is by substring: "varchar(100)" matches Data_Type
								// "varchar" and, in the next check, length "(100)".
								string checkType = DBTypeName(prop.PropertyType, dbProp, foreignKey);
								if (!checkType.Contains(dr["Data_Type"].ToStringSafe()))
									colMatches = false;
								if (dr["Character_Maximum_Length"].ToStringSafe().Length > 0)
									if (!checkType.Contains(string.Format("({0})", dr["Character_Maximum_Length"].ToStringSafe())))
										colMatches = false;
								if ((dr["Is_Nullable"].ToStringSafe() == "YES" && !dbProp.AllowNull)
									|| (dr["Is_Nullable"].ToStringSafe() == "NO" && dbProp.AllowNull))
									colMatches = false;
								// Defaults match when both are absent, or when the schema text
								// equals the ToDBValue form of the class default.
								if (((dr["Column_Default"] != DBNull.Value && dbProp.DefaultValue == null)
									|| (dr["Column_Default"] == DBNull.Value && dbProp.DefaultValue != null)
									|| (dr["Column_Default"] != DBNull.Value && dbProp.DefaultValue != null
									&& dr["Column_Default"].ToStringSafe() != ToDBValue(dbProp.DefaultValue, dbProp).ToStringSafe())))
									colMatches = false;
								break;
							}
						}
						if (colExists) {
							if (!colMatches)
								stbProps.AppendFormat("\tCHANGE `{0}` `{0}` {1} {2}{3}{4},\r\n",
									dbProp.ColumnName,
									DBTypeName(prop.PropertyType, dbProp, foreignKey),
									dbProp.AllowNull ? "NULL" : "NOT NULL",
									dbProp.DefaultValue != null ? String.Format(" DEFAULT {0}", ToDBValue(dbProp.DefaultValue, dbProp)) : "",
									dbProp.IsPrimaryKey ? " AUTO_INCREMENT" : ""
									);
						} else {
							stbProps.AppendFormat("\tADD COLUMN `{0}` {1} {2}{3}{4},\r\n",
								dbProp.ColumnName,
								DBTypeName(prop.PropertyType, dbProp, foreignKey),
								dbProp.AllowNull ? "NULL" : "NOT NULL",
								dbProp.DefaultValue != null ? String.Format(" DEFAULT {0}", ToDBValue(dbProp.DefaultValue, dbProp)) : "",
								dbProp.IsPrimaryKey ? " AUTO_INCREMENT" : "");
						}
					}

					if (foreignKey != null) {
						string constraintName = string.Empty;
						// Finds the existing constraint on this column that references the same table
						// and column.
						foreach (DataRow dr in ds.Tables[1].Rows) { //For Each Constraint
							if (dr["Column_Name"].ToStringSafe().ToLower() == dbProp.ColumnName.ToLower()
								&& dr["Referenced_Table_Name"].ToStringSafe().ToLower() == foreignKey.ReferenceTableName.ToLower()
								&& dr["Referenced_Column_Name"].ToStringSafe().ToLower() == foreignKey.ReferenceColumnName.ToLower()) {
								constraintName = dr["Constraint_Name"].ToStringSafe();
								break;
							}
						}
						string newConstraintName = string.Format("FK_{0}_{1}_{2}", dbClass.TableName, foreignKey.ReferenceTableName, dbProp.ColumnName);
						// A constraint is only rewritten when its name differs from
						// FK_<table>_<referenced table>_<column>.
						if (constraintName.ToLower() != newConstraintName.ToLower()) {
							// The new constraint is added before the old one is dropped, all
							// within the same ALTER statement.
							stbForeign.AppendFormat("\r\n\tADD CONSTRAINT `{0}` FOREIGN KEY (`{2}`) REFERENCES `{1}` (`{3}`),",
								newConstraintName, foreignKey.ReferenceTableName, dbProp.ColumnName, foreignKey.ReferenceColumnName);
							if (constraintName != string.Empty)
								stbForeign.AppendFormat("\r\n\tDROP FOREIGN KEY `{0}`,", constraintName);
						}
					}
				}
			}
			if (stbProps.Length + stbForeign.Length > 0) {
				StringBuilder stbSql = new StringBuilder();
				stbSql.AppendFormat("ALTER TABLE `{0}` \r\n", dbClass.TableName);
				stbSql.Append(stbProps);
				stbSql.Append(stbForeign);
				// Strips any mix of trailing commas and whitespace left by the last CHANGE, ADD or
				// constraint clause before the semicolon.
				while (stbSql[stbSql.Length - 1] == '\r' || stbSql[stbSql.Length - 1] == '\n' || stbSql[stbSql.Length - 1] == ' '
						|| stbSql[stbSql.Length - 1] == ',' || stbSql[stbSql.Length - 1] == '\t') //End Characters
					stbSql.Remove(stbSql.Length - 1, 1); //Erase Last
				stbSql.Append(";");
				return stbSql.ToString();
			} else {
				return string.Empty;
			}

			
		}
		#endregion
		#endregion



	}
}
