/*
 * Builds SQL text from a template and runs it on an ADO.NET connection, returning the rows as a
 * DataTable. QueryParams holds the replacement values in parallel arrays, and its Format method
 * first passes the template through SchemeAdapter.adapt and then swaps each named placeholder for
 * its value. DbQueryDictFetcher runs the resulting string on an Odbc, SqlClient or Oracle
 * connection, and retries SQL Server deadlocks. It reads the retry count, the delay between
 * retries and the command timeout from web.config, and logs each run through GlobalLogger.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Data.SqlClient;
using System.Threading;
using System.Web;
using System.Data.Common;
using System.Data.Odbc;
using System.Configuration;
using System.Web.Configuration;
using Oracle.ManagedDataAccess.Client;
using AlertViewerApi.Utilities;
using GlobalLoggerNs;

namespace Dbfetcher
{
    /// <summary>
    /// Every array is indexed by placeholder number. Format reads slot i of each array for every i
    /// below the pagination_placeholders length, so all arrays must be at least that long.
    /// </summary>
    class QueryParams
    {
        private string[] format_parameters;
        private string[] pagination_placeholders;
        private string[] pagination_beginnings;
        private string[] pagination_endings;
        private string[] pagination_tempextrafields;
        private string[] provisional_snippets;
        private string[] joins;
        private bool csv;
        private bool superuser_or_orgadmin;

        /// <summary>
        /// Each array is cloned so later edits to the caller's arrays do not change what Format
        /// produces. A shallow copy is enough because strings are immutable.
        /// </summary>
        public QueryParams(string[] fpars, string[] pag_pholds, string[] pag_begs, string[] pag_ends, string[] pag_tefields, string[] prov_snippets, string[] f_joins, bool fcsv, bool fsuperuser_or_orgadmin)
        {
            this.format_parameters = (string[])fpars.Clone();
            this.pagination_placeholders = (string[])pag_pholds.Clone();
            this.pagination_beginnings = (string[])pag_begs.Clone();
            this.pagination_endings = (string[])pag_ends.Clone();
            this.pagination_tempextrafields = (string[])pag_tefields.Clone();
            this.provisional_snippets = (string[])prov_snippets.Clone();
            this.joins = (string[])f_joins.Clone();
            this.csv = fcsv;
            this.superuser_or_orgadmin = fsuperuser_or_orgadmin;
        }
        
        /// <summary>
        /// Only the numbered {i} values are given. The other arrays are null-filled to the same
        /// length, and a null value is concatenated as an empty string, so those placeholders
        /// disappear from the query. csv and superuser_or_orgadmin stay false.
        /// </summary>
        public QueryParams(string[] fpars)
        {
            this.format_parameters = (string[])fpars.Clone();
            this.pagination_placeholders = new string[this.format_parameters.Length];
            this.pagination_beginnings = new string[this.format_parameters.Length];
            this.pagination_endings = new string[this.format_parameters.Length];
            this.pagination_tempextrafields = new string[this.format_parameters.Length];
            this.provisional_snippets = new string[this.format_parameters.Length];
            this.joins = new string[this.format_parameters.Length];
        }
        
        /// <summary>
        /// pag_pholds sets the loop bound in Format, so fpars must have at least as many entries as
        /// pag_pholds. The beginnings, endings, extra-field, snippet and join arrays are sized from
        /// fpars and filled with nulls.
        /// </summary>
        public QueryParams(string[] fpars, string[] pag_pholds, bool legpag)
        {
            this.format_parameters = (string[])fpars.Clone();
            this.pagination_placeholders = (string[])pag_pholds.Clone();
            this.pagination_beginnings = new string[this.format_parameters.Length];
            this.pagination_endings = new string[this.format_parameters.Length];
            this.pagination_tempextrafields = new string[this.format_parameters.Length];
            this.provisional_snippets = new string[this.format_parameters.Length];
            this.joins = new string[this.format_parameters.Length];
        }
        
        /// <summary>
        /// The pagination arrays are null-filled, so every pagination placeholder becomes empty.
        /// prov_snippets and f_joins must be at least as long as fpars, because the loop runs to
        /// that length.
        /// </summary>
        public QueryParams(string[] fpars, string[] prov_snippets, string[] f_joins, bool fcsv, bool fsuperuser_or_orgadmin)
        {
            this.format_parameters = (string[])fpars.Clone();
            this.pagination_placeholders = new string[this.format_parameters.Length];
            this.pagination_beginnings = new string[this.format_parameters.Length];
            this.pagination_endings = new string[this.format_parameters.Length];
            this.pagination_tempextrafields = new string[this.format_parameters.Length];
            this.provisional_snippets = (string[])prov_snippets.Clone();
            this.joins = (string[])f_joins.Clone();
            this.csv = fcsv;
            this.superuser_or_orgadmin = fsuperuser_or_orgadmin;
        }

        /// <summary>
        /// Builds a placeholder-to-value table and then rewrites the adapted query left to right.
        /// Example: with fpars ["a"] and pag_pholds ["LIMIT"], the query "SELECT {0} FROM t
        /// {PAGINATION_0}" becomes "SELECT a FROM t LIMIT".
        /// </summary>
        public string Format(string raw_query, externalConfigData ecdata = null)
        {
            Dictionary<string, string> record = new Dictionary<string, string>();
            string query = SchemeAdapter.adapt(raw_query, ecdata);
            for (int i = 0; i < this.pagination_placeholders.Length; i++)
            {
                // Pagination placeholders
                record["{PAGINATION_" + i.ToString() + "}"] = this.pagination_placeholders[i];
                // The keys cannot collide at the same start position, because every key differs
                // from the others in the character after the number ("}" versus "_").
                record["{PAGINATION_" + i.ToString() + "_BEGIN}"] = this.pagination_beginnings[i];
                record["{PAGINATION_" + i.ToString() + "_END}"] = this.pagination_endings[i];
                record["{PAGINATION_" + i.ToString() + "_TEMPEXTRAFIELD}"] = this.pagination_tempextrafields[i];
                
                // Provisional snippets placeholders
                record["{PROVISIONAL_SNIPPET_" + i.ToString() + "}"] = this.provisional_snippets[i];
                
                // Joins placeholders
                record["{JOINS_" + i.ToString() + "}"] = this.joins[i];
                
                // Other format placeholders
                record["{" + i.ToString() + "}"] = this.format_parameters[i];
                
                // CSV placeholders
                if (this.csv)
                    record["{CSV}"] = "DECLARE @_csv int = 1;";
                else record["{CSV}"] = "DECLARE @_csv int = 0;";
                
                // Superuser or orgadmin placeholders
                if (this.superuser_or_orgadmin)
                    record["{IS_SU_OR_OA}"] = "DECLARE @_is_su_or_oa int = 1;";
                else record["{IS_SU_OR_OA}"] = "DECLARE @_is_su_or_oa int = 0;";
            }

            // Each pass finds the key whose first occurrence is earliest, appends the text before
            // it plus the key's value, and continues just after the key. Replacement values are
            // never scanned again, so a value that itself contains "{0}" stays literal.
            string res = "";
            while(query.Length > 0)
            {
                // Find first variable
                int first = -1;
                int len = 0;
                string key = "";
                foreach (string k in record.Keys)
                {
                    int at = query.IndexOf(k);
                    if(at != -1)
                    {
                        if(first == -1 || at < first)
                        {
                            first = at;
                            len = k.Length;
                            key = k;
                        }
                    }
                }

                // No more variables found
                if(first == -1)
                {
                    res += query;
                    query = "";
                    continue;
                }

                // Variable found, convert
                res += query.Substring(0, first) + record[key];
                query = query.Substring(first + len);
            }

            return res;
        }
    }

    class FetchException : Exception
    {
        public FetchException(string message) : base(message) { }
    }

    /// <summary>
    /// Runs one query per call on a connection supplied by the caller. The connection is never
    /// opened or closed here, and ExecuteReader needs it open, so the caller must open it first.
    /// omit_error turns non-deadlock provider errors into an empty DataTable instead of an
    /// exception.
    /// </summary>
    class DbQueryDictFetcher
    {
        DbConnection conn;
        GlobalLoggerNs.GlobalLogger logger;
        bool omit_error;

        public DbQueryDictFetcher(DbConnection connection, bool omiterror = false)
        {
            conn = connection;
            omit_error = omiterror;
        }

        /// <summary>
        /// Returns the whole result set loaded into memory. It returns an empty table when an error
        /// is omitted, and null when no attempt was made.
        /// </summary>
        public DataTable fetchDataFromQuery(string query)
        {
            // Read global configation
            int cmd_timeout, deadlock_retries, deadlock_delay;
            // Each setting falls back on its own when it is missing or not an integer: 30
            // attempts, 2000 ms between deadlock retries, and a 600 second command timeout.
            try
            {
                deadlock_retries = int.Parse(WebConfigurationManager.AppSettings["deadlock-retries"]);
            }
            catch (Exception ex)
            {
                GlobalLogger.log("Check 'deadlock_retries' setting", GlobalLogger.CRITICAL, this);
                GlobalLogger.log(ex.Message, GlobalLogger.CRITICAL, this);
                deadlock_retries = 30;
            }
            try
            {
                deadlock_delay = int.Parse(WebConfigurationManager.AppSettings["deadlock-delay"]);
            }
            catch (Exception ex)
            {
                GlobalLogger.log("Check 'deadlock-delay' setting", GlobalLogger.CRITICAL, this);
                GlobalLogger.log(ex.Message, GlobalLogger.CRITICAL, this);
                deadlock_delay = 2000;
            }
            try
            {
                cmd_timeout = int.Parse(WebConfigurationManager.AppSettings["query-timeout"]);
            }
            catch (Exception ex)
            {
                GlobalLogger.log("Check 'query-timeout' setting", GlobalLogger.CRITICAL, this);
                GlobalLogger.log(ex.Message, GlobalLogger.CRITICAL, this);
                cmd_timeout = 600;
            }

            // Fetch run methodology
            GlobalLogger.log(string.Format("Executing query: {0}", query), GlobalLogger.VERBOSE, this);
            DbCommand cmd = null;
            DbDataReader reader = null;
            // deadlock_retries counts attempts rather than extra retries: with the default of 30
            // the query runs at most 30 times.
            while (deadlock_retries > 0)
            {
                try
                {
                    // Retyping DbConnection as the correct type
                    deadlock_retries--;
                    // An exact runtime-type comparison picks the provider-specific command. The
                    // three types are distinct, so at most one branch assigns cmd.
                    if (conn.GetType() == new OdbcConnection().GetType())
                        cmd = new OdbcCommand(query, (OdbcConnection)conn);
                    if (conn.GetType() == new SqlConnection().GetType())
                        cmd = new SqlCommand(query, (SqlConnection)conn);
                    if (conn.GetType() == new OracleConnection().GetType())
                        cmd = new OracleCommand(query, (OracleConnection)conn);

                    // Setting command timeout
                    cmd.CommandTimeout = cmd_timeout;

                    // Executing the query
                    reader = cmd.ExecuteReader();

                    // Loading the result into a DataTable
                    DataTable dt = new DataTable();
                    dt.Load(reader);

                    // Logging
                    GlobalLogger.log(string.Format("Query finished, {0} rows received", dt.Rows.Count), GlobalLogger.LOG_INFO, this);
                    reader.Close();
                    return dt;
                }
                catch (SqlException e)
                {
                    // This check comes before the error number. Example with a setting of 2: the
                    // first deadlock drops the counter to 1, and the code sleeps and retries. A
                    // second deadlock drops it to 0, and any SqlException is rethrown.
                    if (deadlock_retries == 0)
                    {
                        GlobalLogger.log("No more deadlock retries", GlobalLogger.CRITICAL, this);
                        GlobalLogger.log(e.Message, GlobalLogger.CRITICAL, this);
                        throw;
                    }
                    // 1205 is SQL Server's deadlock-victim error, and it is the only error that is
                    // retried. After the sleep the while loop builds a fresh command.
                    if (e.Number == 1205)
                    {
                        // Guarded because reader is still null if ExecuteReader failed on the
                        // first attempt.
                        try
                        {
                            reader.Close();
                        }
                        catch (Exception ex)
                        {
                            GlobalLogger.log(ex.Message, GlobalLogger.CRITICAL, this);
                        }
                        GlobalLogger.log("Caught SQL deadlock!", GlobalLogger.CRITICAL, this);
                        Thread.Sleep(deadlock_delay);
                    }
                    else
                    {
                        if (this.omit_error)
                        {
                            GlobalLogger.log("Caught SQL error, but it was omitted due to given configuration", GlobalLogger.CRITICAL, this);
                            GlobalLogger.log(e.Message, GlobalLogger.CRITICAL, this);
                            return new DataTable();
                        }
                        GlobalLogger.log("Caught SQL error, but rethrow it", GlobalLogger.CRITICAL, this);
                        GlobalLogger.log(e.Message, GlobalLogger.CRITICAL, this);
                        throw;
                    }
                }
                catch (OdbcException e)
                {
                    // ODBC and Oracle errors are never retried, even for deadlocks. Only the
                    // omit_error rule applies to them.
                    if (this.omit_error)
                    {
                        GlobalLogger.log("Caught SQL error, but it was omitted due to given configuration", GlobalLogger.CRITICAL, this);
                        GlobalLogger.log(e.Message, GlobalLogger.CRITICAL, this);
                        return new DataTable();
                    }
                    GlobalLogger.log("Caught SQL error, but rethrow it", GlobalLogger.CRITICAL, this);
                    GlobalLogger.log(e.Message, GlobalLogger.CRITICAL, this);
                    throw;
                }
                catch (OracleException e)
                {
                    if (this.omit_error)
                    {
                        GlobalLogger.log("Caught SQL error, but it was omitted due to given configuration", GlobalLogger.CRITICAL, this);
                        GlobalLogger.log(e.Message, GlobalLogger.CRITICAL, this);
                        return new DataTable();
                    }
                    GlobalLogger.log("Caught SQL error, but rethrow it", GlobalLogger.CRITICAL, this);
                    GlobalLogger.log(e.Message, GlobalLogger.CRITICAL, this);
                    throw;
                }
                finally
                {
                    // Runs after every attempt, including a successful return, so each attempt's
                    // reader and command are released before the next attempt builds new ones.
                    reader?.Close();
                    cmd?.Dispose();
                }
            }

            // Reached only when the configured attempt count is zero or negative. Every loop pass
            // otherwise returns or throws before the counter can run out.
            return null;
        }
    }

    class Field
    {
        public string name;
        public string source;
        public string[] sources;
        public string map;
        public string run_map_null;
        public string keep_null;
        public bool? is_csv;
    }

    class ExternalField
    {
        public string[] parameters;     // for example [0, secret_param]
        public string part;     // for example dj_user_id
    }

    class TextField
    {
        public List<string> keys;
        public bool sort;
        public string mode = "row";         // can be either "row" or "field"
        public string separator = "~";
    }
}
