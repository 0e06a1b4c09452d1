/*
 * Adapts the SQL Server provider for Azure SQL: the connection string comes from the SqlAzure
 * config entry unless set, table parameters are reported unsupported, and procedure bodies fall
 * back to the SQL Server body.
 */
using System;
using System.Configuration;

namespace EllaTix
{
    class SqlAzureDBProvider: SqlServerDBProvider
    {
        public override string ConnectionString
        {
            get
            {
                // Read from config on first use; assigning null makes the next read load it again.
                if (_ConnectionString == null)
                    _ConnectionString = ConfigurationManager.ConnectionStrings["SqlAzure"].ToString();
                return _ConnectionString;
            }
            set
            {
                _ConnectionString = value;
            }
        }

        public override bool SupportsTableParameters
        {
            get { return false; }
        }

        protected override string FindBody(Type dBMethodType)
        {
            string body = string.Empty;
            // If several SqlAzure bodies exist the last one wins; an empty result triggers the
            // SqlServer fallback, and an empty string is returned when neither exists.
            foreach (var a in dBMethodType.GetAttributes<DBMethodBodyAttribute>())
            {
                if(a.DB == DBMS.SqlAzure)
                    body = a.Body;
            }

            if (string.IsNullOrEmpty(body))
            {
                foreach (var a in dBMethodType.GetAttributes<DBMethodBodyAttribute>())
                {
                    if (a.DB == DBMS.SqlServer)
                       body = a.Body;
                }
            }
            return body;
        }
    }
}
