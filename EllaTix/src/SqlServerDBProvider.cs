/*
 * Implements IDBProvider for SQL Server. It builds ADO.NET commands for row-level CRUD on
 * attribute-mapped objects and for stored procedure calls, runs them, and converts values in both
 * directions between .NET and the database. Sentinel values (an empty string, MinValue,
 * Guid.Empty) stand for NULL: ToDBValue turns them into DBNull and FromDBValue turns DBNull back
 * into them, so the two switches must stay in step. Every command from GetDBCommand carries its
 * own new SqlConnection, and the Execute methods open it and then dispose both the command and the
 * connection. The schema and procedure sections read reflected attributes and INFORMATION_SCHEMA
 * or sys catalog rows, and return T-SQL script text with GO separators instead of running it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Data.SqlClient;
using System.Data;
using System.Reflection;
using System.Configuration;
 
namespace EllaTix
{
	class SqlServerDBProvider : IDBProvider
	{
		
		#region Properties
		
		/// <summary>
		/// Backing field for ConnectionString. Null means the value has not been read from
		/// configuration yet.
		/// </summary>
		protected string _ConnectionString;
		/// <summary>
		/// Reads the "SqlServer" entry from the configuration connection strings on the first get
		/// and caches it. Assigning the property first skips the configuration lookup altogether.
		/// </summary>
		public virtual string ConnectionString
		{
			get
			{
				if (_ConnectionString == null)
					_ConnectionString = ConfigurationManager.ConnectionStrings["SqlServer"].ToString();
				return _ConnectionString;
			}
			set
			{
				_ConnectionString = value;
			}
		}
		
		/// <summary>
		/// Always true. Table-valued parameters are written as "AS &lt;type&gt; READONLY" in the
		/// procedure scripts below.
		/// </summary>
		public virtual bool SupportsTableParameters
		{
			get
			{
				return true;
			}
		}
		
		#endregion
		
		#region Execute
		
		/// <summary>
		/// Fills one DataTable for each result set the command returns. CurrentSchema, for example,
		/// reads Tables[0] and Tables[1] from its two-statement batch. The cast to SqlCommand means
		/// the command must come from GetDBCommand or another SqlClient source. The command and its
		/// connection are disposed on return, so a command can be executed only once.
		/// </summary>
		public DataSet ExecuteQuery(IDbCommand cmd)
		{
			DataSet res = new DataSet();
 
			using (cmd.Connection)
			{
				using (cmd)
				{
					cmd.Connection.Open();
 
					using (SqlDataAdapter da = new SqlDataAdapter((SqlCommand)cmd))
					{
						da.Fill(res);
					}
				}
			}
			return res;
		}

		/// <summary>
		/// Returns the first column of the first row, mapped through FromDBValue. A NULL result or
		/// an empty result set therefore comes back as the sentinel for T, for example int.MinValue
		/// for int. BuildInsert's trailing Scope_Identity() is read this way to get a new long key.
		/// </summary>
		public T ExecuteScalar<T>(IDbCommand cmd)
		{
			using (cmd.Connection)
			{
				using (cmd)
				{
					cmd.Connection.Open();
					
					object o = cmd.ExecuteScalar();
					return (T)FromDBValue(o, typeof(T));
				}
			}
		}
		
		/// <summary>
		/// Opens the connection, runs the command and disposes both. Row counts and results are
		/// discarded.
		/// </summary>
		public void ExecuteNonQuery(IDbCommand cmd)
		{
			using (cmd.Connection)
			{
				using (cmd)
				{
					cmd.Connection.Open();
					cmd.ExecuteNonQuery();
				}
			}
		}
		
		/// <summary>
		/// The command starts with empty text. The Build methods assign CommandText after they have
		/// added the parameters.
		/// </summary>
		public IDbCommand GetDBCommand()
		{
			return GetDBCommand("");
		}
		
		/// <summary>
		/// Each call creates a new, unopened SqlConnection, so commands never share a connection.
		/// The Execute methods own opening and disposing it.
		/// </summary>
		public IDbCommand GetDBCommand(string sql)
		{
			return new SqlCommand(sql, new SqlConnection(ConnectionString));
		}
		
		/// <summary>
		/// SqlParameter infers the SQL type from the runtime type of the value. Callers in this
		/// class pass values that have already been through ToDBValue, so missing values arrive as
		/// DBNull.Value.
		/// </summary>
		public IDbDataParameter GetParameter(string ParameterName, object ParameterValue)
		{
			return new SqlParameter(ParameterName, ParameterValue);
		}
		
		#endregion
		
		#region Utils
		/// <summary>
		/// Maps a .NET value to what is sent to SQL Server, choosing the branch by the full runtime
		/// type name. Examples: int.MinValue becomes DBNull; 42 stays 42; "" becomes DBNull;
		/// "abcdef" with MaxLength 4 becomes "abcd"; true becomes 1. Types with no case, such as
		/// enums or byte arrays, pass through unchanged.
		/// </summary>
		public object ToDBValue(object obj, DBPropAttribute dbProp)
		{
			if (obj == null)
				return DBNull.Value;
			
			switch (obj.GetType().ToString())
			{
				case "System.String":
					// An empty string is stored as NULL, never as ''.
					if (obj.ToStringSafe() == string.Empty)
						return DBNull.Value;
					// Strings are truncated only when an attribute is supplied with a positive
					// MaxLength. Callers that pass null, such as the foreign-key selects and
					// BuildProcedure, never truncate.
					if (dbProp != null && dbProp.MaxLength > 0 && ((string)obj).Length > dbProp.MaxLength)
						return ((string)obj).Substring(0, dbProp.MaxLength);
					break;
				case "System.Int32":
					if (((int)obj) == int.MinValue)
						return DBNull.Value;
					break;
				case "System.Int64":
					if (((long)obj) == long.MinValue)
						return DBNull.Value;
					break;
				case "System.Guid":
					if (((Guid)obj) == Guid.Empty)
						return DBNull.Value;
					break;
				case "System.Double":
					if (((double)obj) == double.MinValue)
						return DBNull.Value;
					break;
				case "System.Decimal":
					if (((decimal)obj) == decimal.MinValue)
						return DBNull.Value;
					break;
				case "System.DateTime":
					if (((DateTime)obj) == DateTime.MinValue)
						return DBNull.Value;
					break;
				case "System.TimeSpan":
					// A TimeSpan is stored in a DATETIME column (see DBTypeName) as the fixed base
					// date plus the span. For example, 1h30m becomes the base date at 01:30.
					// TimeSpan.MinValue means NULL.
					if (((TimeSpan?)obj) == (TimeSpan.MinValue) || obj == null)
						return DBNull.Value;
					return new DateTime(1900, 1, 1).Add((TimeSpan)obj);
				case "System.Boolean":
					// A Boolean becomes the integer 0 or 1 for BIT columns. The same value appears
					// as the literal in generated DEFAULT clauses.
					return Convert.ToInt32(obj);
			}
			return obj;
		}

		/// <summary>
		/// Reverse of ToDBValue. NULL or DBNull becomes the sentinel for objType, or null for a
		/// type without a case. Any other value is converted by the matching helper, and unlisted
		/// types are returned as read.
		/// </summary>
		public object FromDBValue(object value, Type objType)
		{
			if (value == null || value == DBNull.Value)
			{
				// The sentinels mirror the NULL checks in ToDBValue. For UInt32 and UInt64 the
				// sentinel is 0, so a stored 0 and a NULL read back the same.
				switch (objType.ToString())
				{
					case "System.String":
						return string.Empty;
					case "System.Int32":
						return int.MinValue;
					case "System.UInt32":
						return uint.MinValue;
					case "System.Int64":
						return long.MinValue;
					case "System.UInt64":
						return ulong.MinValue;
					case "System.Guid":
						return Guid.Empty;
					case "System.Double":
						return double.MinValue;
					case "System.Decimal":
						return decimal.MinValue;
					case "System.DateTime":
						return DateTime.MinValue;
					case "System.TimeSpan":
						return TimeSpan.MinValue;
					case "System.Boolean":
						return false;
				}
				return null;
			}

			switch (objType.ToString())
			{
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
				case "System.Guid":
					return value.ToGuid();
				case "System.Double":
					return value.ToDouble();
				case "System.Decimal":
					return value.ToDecimal();
				case "System.DateTime":
					return value.ToDateTime();
				case "System.TimeSpan":
					// Inverse of the TimeSpan case in ToDBValue: the base date is subtracted. A
					// stored base date at 01:30 yields 01:30:00. A value that is not after
					// DateTime.MinValue yields TimeSpan.MinValue.
					if (value.ToDateTime() > DateTime.MinValue)
						return value.ToDateTime().Subtract(new DateTime(1900, 1, 1));
					else
						return TimeSpan.MinValue;
				case "System.Boolean":
					return value.ToBool();
				case "System.SByte":
					return Convert.ToSByte(value);
			}

			// Values whose target type has no case, such as enums or byte arrays, are returned
			// exactly as the reader supplied them.
			return value;
		}
		
		/// <summary>
		/// Typed wrapper over FromDBValue. The result is unboxed straight to T.
		/// </summary>
		public T FromDBValue<T>(object value) {
			return (T)FromDBValue(value, typeof(T));
		}
		
		#endregion
		
		#region Build Common Statements
		
		public IDbCommand BuildSelect(BaseDBObject obj)
		{
			IDbCommand cmd = GetDBCommand();
			string sql = string.Format("SELECT * FROM dbo.{0} WHERE {1} = @{1}", obj.TableName, obj.PrimaryKeyName);
			
			if (obj.PrimaryKeyType == BaseDBObject.ePKType.Long)
				cmd.Parameters.Add(GetParameter("@" + obj.PrimaryKeyName, obj.PrimaryKeyValue));
			if (obj.PrimaryKeyType == BaseDBObject.ePKType.Guid)
				cmd.Parameters.Add(GetParameter("@" + obj.PrimaryKeyName, obj.PrimaryKeyGuidValue));
			
			cmd.CommandText = sql;
			
			return cmd;
		}
		
		/// <summary>
		/// The SET list covers each public property that has a DBPropAttribute, is neither kind of
		/// primary key, and has AutoUpdate set. Values pass through ToDBValue, so sentinels are
		/// written as NULL and strings are cut to MaxLength.
		/// </summary>
		public IDbCommand BuildUpdate(BaseDBObject obj)
		{
			IDbCommand cmd = GetDBCommand();
			StringBuilder sql = new StringBuilder();

			sql.AppendFormat("UPDATE dbo.{0} SET ",obj.TableName);
			
			foreach (PropertyInfo prop in obj.GetType().GetProperties())
			{
				DBPropAttribute dbProp = null;

				// Inherited attributes count, and only the first DBPropAttribute found on a
				// property is used.
				object[] o = prop.GetCustomAttributes(typeof (DBPropAttribute), true);
				if (o != null && o.Length != 0) dbProp = o[0] as DBPropAttribute;

				if (dbProp != null && !dbProp.IsPrimaryKey && !dbProp.IsGuidPrimaryKey && dbProp.AutoUpdate)
				{
					sql.AppendFormat("{0} = @{0}, ", dbProp.ColumnName);
					cmd.Parameters.Add(GetParameter("@" + dbProp.ColumnName, ToDBValue(prop.GetValue(obj, null), dbProp)));
				}
			}
			// Removes just the comma of the trailing ", " and keeps the space before WHERE. For
			// example, "SET A = @A, B = @B, " becomes "SET A = @A, B = @B WHERE Id = @Id".
			sql.Remove(sql.Length - 2, 1);
			sql.AppendFormat("WHERE {0} = @{0}", obj.PrimaryKeyName);

			if (obj.PrimaryKeyType == BaseDBObject.ePKType.Long)
				cmd.Parameters.Add(GetParameter("@" + obj.PrimaryKeyName, obj.PrimaryKeyValue));
			if (obj.PrimaryKeyType == BaseDBObject.ePKType.Guid)
				cmd.Parameters.Add(GetParameter("@" + obj.PrimaryKeyName, obj.PrimaryKeyGuidValue));
			
			cmd.CommandText = sql.ToString();
			
			return cmd;
		}
		
		/// <summary>
		/// Inserts every mapped property except the identity key (IsPrimaryKey). Guid key columns
		/// are included, so the guid held on the object is sent after ToDBValue.
		/// </summary>
		public IDbCommand BuildInsert(BaseDBObject obj)
		{
			IDbCommand cmd = GetDBCommand();
			StringBuilder sql = new StringBuilder();
			
			sql.AppendFormat("INSERT INTO dbo.{0} (", obj.TableName);
			StringBuilder val = new StringBuilder("VALUES(");
			
			foreach (PropertyInfo prop in obj.GetType().GetProperties())
			{
				DBPropAttribute dbProp = null;

				object[] o = prop.GetCustomAttributes(typeof (DBPropAttribute), true);
				if (o != null && o.Length != 0) dbProp = o[0] as DBPropAttribute;
				
				
				if (dbProp != null && !dbProp.IsPrimaryKey)
				{
					sql.AppendFormat("{0}, ", dbProp.ColumnName);
					val.AppendFormat("@{0}, ", dbProp.ColumnName);
					cmd.Parameters.Add(GetParameter("@" + dbProp.ColumnName, ToDBValue(prop.GetValue(obj, null), dbProp)));
				}
			}
			
			// Drops the trailing ", " from both the column list and the VALUES list so that the
			// two stay aligned.
			sql.Remove(sql.Length - 2, 2);
			val.Remove(val.Length - 2, 2);
			
			sql.AppendFormat(") {0});", val.ToString());

			// For identity keys, Scope_Identity() is appended so that ExecuteScalar returns the
			// new key. The full text then reads "INSERT INTO dbo.T (A, B) VALUES(@A, @B); select
			// Scope_Identity();".
			if (obj.PrimaryKeyType == BaseDBObject.ePKType.Long)
				sql.Append(" select Scope_Identity();");
			
			cmd.CommandText = sql.ToString();
			
			return cmd;
		}
		
		/// <summary>
		/// Deletes one row by primary key, using the same parameter choice as BuildSelect.
		/// </summary>
		public IDbCommand BuildDelete(BaseDBObject obj)
		{
			IDbCommand cmd = GetDBCommand();
			string sql = string.Format("DELETE FROM dbo.{0} WHERE {1} = @{1}", obj.TableName, obj.PrimaryKeyName);
			
			if (obj.PrimaryKeyType == BaseDBObject.ePKType.Long)
				cmd.Parameters.Add(GetParameter("@" + obj.PrimaryKeyName, obj.PrimaryKeyValue));
			if (obj.PrimaryKeyType == BaseDBObject.ePKType.Guid)
				cmd.Parameters.Add(GetParameter("@" + obj.PrimaryKeyName, obj.PrimaryKeyGuidValue));
			
			cmd.CommandText = sql;
			
			return cmd;
		}
		
		/// <summary>
		/// Returns every row of the mapped table, with no parameters.
		/// </summary>
		public IDbCommand BuildSelectAll(BaseDBObject obj)
		{
			return GetDBCommand(string.Format("SELECT * FROM dbo.{0}", obj.TableName));
		}

		/// <summary>
		/// foreignKeyProp is a column name written into the SQL text. The value is mapped by
		/// ToDBValue without an attribute, so no truncation applies and a sentinel is sent as NULL.
		/// </summary>
		public IDbCommand BuildSelectByForeignKey(BaseDBObject obj, string foreignKeyProp, object foreignKeyValue)
		{
			IDbCommand cmd = GetDBCommand(string.Format("SELECT * FROM dbo.{0} WHERE {1} = @{1}", obj.TableName, foreignKeyProp));
			cmd.Parameters.Add(GetParameter(foreignKeyProp, ToDBValue(foreignKeyValue, null)));
			
			return cmd;
		}

		public IDbCommand BuildSelectByForeignKeys(BaseDBObject obj, string[] foreignKeyProp, object[] foreignKeyValue)
		{
			if (foreignKeyProp.Length < 1 || foreignKeyProp.Length != foreignKeyValue.Length)
				throw new ArgumentException("Invalid Array Length");
			
			IDbCommand cmd = GetDBCommand();
			StringBuilder sql = new StringBuilder();
			
			sql.AppendFormat("SELECT * FROM dbo.{0} ", obj.TableName);
			
			for (int i = 0; i < foreignKeyProp.Length; i++)
			{
				if (i == 0)
					sql.AppendFormat("WHERE {0} = @{0} ", foreignKeyProp[i]);
				else
					sql.AppendFormat("AND {0} = @{0} ", foreignKeyProp[i]);
						
				cmd.Parameters.Add(GetParameter(foreignKeyProp[i], ToDBValue(foreignKeyValue[i], null)));
			}
			
			cmd.CommandText = sql.ToString();
			
			return cmd;
		}
		#endregion
		
		#region Methods

		/// <summary>
		/// Builds a stored procedure call on dbo.&lt;ProcedureName&gt; using the object's
		/// CommandTimeout. One parameter is added for each property carrying
		/// DBMethodParamAttribute, named by its ParameterName, and the value is mapped by ToDBValue
		/// with no attribute.
		/// </summary>
		public IDbCommand BuildProcedure(BaseDBMethod obj)
		{
			IDbCommand cmd = GetDBCommand("dbo." + obj.ProcedureName);
			cmd.CommandType = CommandType.StoredProcedure;
			cmd.CommandTimeout = obj.CommandTimeout;

			foreach (PropertyInfo prop in obj.GetType().GetProperties())
			{
				DBMethodParamAttribute methodProp = null;

				object[] o = prop.GetCustomAttributes(typeof (DBMethodParamAttribute), true);
				if (o != null && o.Length != 0) methodProp = o[0] as DBMethodParamAttribute;

				if (methodProp != null)
				{
					cmd.Parameters.Add(GetParameter(methodProp.ParameterName, ToDBValue(prop.GetValue(obj, null), null)));
				}
			}

			return cmd;
		}
		#endregion
		
		#region Create Tables
		/// <summary>
		/// Runs a two-statement batch against the current database. Tables[0] lists the table's
		/// columns with type, length, nullability and default. Tables[1] lists the table's key
		/// constraints; the referenced table and column are filled only for foreign keys because of
		/// the LEFT JOINs. Throws MissingDataBaseAttribute when the type has no DBClassAttribute.
		/// </summary>
		protected DataSet CurrentSchema(Type dBClassType)
		{
			DBClassAttribute dbTable = dBClassType.GetAttribute<DBClassAttribute>();
			if (dbTable == null)
				throw new MissingDataBaseAttribute("No Table Name Defined", this);
			
			string sql = 
						@"SELECT Column_Name, Column_Default, Is_Nullable, Data_Type, Character_Maximum_Length
							FROM Information_Schema.COLUMNS
							WHERE Table_Name = @TableName
							AND Table_Catalog = @Catalog;

							SELECT 
								 KCU1.CONSTRAINT_NAME 
							   , KCU1.COLUMN_NAME 
							   , KCU2.TABLE_NAME AS 'Referenced_Table_Name'
							   , KCU2.COLUMN_NAME AS 'Referenced_Column_Name'
								, tc.Constraint_Type
							FROM INFORMATION_SCHEMA.KEY_COLUMN_USAGE KCU1
							LEFT JOIN INFORMATION_SCHEMA.REFERENTIAL_CONSTRAINTS RC
							ON KCU1.CONSTRAINT_CATALOG = RC.CONSTRAINT_CATALOG 
							   AND KCU1.CONSTRAINT_SCHEMA = RC.CONSTRAINT_SCHEMA
							   AND KCU1.CONSTRAINT_NAME = RC.CONSTRAINT_NAME
							LEFT JOIN INFORMATION_SCHEMA.KEY_COLUMN_USAGE KCU2
							ON KCU2.CONSTRAINT_CATALOG = RC.UNIQUE_CONSTRAINT_CATALOG 
							   AND KCU2.CONSTRAINT_SCHEMA = RC.UNIQUE_CONSTRAINT_SCHEMA
							   AND KCU2.CONSTRAINT_NAME = RC.UNIQUE_CONSTRAINT_NAME
							   AND KCU2.ORDINAL_POSITION = KCU1.ORDINAL_POSITION
							INNER JOIN Information_Schema.TABLE_CONSTRAINTS tc 
								ON tc.Constraint_Name = KCU1.Constraint_Name
								AND tc.Table_Catalog = KCU1.Table_Catalog
								AND tc.Table_Name = kcu1.Table_Name
								AND tc.CONSTRAINT_SCHEMA = KCU1.CONSTRAINT_SCHEMA
							WHERE kcu1.Table_Name = @TableName
							AND kcu1.Table_Catalog = @Catalog;";
			
			IDbCommand cmd = GetDBCommand(sql);
			cmd.Parameters.Add(GetParameter("@TableName", dbTable.TableName));
			// The catalog name is read from the Database property of a connection that is never
			// opened, which gives the database named in the connection string.
			cmd.Parameters.Add(GetParameter("@Catalog", new SqlConnection(this.ConnectionString).Database));
			
			return ExecuteQuery(cmd);
		}

		/// <summary>
		/// Returns the definition text and name of any SQL module whose name equals ProcedureName,
		/// with no filter on schema or object type. The result has no rows when nothing matches.
		/// </summary>
		protected DataSet CurrentProc(Type dBMethodType)
		{
			DBMethodAttribute dbMethod = dBMethodType.GetAttribute<DBMethodAttribute>();
			if (dbMethod == null)
				throw new MissingDataBaseAttribute("No Proc Name Defined", this);

			string sql = 
						@"select m.Definition, o.name from sys.sql_modules m inner join sys.objects o on m.object_id = o.object_id
              where o.name = @ProcedureName";

			IDbCommand cmd = GetDBCommand(sql);
			cmd.Parameters.Add(GetParameter("@ProcedureName", dbMethod.ProcedureName));

			return ExecuteQuery(cmd);
		}

		/// <summary>
		/// True when the schema query finds at least one column for the table. Each call makes a
		/// round trip to the database.
		/// </summary>
		public bool TableExists(Type dBClassType)
		{
			return CurrentSchema(dBClassType).Tables[0].Rows.Count > 0;
		}
		
		/// <summary>
		/// Returns CREATE TABLE script text for the mapped type and does not run it. Key columns
		/// are inserted at the top and other columns are appended in property order. The PRIMARY
		/// KEY clause and the FOREIGN KEY constraints come after the columns.
		/// </summary>
		public string CreateTable(Type dBClassType)
		{		
			DBClassAttribute dbTable = dBClassType.GetAttribute<DBClassAttribute>();
			if (dbTable == null)
				throw new MissingDataBaseAttribute("No Table Name Defined", this);
			
			// A skipped table yields a marker line instead of SQL.
			if (dbTable.Skip)
				return string.Format("{0} Skipped \r\n", dbTable.TableName);
			
			StringBuilder sql = new StringBuilder();
			string primaryKey = string.Empty;
			StringBuilder foreignKeys = new StringBuilder();
			

			foreach (PropertyInfo prop in dBClassType.GetProperties())
			{
				DBPropAttribute dbProp = null;

				object[] o = prop.GetCustomAttributes(typeof(DBPropAttribute), true);
				if (o != null && o.Length != 0) dbProp = o[0] as DBPropAttribute;

				if (dbProp != null)
				{	
					DBForeignKeyAttribute dbForKey = null;

					object[] fKey = prop.GetCustomAttributes(typeof(DBForeignKeyAttribute), true);
					if (fKey != null && fKey.Length != 0) dbForKey = fKey[0] as DBForeignKeyAttribute;

					if (dbProp.IsPrimaryKey)
					{
						// Inserting at position 0 puts the identity key first, whatever the order
						// of the properties.
						sql.Insert(0, string.Format("\t[{0}] BIGINT NOT NULL IDENTITY(1,1),\r\n", dbProp.ColumnName));

						primaryKey = string.Format("\r\n\tPRIMARY KEY ([{0}]),", dbProp.ColumnName);

					}
					else if (dbProp.IsGuidPrimaryKey)
					{
						sql.Insert(0, string.Format("\t[{0}] uniqueidentifier NOT NULL DEFAULT NEWSEQUENTIALID(),\r\n", dbProp.ColumnName));

						primaryKey = string.Format("\r\n\tPRIMARY KEY ([{0}]),", dbProp.ColumnName);

					}
					else
					{
						// Example: an int column Count with AllowNull false and default 0 gives
						// "[Count] INT NOT NULL CONSTRAINT df_T_Count DEFAULT 0,". The
						// df_<table>_<column> name is the one AlterTable later drops.
						sql.AppendFormat("\t[{0}] {1} {2}{3},\r\n", dbProp.ColumnName, 
						                   DBTypeName(prop, dbProp, dbForKey), 
						                   (dbProp.AllowNull ? "NULL" : "NOT NULL"),
						                   (dbProp.DefaultValue != null ? string.Format(" CONSTRAINT df_{0}_{1} DEFAULT {2}", dbTable.TableName, dbProp.ColumnName, ToDBValue(dbProp.DefaultValue, dbProp)) : ""));
					}

					if (dbForKey != null)
					{
						// Uses the FK_<table>_<refTable>_<column> name that AlterTable builds to
						// decide whether a constraint is already in place.
						foreignKeys.AppendFormat("\r\n\tCONSTRAINT [FK_{0}_{1}_{2}] FOREIGN KEY ([{2}]) REFERENCES [{1}] ([{3}]),",
						                                  dbTable.TableName, dbForKey.ReferenceTableName, dbProp.ColumnName, dbForKey.ReferenceColumnName);
					}
				}
			}

			StringBuilder s = new StringBuilder();
			s.AppendFormat("CREATE TABLE dbo.[{0}] (\r\n", dbTable.TableName);
			s.Append(sql);
			s.Append(primaryKey);
			s.Append(foreignKeys);
			// Drops the last character, which is the comma after the PRIMARY KEY clause or the
			// last constraint when one of those ends the text.
			s.Remove(s.Length - 1, 1);
			s.Append("\r\n);");

			return s.ToString();
		}

		/// <summary>
		/// Compares each mapped non-key property with the live columns from CurrentSchema and
		/// returns only the ALTER script needed, or an empty string when nothing differs. Column
		/// changes come first, then foreign-key additions, and drops of replaced foreign keys come
		/// last.
		/// </summary>
		public string AlterTable(Type dBClassType)
		{		
			DBClassAttribute dbTable = dBClassType.GetAttribute<DBClassAttribute>();
			if (dbTable == null)
				throw new MissingDataBaseAttribute("No Table Name Defined", this);
			
			if (dbTable.Skip)
				return string.Format("{0} Skipped \r\n", dbTable.TableName);

			DataSet currentSchema = CurrentSchema(dBClassType);
			StringBuilder sql = new StringBuilder();
			StringBuilder constraints = new StringBuilder();
			StringBuilder droppedConstraints = new StringBuilder();


			foreach (PropertyInfo prop in dBClassType.GetProperties())
			{
				DBPropAttribute dbProp = null;

				object[] o = prop.GetCustomAttributes(typeof(DBPropAttribute), true);
				if (o != null && o.Length != 0) dbProp = o[0] as DBPropAttribute;

				if (dbProp != null)
				{
					DBForeignKeyAttribute dbForKey = null;

					object[] keyItem = prop.GetCustomAttributes(typeof(DBForeignKeyAttribute), true);
					if (keyItem != null && keyItem.Length != 0) dbForKey = keyItem[0] as DBForeignKeyAttribute;

					// Key columns are never added or altered here. Only their foreign keys are
					// handled below.
					if (!dbProp.IsPrimaryKey && !dbProp.IsGuidPrimaryKey)
					{
						bool hasRecord = false;
						bool validTypeAndNull = true;
						bool validDefault = true;
						bool dropDefault = true;
						
						//check if field exists and isn't wrong
						foreach(DataRow col in currentSchema.Tables[0].Rows)
						{							
							// Column names are compared case-insensitively, and only the first
							// match is examined.
							if (col["Column_Name"].ToStringSafe().ToLower() == dbProp.ColumnName.ToLower())
							{
								hasRecord = true;

								// Types are matched by text containment. The expected
								// "nvarchar(100)" contains the reported "nvarchar", and the
								// reported length 100 must appear as "(100)", with -1 meaning MAX.
								// A reported "varchar" is also contained in "nvarchar(100)", so
								// the next test flags that case separately.
								string currentColumnType = DBTypeName(prop, dbProp, dbForKey).ToLower();
								if (!currentColumnType.Contains(col["Data_Type"].ToStringSafe().ToLower()))
									validTypeAndNull = false;
								else if (currentColumnType.StartsWith("nvarchar") && col["Data_Type"].ToStringSafe().ToLower().StartsWith("varchar"))
									validTypeAndNull = false; // actuall this is "ok" otherwise

								// The length test runs only when the reported length gives
								// non-empty text.
								string maxLen = col["Character_Maximum_Length"].ToStringSafe();
								if (maxLen.Length > 0
									&& !currentColumnType.ToUpper().Contains(string.Format("({0})", maxLen == "-1" ? "MAX" : maxLen)))
									validTypeAndNull = false;

								// Nullable field
								if ((col["Is_Nullable"].ToStringSafe() == "YES" && !dbProp.AllowNull) ||
									(col["Is_Nullable"].ToStringSafe() == "NO" && dbProp.AllowNull))
									validTypeAndNull = false;

								//valid default
								if (((col["Column_Default"] == DBNull.Value) != (dbProp.DefaultValue == null)) ||
									(col["Column_Default"] != DBNull.Value 
										&& dbProp.DefaultValue != null 
										&& col["Column_Default"].ToStringSafe().TrimStart(new char[]{'('}).TrimEnd(new char[]{')'}) != ToDBValue(dbProp.DefaultValue, dbProp).ToStringSafe()))
								{
									// SQL Server reports defaults wrapped in parentheses, for
									// example "((0))". The trim turns this into "0" before
									// comparing it with the ToDBValue text. A mismatch is also
									// recorded when only one side has a default.
									validDefault = false;
									// A DROP is only scripted when the column actually has a
									// default, named df_<table>_<column> by CreateTable, the ADD
									// column path and the ADD below.
									dropDefault = col["Column_Default"] != DBNull.Value;
								}

								// Stop after the first matching column.
								break;
							}
						}

						// alter stuff
						if (hasRecord)
						{
							// Order: drop the old default, add the new one under the same name,
							// then fill existing NULLs with it. These lines come before the ALTER
							// COLUMN for the same property, so the rows already hold values if
							// nullability is tightened.
							if (!validDefault)
							{
								if (dropDefault)
									sql.AppendFormat("\r\n\r\nALTER TABLE dbo.[{0}] \r\n\tDROP CONSTRAINT df_{0}_{1}; \r\n", dbTable.TableName, dbProp.ColumnName);
								if (dbProp.DefaultValue != null)
								{
									sql.AppendFormat("ALTER TABLE dbo.[{0}] ADD \r\n\t CONSTRAINT df_{0}_{1} DEFAULT {2} FOR [{1}]\r\nGO\r\n", 
									                 dbTable.TableName, dbProp.ColumnName, ToDBValue(dbProp.DefaultValue, dbProp));
									sql.AppendFormat("UPDATE [{0}] SET {1} = {2} WHERE {1} IS NULL\r\n", 
									                 dbTable.TableName, dbProp.ColumnName, ToDBValue(dbProp.DefaultValue, dbProp));
								}
							}
							
							// Rewrites the column with its full expected type and nullability
							// whenever type, length or nullability differs.
							if (!validTypeAndNull)
							{
								sql.AppendFormat("ALTER TABLE dbo.[{0}] \r\n", dbTable.TableName);
								sql.AppendFormat("\tALTER COLUMN [{0}] {1} {2}\r\n", dbProp.ColumnName, DBTypeName(prop, dbProp, dbForKey), (dbProp.AllowNull ? "NULL" : "NOT NULL"));
								sql.AppendLine("GO\r\n");
							}

						}
						else
						{		
							// A new column is NOT NULL only when a default is present to fill the
							// existing rows. Otherwise it is added as NULL even if AllowNull is
							// false.
							sql.AppendFormat("ALTER TABLE dbo.[{0}] ADD\r\n", dbTable.TableName);
							sql.AppendFormat("\t[{0}] {1} {2}{3}{4}\r\n", dbProp.ColumnName,
							                 DBTypeName(prop, dbProp, dbForKey),
							                 (dbProp.AllowNull || dbProp.DefaultValue == null ? "NULL" : "NOT NULL"),
							                 (dbProp.DefaultValue != null ? string.Format(" CONSTRAINT df_{0}_{1} DEFAULT {2}", dbTable.TableName, dbProp.ColumnName, ToDBValue(dbProp.DefaultValue, dbProp)) : ""),
							                 (dbProp.IsPrimaryKey ? " IDENTITY(1,1)" : "")
							                );
							sql.AppendLine("GO\r\n");
						}						
					}

					// Foreign keys are checked for every mapped property, key columns included.
					if (dbForKey != null)
					{
						//find constraint
						string constraintName = string.Empty;
						// Finds an existing constraint on this column that points to the same
						// referenced table and column, compared case-insensitively.
						foreach(DataRow keyRow in currentSchema.Tables[1].Rows)
						{
							// An existing foreign key is matched by the local column and the
							// referenced table and column.
							if (keyRow["Column_Name"].ToStringSafe().ToLower() == dbProp.ColumnName.ToLower()
								&& keyRow["Referenced_Table_Name"].ToStringSafe().ToLower() == dbForKey.ReferenceTableName.ToLower()
								&& keyRow["Referenced_Column_Name"].ToStringSafe().ToLower() == dbForKey.ReferenceColumnName.ToLower())
							{
								constraintName = keyRow["Constraint_Name"].ToStringSafe();
								break;
							}
						}
						
						// When no constraint matches, or the matching one has a different name, a
						// constraint with the standard name is added. A differently named one is
						// also scripted for dropping.
						string newConstraintName = string.Format("FK_{0}_{1}_{2}",
						                                  dbTable.TableName, dbForKey.ReferenceTableName, dbProp.ColumnName);
						//add the new constraint
						if (constraintName.ToLower() != newConstraintName.ToLower())
						{
							constraints.AppendFormat("ALTER TABLE dbo.[{0}] ADD\r\n", dbTable.TableName);
							constraints.AppendFormat("\r\n\t CONSTRAINT [{0}] FOREIGN KEY ({2}) REFERENCES [{1}] ({3})\r\n",
							                                  newConstraintName, dbForKey.ReferenceTableName, dbProp.ColumnName, dbForKey.ReferenceColumnName);
							constraints.AppendLine("GO\r\n");
							//if it had another one drop it before moving on
							if (constraintName != string.Empty)
								droppedConstraints.AppendFormat("\r\n\r\nALTER TABLE dbo.[{0}] \r\n\tDROP CONSTRAINT [{1}]; \r\nGO\r\n", dbTable.TableName, constraintName);							
						}
					}
				}
			}
			
			// Joins column changes and constraint additions, trims the trailing separators, and
			// appends the drops last.
			if (sql.Length + constraints.Length > 0)
			{
				StringBuilder s = new StringBuilder();
				s.Append(sql);
				s.Append(constraints);
				
				// Strips trailing CR, LF, space, comma and tab, so text ending in "GO\r\n\r\n"
				// ends at "GO".
				while ((s[s.Length - 1] == '\r') 
						|| (s[s.Length - 1] == '\n') 
						|| (s[s.Length - 1] == ' ')
				       	|| (s[s.Length - 1] == ',')
				       	|| (s[s.Length - 1] == '\t'))
						s.Remove(s.Length - 1, 1);
				
				if (droppedConstraints.Length > 0)
				{
					s.Append(droppedConstraints);
				}

				return s.ToString();
			}
			else
			{
				return string.Empty;
			}
		}

		/// <summary>
		/// Maps a property's CLR type to SQL type text. Examples: string with MaxLength 50 gives
		/// VARCHAR(50), or NVARCHAR(50) when International; MaxLength int.MaxValue gives max;
		/// MaxLength 0 or less gives 2000. Enums map to INT, and types with no mapping give an
		/// empty string.
		/// </summary>
		protected string DBTypeName(PropertyInfo prop, DBPropAttribute dBPropAtt, DBForeignKeyAttribute dbForKey)
		{
			switch (prop.PropertyType.ToString())
			{
				case "System.String":
					string exp = (dBPropAtt.International ? "NVARCHAR({0})" : "VARCHAR({0})");
					
					if (dBPropAtt.MaxLength > 0)
						return string.Format(exp, (dBPropAtt.MaxLength == int.MaxValue ? "max" : dBPropAtt.MaxLength.ToString()));
					else
						return string.Format(exp, 2000);
				case "System.Int32":
					return "INT";
				case "System.Int64":
					if (dBPropAtt.IsPrimaryKey || dbForKey != null)
						return "bigint";
					else
						return "BIGINT";
				case "System.Guid":
					return "UNIQUEIDENTIFIER";
				case "System.Double":
				case "System.Decimal":
					// For Double and Decimal, MaxLength is used as the scale, so MaxLength 2 gives
					// DECIMAL(18,2).
					if (dBPropAtt.MaxLength > 0)
						return string.Format("DECIMAL(18,{0})", dBPropAtt.MaxLength);
					else
						return "decimal(18,4)";
				case "System.DateTime":
					return "DATETIME";
				case "System.TimeSpan":
					return "DATETIME";
				case "System.Boolean":
					return "BIT";
				case "System.Byte[]":
				case "System.Object":
					// Byte arrays and objects get VARBINARY(n) for 0 < n < int.MaxValue, and
					// VARBINARY(MAX) otherwise.
					if (dBPropAtt.MaxLength > 0 && dBPropAtt.MaxLength < int.MaxValue)
						return string.Format("VARBINARY({0})", dBPropAtt.MaxLength.ToString());
					else
						return "VARBINARY(MAX)";
			}
			
			if (prop.PropertyType.IsEnum)
				return "INT";
			
			return "";
		}

		#endregion

		#region Stored Procedures

		/// <summary>
		/// True when CurrentProc finds a module with the procedure's name.
		/// </summary>
		public bool ProcExists(Type dBMethodType)
		{
			return CurrentProc(dBMethodType).Tables[0].Rows.Count > 0;
		}

		/// <summary>
		/// Returns a script that only prints a message when the procedure is absent; it does not
		/// create the procedure. The result is empty when the type has no DBMethodAttribute or no
		/// SQL Server body.
		/// </summary>
		public string MissingStoredProcedure(Type dBMethodType)
		{
			DBMethodAttribute dbMethod = dBMethodType.GetAttribute<DBMethodAttribute>();
			if (dbMethod == null)
				return "";

			string body = FindBody(dBMethodType);
			if (string.IsNullOrEmpty(body))
				return "";

			StringBuilder sql = new StringBuilder();
			sql.AppendFormat("IF NOT EXISTS(SELECT * FROM dbo.sysobjects WHERE id = object_id(N'[{0}]') and OBJECTPROPERTY(id, N'IsProcedure') = 1)\r\n", dbMethod.ProcedureName);
			sql.AppendFormat("\tPRINT 'Stored Procedure not found [dbo].[{0}]'\r\n", dbMethod.ProcedureName);
			sql.AppendLine();

			return sql.ToString();
		}

		/// <summary>
		/// Builds ALTER PROCEDURE text from the parameter properties and the SQL Server body, then
		/// compares it with the live definition. Returns an empty string when the two match,
		/// otherwise the new text followed by GO. When no module exists, the ALTER text is still
		/// returned.
		/// </summary>
		public string AlterStoredProcedure(Type dBMethodType)
		{
			DBMethodAttribute dbMethod = dBMethodType.GetAttribute<DBMethodAttribute>();
			if (dbMethod == null)
				return "";

			string body = FindBody(dBMethodType);
			if (string.IsNullOrEmpty(body))
				return string.Format("-- No Body Found for {0} --", dbMethod.ProcedureName);

			StringBuilder sql = new StringBuilder();
			sql.AppendFormat("ALTER PROCEDURE [dbo].[{0}] ", dbMethod.ProcedureName);

			foreach (PropertyInfo prop in dBMethodType.GetProperties())
			{
				DBMethodParamAttribute methodProp = null;

				object[] o = prop.GetCustomAttributes(typeof(DBMethodParamAttribute), true);
				if (o != null && o.Length != 0) methodProp = o[0] as DBMethodParamAttribute;

				if (methodProp != null)
				{
					// A parameter with a ParameterTableType is written as a read-only table-valued
					// parameter. Otherwise it is a scalar typed by DBTypeName.
					if (string.IsNullOrEmpty(methodProp.ParameterTableType))
					{
						// DBTypeName receives a new DBPropAttribute built from an empty string.
						// The parameter type therefore comes from the property type and that
						// attribute's settings, not from any DBPropAttribute on the property.
						if (methodProp.DefaultValue == null)
							sql.AppendFormat("\r\n\t@{0} {1},", methodProp.ParameterName, DBTypeName(prop, new DBPropAttribute(""), null));
						else
						{
							// String defaults are quoted. Other defaults are written as ToDBValue
							// returns them, so true becomes 1.
							if (methodProp.DefaultValue.GetType() == typeof(string))
								sql.AppendFormat("\r\n\t@{0} {1} = '{2}',", methodProp.ParameterName, DBTypeName(prop, new DBPropAttribute(""), null), ToDBValue(methodProp.DefaultValue, new DBPropAttribute("")));
							else
								sql.AppendFormat("\r\n\t@{0} {1} = {2},", methodProp.ParameterName, DBTypeName(prop, new DBPropAttribute(""), null), ToDBValue(methodProp.DefaultValue, new DBPropAttribute("")));
						}
					}
					else
						sql.AppendFormat("\r\n\t@{0} AS {1} READONLY,", methodProp.ParameterName, methodProp.ParameterTableType);
				}
			}


			//cut off last ,
			sql.Remove(sql.Length - 1, 1);
			// With parameters present, this removes the space left after the procedure name. With
			// none, the removal above has already taken that space instead of a comma.
			sql = sql.Replace("] \r\n", "]\r\n");

			if (dbMethod.ForceRecompile) sql.AppendLine("\r\nWITH RECOMPILE");
			sql.AppendLine("\r\nAS");
			sql.AppendFormat("{0}", body);

			// Trimmed so that the comparison below ignores leading and trailing whitespace.
			string newProc = sql.ToString().Trim();            

			DataTable curProc = CurrentProc(dBMethodType).Tables[0];
			if (curProc != null && curProc.Rows.Count > 0 && curProc.Rows[0] != null)
			{
				// The live definition is normalised to match the generated form: CREATE becomes
				// ALTER, dbo. becomes [dbo]., and a tab before @ becomes two spaces on both sides.
				// Any other difference in whitespace or text makes the comparison fail.
				string currentProc = curProc.Rows[0]["Definition"].ToStringSafe().Trim();

				currentProc = currentProc.ReplaceCaseInsensitive("CREATE PROCEDURE", "ALTER PROCEDURE");
				currentProc = currentProc.ReplaceCaseInsensitive("ALTER PROCEDURE dbo.", "ALTER PROCEDURE [dbo].");
				currentProc = currentProc.ReplaceCaseInsensitive("\t@", "  @");

				newProc = newProc.ReplaceCaseInsensitive("\t@", "  @");


				//strip out junk before the Proc
				int idx = currentProc.IndexOf("ALTER PROCEDURE");
				// Drops text that precedes the header, such as leading comments. When the header
				// is not found (index -1), the text is left as is.
				if (idx > 0)
					currentProc = currentProc.Substring(idx);

				if (currentProc == newProc)
					return "";
			}

			return newProc + "\r\n\r\nGO";
		}

		/// <summary>
		/// Returns a drop-if-exists, CREATE PROCEDURE script. Unlike AlterStoredProcedure,
		/// parameters are written without default values. All tabs are replaced with two spaces at
		/// the end.
		/// </summary>
		public string CreateStoredProcedure(Type dBMethodType)
		{
			StringBuilder sql = new StringBuilder();

			DBMethodAttribute dbMethod = dBMethodType.GetAttribute<DBMethodAttribute>();
			if (dbMethod == null)
				return "";

			string body = FindBody(dBMethodType);
			if (string.IsNullOrEmpty(body))
				return string.Format("-- No Body Found for {0} --", dbMethod.ProcedureName);
			
			sql.AppendFormat("IF EXISTS(SELECT * FROM dbo.sysobjects WHERE id = object_id(N'[{0}]') and OBJECTPROPERTY(id, N'IsProcedure') = 1)\r\n", dbMethod.ProcedureName);
			sql.AppendFormat("\tDROP PROCEDURE dbo.[{0}]\r\n", dbMethod.ProcedureName);
			sql.AppendLine("GO");
			sql.AppendLine();	
			
			sql.AppendFormat("CREATE PROCEDURE dbo.[{0}] ", dbMethod.ProcedureName);
			
			foreach (PropertyInfo prop in dBMethodType.GetProperties())
			{
				DBMethodParamAttribute methodProp = null;

				object[] o = prop.GetCustomAttributes(typeof(DBMethodParamAttribute), true);
				if (o != null && o.Length != 0) methodProp = o[0] as DBMethodParamAttribute;

				if (methodProp != null)
				{
					if (string.IsNullOrEmpty(methodProp.ParameterTableType))
						sql.AppendFormat("\r\n\t@{0} {1},", methodProp.ParameterName, DBTypeName(prop, new DBPropAttribute(""), null));
					else
						sql.AppendFormat("\r\n\t@{0} AS {1} READONLY,", methodProp.ParameterName, methodProp.ParameterTableType);
				}
			}
			
			//cut off last ,
			sql.Remove(sql.Length - 1, 1);
			sql = sql.Replace("] \r\n", "]\r\n");
			
			if (dbMethod.ForceRecompile) sql.AppendLine("\r\nWITH RECOMPILE");
			sql.AppendLine("\r\nAS");
			sql.AppendFormat("{0}\r\n", body);
			sql.AppendLine("\r\nGO");
			//clean tab's to spaces
			sql = sql.Replace("\t", "  ");
			
			return sql.ToString();
		}

		/// <summary>
		/// Returns the body of the last DBMethodBodyAttribute whose DB is SqlServer, or an empty
		/// string when there is none. Callers treat an empty result as "no body".
		/// </summary>
		protected virtual string FindBody(Type dBMethodType)
		{
			string selectedBody = string.Empty;
			
			//find module for this DB()
			foreach (DBMethodBodyAttribute item in dBMethodType.GetAttributes<DBMethodBodyAttribute>())
			{
				if (item.DB == DBMS.SqlServer)
				{
					selectedBody = item.Body;
				}
			}
			
			return selectedBody;
		}

		#endregion
		
        
	}
}
