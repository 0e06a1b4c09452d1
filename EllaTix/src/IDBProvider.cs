using System.Data;
using System;

namespace EllaTix
{
	/// <summary>
	/// The numeric values are fixed; DBMethodBodyAttribute entries are matched against them.
	/// </summary>
	public enum DBMS { Other = 0, MySql = 1, SqlServer = 2, Oracle = 3, SQLite = 4, SqlAzure = 5 };

	public interface IDBProvider
	{
		/// <summary>
		/// The connection string to the database we want to work with.
		/// Public as we may not want to have to "Guess" how to find it
		/// </summary>
		string ConnectionString {get;set;}

		/// <summary>
		/// Some DB's do not support using tables as Parameters
		/// </summary>
		bool SupportsTableParameters {get;}


		/// <summary>
		/// Execute a Dataset query
		/// </summary>
		/// <param name="cmd"></param>
		/// <returns></returns>
		DataSet ExecuteQuery( IDbCommand cmd);

		/// <summary>
		/// Execute a command that will return a single value. ex. Select Count(*)
		/// </summary>
		/// <param name="cmd"></param>
		/// <returns></returns>
		T ExecuteScalar<T>( IDbCommand cmd);

		/// <summary>
		/// Used for Removals and updates, anything that will not give us a Dataset
		/// </summary>
		/// <param name="cmd"></param>
		void ExecuteNonQuery( IDbCommand cmd);

		/// <summary>
		/// Each command comes with its own unopened connection; the Execute methods open and
		/// dispose it.
		/// </summary>
		IDbCommand GetDBCommand();
		IDbCommand GetDBCommand(string sql);
		IDbDataParameter GetParameter(string ParameterName, object ParameterValue);


		/// <summary>
		/// Converts a property value to a database value, mapping sentinel values such as MinValue
		/// to DBNull.
		/// </summary>
		object ToDBValue(Object obj, DBPropAttribute dbProp);
		
		/// <summary>
		/// Inverse of ToDBValue; DBNull maps back to the type's sentinel value so value-type
		/// properties never get null.
		/// </summary>
		object FromDBValue(Object value, Type objType);



		IDbCommand BuildSelect(BaseDBObject obj);
		IDbCommand BuildInsert(BaseDBObject obj);
		IDbCommand BuildUpdate(BaseDBObject obj);
		IDbCommand BuildDelete(BaseDBObject obj);
		IDbCommand BuildSelectAll(BaseDBObject obj);
		IDbCommand BuildSelectByForeignKey(BaseDBObject obj, string foreignKeyProp, object foreignKeyValue);
		IDbCommand BuildSelectByForeignKeys(BaseDBObject obj, string[] foreignKeyProp, object[] foreignKeyValue);

		/// <summary>
		/// Runs the method's DB-specific body with one parameter per DBMethodParam property.
		/// </summary>
		IDbCommand BuildProcedure(BaseDBMethod obj);
        
		bool TableExists(Type dBClassType);
		/// <summary>
		/// Returns SQL script text; the caller decides whether to execute it.
		/// </summary>
		string CreateTable(Type dBClassType);
		string AlterTable(Type dBClassType);

		bool ProcExists(Type dBMethodType);
		string MissingStoredProcedure(Type dBMethodType);
		string AlterStoredProcedure(Type dBMethodType);
		string CreateStoredProcedure(Type dBMethodType);

	}

    
}
