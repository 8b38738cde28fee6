/*
 * Builds a database connection from a name in the application's connection strings configuration,
 * choosing the ADO.NET class by the entry's provider name, and returns it opened either
 * asynchronously or synchronously. Unknown names, unknown providers and a missing collection are
 * logged at CRITICAL level and raise ArgumentOutOfRangeException. The caller owns the returned
 * connection and must close it.
 */
namespace AlertViewerApi.Utilities
{
    using GlobalLoggerNs;
    using Oracle.ManagedDataAccess.Client;
    using System;
    using System.Configuration;
    using System.Data.Common;
    using System.Data.Odbc;
    using System.Data.SqlClient;
    using System.Threading.Tasks;
    public class ConnectionOpener
    {
        private static DbConnection createConnection(string connName)
        {
            DbConnection conn = null;
            ConnectionStringSettingsCollection settings = ConfigurationManager.ConnectionStrings;
            if (settings != null)
            {
                try
                {
                    if (settings[connName] == null)
                    {
                        GlobalLogger.log("ERROR: unknown connection string '" + connName + "'", GlobalLogger.CRITICAL);
                        throw new ArgumentOutOfRangeException("Unknown connection string '" + connName + "'");
                    }
                    ConnectionStringSettings t = settings[connName];
                    // Only the three provider names below are accepted, compared exactly and
                    // case-sensitively; anything else throws.
                    if (t.ProviderName == "System.Data.Odbc")
                    {
                        conn = new System.Data.Odbc.OdbcConnection(t.ConnectionString);
                    }
                    else if (t.ProviderName == "System.Data.SqlClient")
                    {
                        conn = new System.Data.SqlClient.SqlConnection(t.ConnectionString);
                    }
                    else if (t.ProviderName == "Oracle.ManagedDataAccess.Client")
                    {
                        conn = new OracleConnection(t.ConnectionString);
                    }
                    else
                    {
                        GlobalLogger.log("Unknown SQL Provider: " + t.ProviderName, GlobalLogger.CRITICAL);
                        throw new ArgumentOutOfRangeException("Unknown SQL Provider: " + t.ProviderName);
                    }
                }
                catch (Exception e)
                {
                    // Also reached by the throws above, so those failures are logged a second time
                    // before the same exception is rethrown; the format prints the exception type
                    // first, then the message.
                    GlobalLogger.log(String.Format("Failed to open DB connection. {1}: {0}", e.Message, e.GetType()), GlobalLogger.CRITICAL);
                    throw;
                }
                return conn;
            }
            else
            {
                GlobalLogger.log("ERROR: no known connection strings", GlobalLogger.CRITICAL);
                throw new ArgumentOutOfRangeException("ERROR: no known connection strings");
            }
        }

        public async static Task<DbConnection> openConnection(string connName)
        {
            // createConnection returns an unopened connection; opening happens here so callers can
            // choose the async or sync path.
            DbConnection conn = createConnection(connName);
            await conn.OpenAsync();
            return conn;
        }

        public static DbConnection openConnectionSync(string connName)
        {
            DbConnection conn = createConnection(connName);
            conn.Open();
            return conn;
        }
    }
}
