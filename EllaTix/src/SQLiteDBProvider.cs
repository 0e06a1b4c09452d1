/*
 * Implements the provider contract for SQLite: it builds parameterized SQL commands from objects
 * whose properties carry DBPropAttribute, runs them, and converts values between .NET types and
 * what SQLite stores. Each Build method gets a command from GetDBCommand, which attaches a new,
 * unopened connection. An Execute method then opens that connection, runs the command and disposes
 * both, so a command can only be executed once. ToDBValue and FromDBValue are a pair: a type's
 * MinValue (or an empty string or Guid) is written as NULL, and NULL is read back as that
 * sentinel. The schema methods emit CREATE and ALTER TABLE text, probing the live database with
 * "limit 0" queries.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Reflection;
using System.Data;
using System.Data.OleDb;
using System.Data.SqlClient;
using System.Data.Sql;
using MySql.Data.MySqlClient;
using System.Data.SQLite;
using System.Configuration;

namespace EllaTix
{  	
	class SQLiteDBProvider : IDBProvider 
	{ 
		
		/// <summary>
		/// Cached connection string; while it is null the getter reloads and expands it from
		/// configuration.
		/// </summary>
		private string _ConnectionString;
		 
		public string ConnectionString
		{
			get
			{
				//We have alot of connection strings
				//we are select the name of the provider
				//to tell us what connnection string to get
				//for the back end
				if(_ConnectionString == null)
				{
					// Each "[FolderName]" token, named after an Environment.SpecialFolder member,
					// is replaced by that folder's path, so a configured Data Source can point
					// under a user folder without a fixed path.
					_ConnectionString = ConfigurationManager.ConnectionStrings["SQLite"].ToString();
					foreach (Environment.SpecialFolder specialFolder in Enum.GetValues(typeof(Environment.SpecialFolder)))
         			{
            			_ConnectionString = _ConnectionString.Replace(String.Format("[{0}]", Enum.GetName(typeof(Environment.SpecialFolder), specialFolder)), Environment.GetFolderPath(specialFolder));
         			}
				}
				return _ConnectionString;
			}
			// Assigning null makes the next get reload the value from configuration.
			set{ _ConnectionString = value; }
		}

		public Boolean SupportsTableParameters { get { return false; } }

		    
		public DataSet ExecuteQuery( IDbCommand cmd)
		{

			DataSet results = new DataSet();
			// The outer using disposes the connection and the inner one the command, so the
			// command and its connection cannot be reused after this call.
			using (cmd.Connection)
			using (cmd)
			{
				cmd.Connection.Open();
				// The cast requires a SQLiteCommand, such as the ones GetDBCommand creates; any
				// other IDbCommand throws InvalidCastException here.
				using (SQLiteDataAdapter da = new SQLiteDataAdapter((SQLiteCommand)cmd))
				{
					da.Fill(results);
				}
				
				return results;
			}
		}

		public T ExecuteScalar<T>( IDbCommand cmd)
		{
			using (cmd.Connection)
			using (cmd)
			{
				cmd.Connection.Open();
				
				Object result = cmd.ExecuteScalar();
				// A NULL result comes back as the type's sentinel, for example Int32.MinValue when
				// T is int. For types FromDBValue has no case for, the raw value must already be
				// of type T for the cast to succeed.
				return (T)this.FromDBValue(result, typeof(T));
			}
		}
		public void ExecuteNonQuery( IDbCommand cmd)
		{
			using (cmd.Connection)
			using (cmd)
			{
				cmd.Connection.Open();
				cmd.ExecuteNonQuery();
			}
		}

		public IDbCommand GetDBCommand()
		{
			// Starts with empty SQL; the Build methods set CommandText after adding parameters.
			return  GetDBCommand("");
		}
        public IDbCommand GetDBCommand(string sql)
		{
			// Every command gets its own new connection, which the Execute methods open and
			// dispose.
			return new SQLiteCommand(sql, new SQLiteConnection(ConnectionString)); 
		}

		public IDbDataParameter GetParameter(string ParameterName, Object ParameterValue)
		{
			return new SQLiteParameter(ParameterName, ParameterValue);
		}

		//Sqlite is going to call DateTime types as ToString("yyyy-MM-dd HH:mm:ss");
		public object ToDBValue(Object obj, DBPropAttribute dbProp)
		{
			if (obj == null)
				return DBNull.Value;
				
			// The switch matches the exact runtime type name, and each case is the reverse of the
			// matching case in FromDBValue.
			switch(obj.GetType().ToString())
			{
				case "System.String":
					//default DBNull for strings
					if(obj.ToStringSafe() == string.Empty)
						return  DBNull.Value;
						
					//clip strings that are to long for prop
					if(dbProp != null && dbProp.MaxLength > 0)
						if (((String)obj).Length > dbProp.MaxLength)
							return ((String)obj).Substring(0, dbProp.MaxLength);
					
						
					break;
				case "System.Int32":
					if(obj.ToInt() == Int32.MinValue)
						return  DBNull.Value;
					break;
				case "System.Int64":
					if(obj.ToLong() == Int64.MinValue)
						return  DBNull.Value;
					break;
				case "System.Double":
					if(obj.ToDouble() == Double.MinValue)
						return  DBNull.Value;
					break;
				case "System.DateTime":
					if(obj.ToDateTime() == DateTime.MinValue)
						return  DBNull.Value;
					// Stored as text with whole seconds, so milliseconds are lost on a round trip.
					return ((DateTime)obj).ToString("yyyy-MM-dd HH:mm:ss");
				case "System.TimeSpan":
					TimeSpan? ts = obj as TimeSpan?;
					if ((ts == TimeSpan.MinValue) || (obj == null))
						return DBNull.Value;
					// A TimeSpan is stored as an offset from 1900-01-01; 02:30 becomes 1900-01-01
					// 02:30:00, and FromDBValue subtracts the same base date.
					return new DateTime(1900, 1, 1).Add((TimeSpan)obj);
				case "System.Boolean":
					// true is stored as 1 and false as 0.
					return Convert.ToInt32(obj);
				case "System.Guid":
					Guid? g = obj as Guid?;
					if((g == Guid.Empty) || (obj == null))
						return DBNull.Value;
					// Guids are stored as their string form, matching how the Build methods pass
					// Guid primary keys.
					return obj.ToStringSafe();
                
			}
			// We are going to store Enums as ints
			if (obj.GetType().IsEnum)
				return Convert.ToInt32(obj);
                
			// Types with no case, such as Decimal or byte[], are passed to the parameter
			// unchanged.
			return obj;
		}
        
		public object FromDBValue(object value, Type objType)
		{
			if (value == null || value == DBNull.Value)
			{
				// A NULL column maps to the same sentinel that ToDBValue turns into NULL; other
				// types, including nullables, get null.
				switch (objType.ToString())
				{
					case "System.String":
						return string.Empty;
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
					case "System.DateTime":
						return DateTime.MinValue;
					case "System.TimeSpan":
						return TimeSpan.MinValue;
					case "System.Boolean":
						return false;
					case "System.Guid":
						return Guid.Empty;
					default: // specifically Nullables
						return null;
				}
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
				case "System.Double":
					return value.ToDouble();
				case "System.DateTime":
					return value.ToDateTime();
				case "System.TimeSpan":
					// Values at DateTime.MinValue count as missing. Example: "1900-01-01 02:30:00"
					// gives 02:30:00.
					if (value.ToDateTime() > DateTime.MinValue)
						return (value.ToDateTime().Subtract(new DateTime(1900, 1, 1)));
					return TimeSpan.MinValue;
				case "System.Boolean":
					return value.ToBool();
				case "System.SByte":
					return Convert.ToSByte(value);
				case "System.Guid":
					return value.ToGuid();
                    
			}

			// Enums come back as their int value, mirroring ToDBValue, which stores enums as
			// Int32.
			if (objType.IsEnum)
				return value.ToInt();

			// Types with no case are returned as read.
			return value;
		}
        
        
		public T FromDBValue<T>(Object value)
		{
			return (T)this.FromDBValue(value, typeof(T));
		}


		public IDbCommand BuildSelect(BaseDBObject obj)
		{
			IDbCommand cmd = GetDBCommand();
			// Table and key names go straight into the SQL text; only the key value is a
			// parameter.
			string sql = string.Format("SELECT * FROM {0} WHERE {1} = @{1}",
				obj.TableName,
				obj.PrimaryKeyName);
			
			// A parameter is added only for the Long and Guid key types; Guid keys are sent as
			// strings to match how ToDBValue stores Guids.
			if(obj.PrimaryKeyType == BaseDBObject.ePKType.Long)
				cmd.Parameters.Add(GetParameter("@" + obj.PrimaryKeyName, obj.PrimaryKeyValue));
			if(obj.PrimaryKeyType == BaseDBObject.ePKType.Guid)
				cmd.Parameters.Add(GetParameter("@" + obj.PrimaryKeyName, obj.PrimaryKeyGuidValue.ToString()));

			cmd.CommandText = sql;
			return cmd;
		}

		public IDbCommand BuildUpdate(BaseDBObject obj)
		{
			IDbCommand cmd = GetDBCommand();
			StringBuilder sbColumns = new StringBuilder();
			sbColumns.AppendFormat("UPDATE {0} SET ", obj.TableName);

			foreach (PropertyInfo prop in obj.GetType().GetProperties())
			{
				DBPropAttribute dbProp = null; 
				object[] attrs = prop.GetCustomAttributes(typeof(DBPropAttribute), true);
				if (attrs != null && attrs.Length > 0)
					dbProp = attrs[0] as DBPropAttribute;
				// Key columns and properties with AutoUpdate off are left out of the SET list.
				if (dbProp != null && !dbProp.IsPrimaryKey && !dbProp.IsGuidPrimaryKey && dbProp.AutoUpdate)
				{
					sbColumns.AppendFormat("{0} = @{0}, ", dbProp.ColumnName);
					cmd.Parameters.Add(GetParameter("@" + dbProp.ColumnName, this.ToDBValue(prop.GetValue(obj, null), dbProp)));
				}
			}
			// Removes only the trailing comma and keeps the space, so "SET a = @a, b = @b, "
			// becomes "SET a = @a, b = @b " before WHERE is appended.
			sbColumns.Remove(sbColumns.Length - 2, 1);

			sbColumns.AppendFormat("WHERE {0} = @{0}", 
				obj.PrimaryKeyName);

			if(obj.PrimaryKeyType == BaseDBObject.ePKType.Long)
				cmd.Parameters.Add(GetParameter("@" + obj.PrimaryKeyName, obj.PrimaryKeyValue));
			if(obj.PrimaryKeyType == BaseDBObject.ePKType.Guid)
				cmd.Parameters.Add(GetParameter("@" + obj.PrimaryKeyName, obj.PrimaryKeyGuidValue.ToString()));

			cmd.CommandText = sbColumns.ToString();
			return cmd;
		}

		public IDbCommand BuildInsert(BaseDBObject obj)
		{
			IDbCommand cmd = GetDBCommand();
			StringBuilder sbColumns = new StringBuilder();
			sbColumns.AppendFormat("INSERT INTO {0} (" , obj.TableName);

			StringBuilder sbValues = new StringBuilder("VALUES(");
			

			foreach (PropertyInfo prop in obj.GetType().GetProperties())
			{
				DBPropAttribute dbProp = null; 
				object[] attrs = prop.GetCustomAttributes(typeof(DBPropAttribute), true);
				if (attrs != null && attrs.Length > 0)
					dbProp = attrs[0] as DBPropAttribute;
				// Only IsPrimaryKey columns are excluded, so a Guid key column is inserted with
				// its value while an integer key is left for SQLite to assign.
				if(dbProp != null && !dbProp.IsPrimaryKey)
				{
					sbColumns.AppendFormat("{0}, ", dbProp.ColumnName);
					sbValues.AppendFormat("@{0}, ", dbProp.ColumnName);
					cmd.Parameters.Add(GetParameter("@" + dbProp.ColumnName, this.ToDBValue(prop.GetValue(obj, null), dbProp)));
				}
			}
			
			// remove the last comma from sbColumns and sbValues
			sbColumns.Remove(sbColumns.Length-2, 2);
			// Strips the final ", " from both lists before they are joined.
			sbValues.Remove(sbValues.Length-2, 2);
			// The trailing last_insert_rowid() makes ExecuteScalar on this command return the new
			// row's id. Example: "INSERT INTO t (a, b) VALUES(@a, @b); select
			// last_insert_rowid();".
			sbColumns.AppendFormat(") {0}); select last_insert_rowid();", sbValues.ToString() );
			
			cmd.CommandText = sbColumns.ToString();

			return cmd;
		}

		public IDbCommand BuildDelete(BaseDBObject obj)
		{
			IDbCommand cmd = GetDBCommand();
			string sql = string.Format("DELETE FROM {0} WHERE {1} = @{1}",
				obj.TableName, 
				obj.PrimaryKeyName);
			if(obj.PrimaryKeyType == BaseDBObject.ePKType.Long)
				cmd.Parameters.Add(GetParameter("@" + obj.PrimaryKeyName, obj.PrimaryKeyValue));
			if(obj.PrimaryKeyType == BaseDBObject.ePKType.Guid)
				cmd.Parameters.Add(GetParameter("@" + obj.PrimaryKeyName, obj.PrimaryKeyGuidValue.ToString()));
            
			cmd.CommandText = sql;
			return cmd;
		}

		public IDbCommand BuildSelectAll(BaseDBObject obj)
		{
			return GetDBCommand(string.Format("SELECT * FROM {0};", obj.TableName));
			
		}

		public IDbCommand BuildSelectByForeignKey(BaseDBObject obj, string foreignKeyProp, object foreignKeyValue)
		{
			// The column name is put into the SQL text; only the value is bound, as @fk.
			IDbCommand cmd = GetDBCommand(string.Format("SELECT * FROM {0} WHERE {1} =@fk;", obj.TableName, foreignKeyProp));
			cmd.Parameters.Add(GetParameter("@fk", foreignKeyValue));
			return cmd;
			
		}
		
		public IDbCommand BuildSelectByForeignKeys(BaseDBObject obj, string[] foreignKeyProp, object[] foreignKeyValue)
		{
			StringBuilder sb = new StringBuilder();
			sb.AppendFormat("SELECT * FROM {0}", obj.TableName);
			// Names and values are paired by index, so foreignKeyValue must be at least as long.
			// Example: ["a","b"] gives "SELECT * FROM t WHERE a = @fk0 AND b = @fk1;". An empty
			// array adds no WHERE and selects every row.
			for (int i = 0; i < foreignKeyProp.Length; i++)
			{
				sb.AppendFormat(" {0} {1} = @fk{2}", ((i==0)?"WHERE":"AND"),foreignKeyProp[i], i);
			}
			sb.Append(";");
			
			IDbCommand cmd = GetDBCommand(sb.ToString());
			for (int i = 0; i < foreignKeyProp.Length; i++)
			{
				cmd.Parameters.Add(GetParameter("@fk" + i, foreignKeyValue[i]));
			}
			return cmd;
			
		}

		public IDbCommand BuildProcedure(BaseDBMethod obj)
		{
			// The method object supplies the SQLite text of its body, which runs as an ordinary
			// command.
			string sql = obj.StoredProcedureBody(DBMS.SQLite);
			IDbCommand cmd = GetDBCommand(sql);
			cmd.CommandTimeout = obj.CommandTimeout;
			foreach (PropertyInfo prop in obj.GetType().GetProperties())
			{
        
				//Handle DBMethodParams 
				DBMethodParamAttribute dbMtdPram = null;
				object[] dbMtdPrams = prop.GetCustomAttributes(typeof(DBMethodParamAttribute), true);
				if (dbMtdPrams != null && dbMtdPrams.Length > 0)
					dbMtdPram = dbMtdPrams[0] as DBMethodParamAttribute;
				if (dbMtdPram != null)
				{
					// A null DBPropAttribute is passed, so strings are not clipped to any length.
					cmd.Parameters.Add(GetParameter("@" + dbMtdPram.ParameterName, this.ToDBValue(prop.GetValue(obj, null), null)));
				}
			}
            
			return cmd;
		}

		public bool TableExists(Type dBClassType)
		{
			DBClassAttribute dbClass = dBClassType.GetAttribute<DBClassAttribute>();
			if (dbClass == null)
			{
				throw  new MissingDataBaseAttribute("No Table Name Defined",this);
			}
			// "limit 0" returns no rows but fails if the table is missing. Any exception,
			// including a failed connection, is reported as false.
			string sql = string.Format("Select * from {0} limit 0", dbClass.TableName);
            
			try
			{
				this.ExecuteQuery(GetDBCommand(sql));
			}
			catch
			{
				return false;
			}
			return true;
		}

		public string CreateTable(Type dBClassType)
		{
			DBClassAttribute dbClass = dBClassType.GetAttribute<DBClassAttribute>();
			if (dbClass == null)
			{
				throw  new MissingDataBaseAttribute("No Table Name Defined",this);
			}
			// Skipped classes produce a message line instead of SQL.
			if (dbClass.Skip)
				return string.Format("{0} Skipped \r\n", dbClass.TableName);

			StringBuilder sbColumns = new StringBuilder();
			foreach (PropertyInfo prop in dBClassType.GetProperties())
			{
				DBPropAttribute dbProp = null; 
				object[] attrs = prop.GetCustomAttributes(typeof(DBPropAttribute), true);
				if (attrs != null && attrs.Length > 0)
					dbProp = attrs[0] as DBPropAttribute;
				if (dbProp != null)
				{
					DBForeignKeyAttribute dbForgn = null; 
					object[] attr = prop.GetCustomAttributes(typeof(DBForeignKeyAttribute), true);
					if (attr != null && attr.Length > 0)
						dbForgn = attr[0] as DBForeignKeyAttribute;
					// Each column becomes a line like "\t[Name] TEXT NOT NULL DEFAULT x,\r\n". The
					// default comes from ToDBValue and is inserted without quotes.
					sbColumns.AppendFormat("\t[{0}] {1} {2}{3}{4},\r\n",   
					                       dbProp.ColumnName, 
					                       DBTypeName(prop), 
					                       (dbProp.AllowNull==true) ? "NULL" : "NOT NULL", 
					                       (dbProp.DefaultValue != null) ? " DEFAULT " + this.ToDBValue(dbProp.DefaultValue, dbProp)  : "",
					                       (dbProp.IsPrimaryKey || dbProp.IsGuidPrimaryKey) ? " PRIMARY KEY" : ""
					                      );
				}
			}
            
			StringBuilder sqlCreateTable = new StringBuilder();
			sqlCreateTable.AppendFormat("CREATE TABLE [{0}] (\r\n", dbClass.TableName);
			sqlCreateTable.Append(sbColumns);
			// Removes the last column's ",\r\n". With no columns it removes the '\n' of the header
			// line instead.
			if (sbColumns.Length > 0)
				sqlCreateTable.Remove(sqlCreateTable.Length-3,3); //remove the last ','
			else
				sqlCreateTable.Remove(sqlCreateTable.Length-1,1);
			sqlCreateTable.Append("\r\n);");
            
            
			return sqlCreateTable.ToString();
            
            
		}

		/// <summary>
		/// Maps a property's CLR type to a SQLite column type. Any other non-enum type gives an
		/// empty string, which leaves the column with no declared type.
		/// </summary>
		private string DBTypeName(PropertyInfo prop)
		{
			switch(prop.PropertyType.ToString())
			{
				case "System.String":
					return "TEXT";
				case "System.Int32":
				case "System.Int64":
					return "INTEGER";
				case "System.Double":
				case "System.Decimal":
					return "NUMERIC";
				case "System.DateTime":
				case "System.TimeSpan":
					return "datetime";
				case "System.Boolean":
					return "boolean";
				case "System.Byte[]":
				case "System.Object":
					return "BLOB";
				default:
					break;
			}
			if (prop.PropertyType.IsEnum)
				return "INTEGER";
            return "";
		}

		public bool ProcExists(Type dBMethodType)
		{
			// Always reports the procedure as missing, and MissingStoredProcedure returns no text.
			return false;
		}

		public string MissingStoredProcedure(Type dBMethodType)
		{
			return  string.Empty;
		}
		
		public string AlterStoredProcedure(Type dBMethodType)
		{
			return CreateStoredProcedure(dBMethodType);
		}

        /// <summary>
        /// Returns only a comment line, never SQL. If several body attributes are marked SQLite,
        /// the last one found decides whether the "Defined in Code" or "No Body Found" message is
        /// returned.
        /// </summary>
        public string CreateStoredProcedure(Type dBMethodType)
		{
			DBMethodAttribute mtd = dBMethodType.GetAttribute<DBMethodAttribute>();
			if (mtd == null)
			{
				return "";
			}
			string body = string.Empty;
			foreach (DBMethodBodyAttribute item in dBMethodType.GetAttributes<DBMethodBodyAttribute>())
			{
				if (item.DB == DBMS.SQLite)
					body = item.Body;
			}
			if (string.IsNullOrEmpty(body))
				return string.Format("-- No Body Found for {0} --", mtd.ProcedureName);

			return string.Format("-- Defined in Code {0} --", mtd.ProcedureName);
		}

		public string AlterTable(Type dBClassType)
		{
			DBClassAttribute dbClass = dBClassType.GetAttribute<DBClassAttribute>();
			if (dbClass == null)
			{
				throw  new MissingDataBaseAttribute("No Table Name Defined",this);
			}
			if (dbClass.Skip)
				return string.Format("{0} Skipped \r\n", dbClass.TableName);
            
			StringBuilder sb = new StringBuilder();
			foreach (PropertyInfo prop in dBClassType.GetProperties())
			{
				DBPropAttribute dbProp = null; 
				object[] attribs = prop.GetCustomAttributes(typeof(DBPropAttribute), true);
				if (attribs != null && attribs.Length > 0)
					dbProp = attribs[0] as DBPropAttribute;
				if (dbProp != null)
				{
					// Key columns are never added by an alter.
					if (dbProp.IsPrimaryKey || dbProp.IsGuidPrimaryKey)
					{
					}
					else
					{
						if (this.ColumnExists(dBClassType, dbProp))
						{
						}
						else
						{
							// Each missing column gets its own ALTER TABLE ... ADD followed by a
							// GO separator. The column is NOT NULL only when it disallows nulls
							// and also has a default value.
							sb.AppendFormat("ALTER TABLE [{0}] ADD\r\n", dbClass.TableName);

							sb.AppendFormat("\t[{0}] {1} {2}{3}{4}\r\n",   
							                dbProp.ColumnName, 
							                DBTypeName(prop), 
							                (dbProp.AllowNull==true || dbProp.DefaultValue == null) ? "NULL" : "NOT NULL", 
							                (dbProp.DefaultValue != null) ? " DEFAULT " + this.ToDBValue(dbProp.DefaultValue, dbProp) : "",
							                (dbProp.IsPrimaryKey || dbProp.IsGuidPrimaryKey) ? " Primary Key" : ""
							               );
							sb.AppendLine("GO\r\n");
						}
					}
				}
			}
			if (sb.Length > 0)
			{
				StringBuilder sqlALTERTable = new StringBuilder();
				sqlALTERTable.Append(sb);
				// Trims trailing whitespace and commas, so the script ends with the last "GO".
				while (sqlALTERTable[sqlALTERTable.Length -1] == '\r' ||
				       sqlALTERTable[sqlALTERTable.Length -1] == '\n' ||
				       sqlALTERTable[sqlALTERTable.Length -1] == ' ' ||
				       sqlALTERTable[sqlALTERTable.Length -1] == ',' ||
				       sqlALTERTable[sqlALTERTable.Length -1] == '\t' )
					sqlALTERTable.Remove(sqlALTERTable.Length -1, 1);
				return sqlALTERTable.ToString();
                
				
            
			}
			else
			{
                
				return string.Empty;
                
			}
		}

		private bool ColumnExists(Type dBClassType, DBPropAttribute DBProp)
		{
			DBClassAttribute dbClass = dBClassType.GetAttribute<DBClassAttribute>();
			if (dbClass == null)
			{
				throw  new MissingDataBaseAttribute("No Table Name Defined",this);
			}
			// A failed probe, for any reason, is taken to mean the column does not exist.
			string sql = string.Format("Select {1} from {0} limit 0",
			                           dbClass.TableName,
			                           DBProp.ColumnName.ToLower());
            
			try
			{
				this.ExecuteQuery(GetDBCommand(sql));
			}
			catch
			{
				return false;
			}
			return true;
		}
        
	}
}
