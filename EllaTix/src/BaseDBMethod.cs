/*
 * Wraps a stored procedure as an object: attributes on the derived class supply the procedure name
 * and per-DBMS bodies, and each execution method asks the Database class to build a command from
 * this instance and run it.
 */
using System.Data;

namespace EllaTix
{
    /// <summary>
    /// classes that inherit the BaseDBMethod class are .NET represetations of methods that exist on the database
    /// </summary>
    public class BaseDBMethod
    {
        /// <summary>
        /// Starts at 30 and is changed only through CommandTimeout.
        /// </summary>
        int _CommandTimeout = 30;
        #region public properties
        public string ProcedureName
        {
            get
            {
                DBMethodAttribute dbattr = this.GetAttribute<DBMethodAttribute>();
                if (dbattr != null)
                    return dbattr.ProcedureName;
                else
                    throw new MissingDataBaseAttribute("No Procedure Name Defined", this);
            }
        }

        public IDbCommand Command
        {
            get
            {
                // A new command is built on every read, so each execution method below works on a
                // fresh command.
                return Database.BuildProcedure(this);
            }
        }

        public int CommandTimeout
        {
            get { return _CommandTimeout; }
            set { _CommandTimeout = value; }
        }
        #endregion

        #region public methods
        public string StoredProcedureBody(DBMS type)
        {
            var attrs = this.GetAttributes<DBMethodBodyAttribute>();
            // The first attribute whose DB matches wins; with no match the loop ends and the
            // method throws instead of returning null.
            foreach (var a in attrs)
            {
                if (a.DB == type)
                {
                    return a.Body;
                }
            }
            throw new MissingDataBaseAttribute(string.Format("No Procedure Body Defined for {0}", type.ToString()), this);            
        }

        public DataSet ToDataSet()
        {
            return Database.ExecuteQuery(Command);
        }

        public T ToScalarValue<T>()
        {
            return Database.ExecuteScalar<T>(Command);
        }

        /// <summary>
        /// Executes a Non-Query Command, no results
        /// </summary>
        public void Execute()
        {
            Database.ExecuteNonQuery(Command);
        }

        public DataTable ToDataTable()
        {
            DataSet ds = ToDataSet();
            // Returns only the first result table, and null rather than an empty table when the
            // query gave no DataSet or no tables.
            if (ds != null && ds.Tables.Count > 0)
                return ds.Tables[0];
            else
                return null;
        }
        #endregion
    }

}
