/*
 * Executes SQL text built by subclasses against a connection named in a JSON config, and supplies
 * helpers that render dates, strings, ids and counts as SQL literal text. executeQuery opens a
 * fresh connection on each call and keeps it, with an ODBC flag, in fields that subclasses can
 * read. It retries SQL Server deadlocks using limits from app settings, loads the result into a
 * DataTable and closes the connection in a finally block. The helpers only build strings, which
 * callers splice into the query they pass to executeQuery.
 */
namespace AlertViewerApi.Utilities
{
    using Newtonsoft.Json;
    using Newtonsoft.Json.Linq;
    using System;
    using System.Data;
    using System.Data.Common;
    using System.Threading;
    using System.Web.Configuration;

    public class AbstractDbWriter
    {
        protected DbConnection conn;
        protected JToken config;
        protected bool is_odbc;

        public AbstractDbWriter(JToken cfg)
        {
            // Deep copy, so later edits to the caller's token do not change this writer.
            this.config = cfg.DeepClone();
        }

        protected DataTable executeQuery(string query)
        {
            // connection_string holds the name of a configured connection string, not the string
            // itself; a new connection is opened on every call.
            this.conn = ConnectionOpener.openConnectionSync(this.config.SelectToken("connection_string").ToString());
            this.is_odbc = this.conn.GetType() == new System.Data.Odbc.OdbcConnection().GetType();
            DbDataReader rdr = null;
            int timeout;
            int max_retries;
            int retry_delay;
            // Missing or non-numeric settings are logged and fall back to 30 attempts, 2000 ms
            // between them and a 600 s command timeout.
            try
            {
                max_retries = int.Parse(WebConfigurationManager.AppSettings["deadlock-retries"]);
            }
            catch (Exception ex)
            {
                GlobalLoggerNs.GlobalLogger.log("Check 'deadlock_retries' setting", GlobalLoggerNs.GlobalLogger.CRITICAL, this);
                GlobalLoggerNs.GlobalLogger.log(ex.Message, GlobalLoggerNs.GlobalLogger.CRITICAL, this);
                max_retries = 30;
            }
            try
            {
                retry_delay = int.Parse(WebConfigurationManager.AppSettings["deadlock-delay"]);
            }
            catch (Exception ex)
            {
                GlobalLoggerNs.GlobalLogger.log("Check 'deadlock-delay' setting", GlobalLoggerNs.GlobalLogger.CRITICAL, this);
                GlobalLoggerNs.GlobalLogger.log(ex.Message, GlobalLoggerNs.GlobalLogger.CRITICAL, this);
                retry_delay = 2000;
            }
            try
            {
                timeout = int.Parse(WebConfigurationManager.AppSettings["query-timeout"]);
            }
            catch (Exception ex)
            {
                GlobalLoggerNs.GlobalLogger.log("Check 'query-timeout' setting", GlobalLoggerNs.GlobalLogger.CRITICAL, this);
                GlobalLoggerNs.GlobalLogger.log(ex.Message, GlobalLoggerNs.GlobalLogger.CRITICAL, this);
                timeout = 600;
            }
            try
            {
                // max_retries counts attempts and drops before each one: with deadlock-retries 3,
                // a deadlock on the third attempt leaves 0 and is rethrown. A value of 0 or less
                // skips the loop, so null is returned.
                while (max_retries > 0)
                {
                    try
                    {
                        max_retries--;
                        DbCommand command;
                        // Any non-ODBC connection is cast to SqlConnection, so the named
                        // connection must use the Odbc or SqlClient provider.
                        if (this.is_odbc) { command = new System.Data.Odbc.OdbcCommand(query, (System.Data.Odbc.OdbcConnection)this.conn); }
                        else { command = new System.Data.SqlClient.SqlCommand(query, (System.Data.SqlClient.SqlConnection)this.conn); }
                        GlobalLoggerNs.GlobalLogger.log(String.Format("Executing write query: {0}", query), GlobalLoggerNs.GlobalLogger.VERBOSE, this);
                        command.CommandTimeout = timeout;
                        rdr = command.ExecuteReader();
                        DataTable dt = new DataTable();
                        dt.Load(rdr);
                        rdr.Close();
                        return dt;
                    }
                    catch (System.Data.SqlClient.SqlException e)
                    {
                        // Only SqlException is handled here; other errors leave through the
                        // finally block without a retry. Error 1205 is treated as a deadlock and
                        // retried after retry_delay ms unless the attempts are used up; any other
                        // SQL error is rethrown at once.
                        if (max_retries == 0)
                        {
                            throw;
                        }
                        else
                        {
                            if (e.Number == 1205)
                            {
                                // rdr may still be null here, so a failed close is only logged.
                                try { rdr.Close(); } catch (Exception ex) { GlobalLoggerNs.GlobalLogger.log(ex.Message, GlobalLoggerNs.GlobalLogger.CRITICAL, this); }
                                GlobalLoggerNs.GlobalLogger.log("Caught SQL deadlock!", GlobalLoggerNs.GlobalLogger.CRITICAL, this);
                                Thread.Sleep(retry_delay);
                                continue;
                            }
                            throw;
                        }
                    }
                }
            }
            finally
            {
                if (this.conn != null) { try { this.conn.Close(); } catch (Exception) { } }
            }
            return null;
        }

        protected string jsonDateToSql(long input)
        {
            // input is milliseconds since the Unix epoch in UTC, e.g. 1000 is one second past it;
            // dateTimeToSql then shifts the value to local time.
            DateTime epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            return this.dateTimeToSql(epoch.AddMilliseconds(input));
        }

        protected string joinedDateToSql(string input)
        {
            // input needs at least 14 digits laid out as year(4) month(2) day(2) hour(2) minute(2)
            // second(2); shorter text makes Substring throw. Kind is Unspecified, which
            // ToLocalTime treats as UTC.
            DateTime dtime = new DateTime(
                int.Parse(input.Substring(0, 4)),
                int.Parse(input.Substring(4, 2)),
                int.Parse(input.Substring(6, 2)),
                int.Parse(input.Substring(8, 2)),
                int.Parse(input.Substring(10, 2)),
                int.Parse(input.Substring(12, 2))
            );
            return dateTimeToSql(dtime);
        }

        protected string dateTimeToSql(DateTime input)
        {
            // Returns a SQL expression, not a quoted value, so callers add no quotes; style 20
            // matches the yyyy-MM-dd HH:mm:ss text, and fractions of a second are dropped.
            return "CONVERT(datetime, '" + input.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss") + "', 20)";
        }

        protected string escape(string input)
        {
            return input.Replace("'", "''");
        }

        protected string nullStringEscape(JToken input)
        {
            // Only a C# null yields SQL null; a JSON null token has an empty ToString and becomes
            // N''. Anything else becomes a Unicode literal with doubled quotes, e.g. a'b gives
            // N'a''b'.
            if (input == null)
            {
                return "null";
            }
            else
            {
                return "N'" + input.ToString().Replace("'", "''") + "'";
            }
        }

        protected string nullStringEscape(string input)
        {
            if (input == null)
            {
                return "null";
            }
            else
            {
                return "N'" + input.Replace("'", "''") + "'";
            }
        }

        protected string listIdEscape(JToken input)
        {
            if (input == null)
            {
                return "null";
            }
            else
            {
                long result = 0;
                // Non-numeric or out-of-range text gives null, and negatives lose their sign, so
                // -42 becomes 42; long.MinValue parses but makes Math.Abs throw OverflowException.
                if (long.TryParse(input.ToString(), out result))
                {
                    return Math.Abs(result).ToString();
                }
                else
                {
                    return "null";
                }
            }
        }

        protected int nullIntToZero(JToken input)
        {
            if (input == null)
            {
                return 0;
            }
            else
            {
                return Convert.ToInt32(input.ToString());
            }
        }
    }
}
