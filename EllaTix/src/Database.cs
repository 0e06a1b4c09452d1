/*
 * Holds one shared IDBProvider and forwards every execute, value-conversion and command-building
 * call to it, so callers never name a DBMS. The getter parses the setting case-insensitively, so
 * "mysql" selects MySqlDBProvider. A missing key or an unknown name makes Enum.Parse throw before
 * the switch is reached. Assigning null makes the next read rebuild the provider from
 * configuration, which the tests use to start over.
 */
using System;
using System.Configuration;
using System.Data;

namespace EllaTix
{
    /// <summary>
    /// Every BaseDBObject and BaseDBMethod call goes through here to the provider of the DBMS
    /// that the appSettings key "DBMS" names.
    /// </summary>
    public static class Database
    {
        private static IDBProvider _Provider;
        public static IDBProvider Provider
        {
            get
            {
                // Created once on first use; a setter value replaces it.
                if (_Provider == null)
                {
                    switch ((DBMS)Enum.Parse(typeof(DBMS), ConfigurationManager.AppSettings["DBMS"], true))
                    {
                        case DBMS.MySql:
                            _Provider = new MySqlDBProvider();
                            break;
                        case DBMS.SqlServer:
                            _Provider = new SqlServerDBProvider();
                            break;
                        case DBMS.SQLite:
                            _Provider = new SQLiteDBProvider();
                            break;
                        case DBMS.SqlAzure:
                            _Provider = new SqlAzureDBProvider();
                            break;
                        // Reached only for a DBMS value that parses but has no provider here, such
                        // as DBMS.Oracle.
                        default:
                            throw new NotSupportedException("No provider for DBMS " + ConfigurationManager.AppSettings["DBMS"]);
                    }
                }
                return _Provider;
            }
            set
            {
                _Provider = value;
            }
        }

        /// <summary>
        /// Each forwarder reads Provider afresh, so a provider swapped between two calls is used at
        /// once.
        /// </summary>
        public static DataSet ExecuteQuery(IDbCommand cmd) { return Provider.ExecuteQuery(cmd); }
        public static T ExecuteScalar<T>(IDbCommand cmd) { return Provider.ExecuteScalar<T>(cmd); }
        public static void ExecuteNonQuery(IDbCommand cmd) { Provider.ExecuteNonQuery(cmd); }
        public static object FromDBValue(object value, Type objType) { return Provider.FromDBValue(value, objType); }

        public static IDbCommand BuildSelect(BaseDBObject obj) { return Provider.BuildSelect(obj); }
        public static IDbCommand BuildInsert(BaseDBObject obj) { return Provider.BuildInsert(obj); }
        public static IDbCommand BuildUpdate(BaseDBObject obj) { return Provider.BuildUpdate(obj); }
        public static IDbCommand BuildDelete(BaseDBObject obj) { return Provider.BuildDelete(obj); }
        public static IDbCommand BuildSelectAll(BaseDBObject obj) { return Provider.BuildSelectAll(obj); }
        public static IDbCommand BuildSelectByForeignKey(BaseDBObject obj, string foreignKeyProp, object foreignKeyValue) { return Provider.BuildSelectByForeignKey(obj, foreignKeyProp, foreignKeyValue); }
        /// <summary>
        /// The two arrays are matched by position, property name with value; under MySql, arrays of
        /// unequal length throw ArgumentException.
        /// </summary>
        public static IDbCommand BuildSelectByForeignKeys(BaseDBObject obj, string[] foreignKeyProp, object[] foreignKeyValue) { return Provider.BuildSelectByForeignKeys(obj, foreignKeyProp, foreignKeyValue); }
        public static IDbCommand BuildProcedure(BaseDBMethod obj) { return Provider.BuildProcedure(obj); }
    }
}
