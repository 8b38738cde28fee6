/*
 * Turns alert change requests into batches of T-SQL stored-procedure calls on the
 * staging_namecheck database and runs each batch inside one explicit transaction through
 * executeQuery from the base class. updateItem handles one alert: each recognised key in the
 * changes JSON appends its own EXEC block, and the text of the alert id (ONLINE, BATCH, PROFILING,
 * otherwise behavioral) picks which status procedure runs. updateItems applies one status,
 * comment, payment status and a random pick among given usernames to every alert a filter selects,
 * using a server-side cursor. addBlock and deleteBlock add or remove blocks for a list of alert
 * ids. Each of these four methods loads the external configuration first, and getStatusCode turns
 * a status name into the numeric code from its updater_mapping section.
 */
using AlertViewerApi.Models;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Web;


namespace AlertViewerApi.Utilities.ObjectUpdaters
{
    public class AlertObjectUpdater : AbstractObjectUpdater
    {
        public AlertObjectUpdater(JToken cfg)
            : base(cfg)
        {
            
        }

        /// <summary>
        /// True because updateItem builds its return value by merging changes into prevObject, so
        /// the caller has to supply the current alert.
        /// </summary>
        override public bool needPrevObject
        {
            get
            {
                return true;
            }
        }

        /// <summary>
        /// False; updateItem already returns prevObject with the changes merged in.
        /// </summary>
        override public bool needReload
        {
            get
            {
                return false;
            }
        }

        /// <summary>
        /// Doubles every single quote so the value can sit inside an N'...' literal, e.g. O'Neil
        /// becomes O''Neil. A null value stays null, which String.Format renders as an empty
        /// string.
        /// </summary>
        private static string sqlEscape(string value)
        {
            return value == null ? null : value.Replace("'", "''");
        }

        /// <summary>
        /// Asks DbDataService.getList for objects of the type named by the config's
        /// external_config_object key and keeps the external section of the first row. When no row
        /// comes back it throws, so callers fail before any SQL is built or run.
        /// </summary>
        private externalConfigData getExternalConfig()
        {
            //Load external config
            object[] extConfigObjs = DbDataService.getInstance().getList(null, this.config.SelectToken("external_config_object").ToString(), "", "{}", 0, 10, false);
            if(extConfigObjs.Length == 0)
            {
                throw new Exception(String.Format("External configuration fail: {0}, {1}", "alert", this.config.SelectToken("external_config_object").ToString()));
            }
            
            externalConfigData extConf = new externalConfigData();
            // Only the external section is kept; getStatusCode later reads its updater_mapping
            // object.
            extConf.external = (JObject)((JToken)extConfigObjs[0]).SelectToken("external");

            return extConf;
        }

        private string getStatusCode(externalConfigData extConf, string status)
        {
            if(status == null)
            {
                return "-1";
            }
            JObject statusMapping = (JObject)extConf.external["updater_mapping"];
            if(statusMapping[status] != null)
            {
                return statusMapping[status].ToString();
            }
            return "-1";
        }

        /// <summary>
        /// Builds one script from whichever recognised keys are present in changes, in the fixed
        /// order below, runs it as one transaction, then returns prevObject merged with changes
        /// with arrays replaced rather than combined. Blocks are independent, so changes holding
        /// both status and link produce both calls. A changes object with none of these keys runs
        /// no SQL and only returns the merge.
        /// </summary>
        override public JToken updateItem(UserReturnModel user, string id, JToken changes, JToken prevObject)
        {
            externalConfigData extConf = getExternalConfig();

            string stmt = "";
            
            // One status call per entry in reason.matches, each carrying that match's own status,
            // list id and status code; ids containing ONLINE use the online procedure and every
            // other id uses the batch one, unlike the four-way choice for a plain status.
            if (changes.SelectToken("reason.matches") != null)
            {
                foreach(JToken match in (JArray)changes.SelectToken("reason.matches"))
                {
                    // Manual change of status
                    stmt += String.Format(@"
                    IF (CHARINDEX('ONLINE', N'{0}') <> 0)
                    EXEC    [staging_namecheck].[dbo].[ChangeOnlineAlertStatus]
                        @alert_id = N'{0}',
                        @status = {1},
                        @username = N'{2}',
                        @list_id = {3},
                        @only_increase = {4},
                        @code = {5}
                    ELSE
                    EXEC    [staging_namecheck].[dbo].[ChangeBatchAlertStatus]
                        @alert_id = N'{0}',
                        @status = {1},
                        @username = N'{2}',
                        @list_id = {3},
                        @only_increase = {4},
                        @code = {5};
                    ",
                    sqlEscape(id),
                    nullStringEscape(match.SelectToken("match_status")),
                    sqlEscape(user.username),
                    listIdEscape(match.SelectToken("id")),
                    nullStringEscape(changes.SelectToken("only_increase_status")),
                    getStatusCode(extConf, (string)match.SelectToken("match_status")));
                    }
            }
            
            // Sets the alert's link; the value is passed through nullStringEscape, not quoted
            // inline like the id.
            if (changes.SelectToken("link") != null)
            {
                stmt += String.Format(@"
                EXEC    [staging_namecheck].[dbo].[ChangeAlertLink]
                    @alert_id = N'{0}',
                    @link = {1}
                ",
                sqlEscape(id),
                nullStringEscape(changes.SelectToken("link")));
            }

            // The alert type is read from the id text, checked in the order ONLINE, BATCH,
            // PROFILING, with the behavioral procedure as fallback, so an id containing both
            // ONLINE and BATCH goes to the online procedure. The transaction and behavioral
            // procedures take no @only_increase argument.
            if (changes.SelectToken("status") != null)
            {
                stmt += String.Format(@"
                IF (CHARINDEX('ONLINE', N'{0}') <> 0)
                EXEC    [staging_namecheck].[dbo].[ChangeOnlineAlertStatus]
                    @alert_id = N'{0}',
                    @status = {1},
                    @username = N'{2}',
                    @only_increase = {3},
                    @code = {4}
                ELSE
                IF (CHARINDEX('BATCH', N'{0}') <> 0)
                EXEC    [staging_namecheck].[dbo].[ChangeBatchAlertStatus]
                    @alert_id = N'{0}',
                    @status = {1},
                    @username = N'{2}',
                    @only_increase = {3},
                    @code = {4}
                ELSE
                IF (CHARINDEX('PROFILING', N'{0}') <> 0)
                EXEC    [staging_namecheck].[dbo].[ChangeTransactionAlertStatus]
                    @alert_id = N'{0}',
                    @status = {1},
                    @username = N'{2}',
                    @code = {4}
                ELSE
                EXEC    [staging_namecheck].[dbo].[ChangeBehavioralAlertStatus]
                    @alert_id = N'{0}',
                    @status = {1},
                    @username = N'{2}',
                    @code = {4};
                ",
                sqlEscape(id),
                nullStringEscape(changes.SelectToken("status")),
                sqlEscape(user.username),
                nullStringEscape(changes.SelectToken("only_increase_status")),
                getStatusCode(extConf, (string)changes.SelectToken("status")));
            }
            
            // Reassigns the alert's user and records the calling user as issuer.
            if (changes.SelectToken("user.username") != null)
            {
                stmt += String.Format(@"
                    EXEC    [staging_namecheck].[dbo].[ChangeAlertUsername]
                    @alert_id = N'{0}',
                    @username = {1},
                    @issuer_username = N'{2}'",
                    sqlEscape(id),
                    nullStringEscape(changes.SelectToken("user.username")),
                    sqlEscape(user.username));
            }

            // An empty assignee name is handed to nullStringEscape as null rather than as an empty
            // string.
            if (changes.SelectToken("assignee.username") != null)
            {
                stmt += String.Format(@"
                    EXEC    [staging_namecheck].[dbo].[ChangeAlertAssignee]
                    @alert_id = N'{0}',
                    @assignee = {1},
                    @issuer_username = N'{2}'",
                sqlEscape(id),
                nullStringEscape(changes.SelectToken("assignee.username").ToString() != "" ? changes.SelectToken("assignee.username") : null),
                sqlEscape(user.username));
            }

            // Used only when potential_assignees is a JSON array; one call per entry, taking each
            // entry's username.
            if (changes.SelectToken("potential_assignees") != null && changes.SelectToken("potential_assignees") is JArray)
            {
                foreach(JToken assignee in (JArray)changes.SelectToken("potential_assignees"))
                {
                    stmt += String.Format(@"
                    EXEC    [staging_namecheck].[dbo].[ChangeAlertPotentialAssignees]
                    @alert_id = N'{0}',
                    @assignee = {1}
                    ",
                    sqlEscape(id),
                    nullStringEscape(assignee.SelectToken("username")));
                }
            }

            // reason.rules is written only for ids containing ONLINE; for any other id the key is
            // ignored. Each entry must be a JSON object, since the foreach casts to JObject.
            if (changes.SelectToken("reason.rules") != null && id.Contains("ONLINE"))
            {
                foreach (JObject entry in (JArray)changes.SelectToken("reason.rules"))
                {
                    // Score becomes a float formatted with two decimals and invariant culture, so
                    // the separator is always a dot: 7.5 gives "7.50". A missing Score converts to
                    // 0 and gives "0.00".
                    string RiskScore = Convert.ToSingle(entry.SelectToken("Score")).ToString("0.00",CultureInfo.InvariantCulture);

                    stmt += String.Format(@"
                    EXEC    [staging_namecheck].[dbo].[InsertOnlineLexisNexis]
                    @alert_id = N'{0}',
                    @firstname = {1},
                    @lastname = {2},
                    @riskscore = {3},
                    @rule = {4},
                    @Message = {5}
                    ",
                    sqlEscape(id),
                    nullStringEscape(entry.SelectToken("firstname")),
                    nullStringEscape(entry.SelectToken("lastname")), 
                    nullStringEscape(RiskScore),
                    nullStringEscape(entry.SelectToken("Rule")),
                    nullStringEscape(entry.SelectToken("Message")));
                }
            }

            // Payment status change, recorded with the calling user's name.
            if (changes.SelectToken("payment_status") != null)
            {
                stmt += String.Format(@"
                EXEC    [staging_namecheck].[dbo].[ChangePaymentStatus]
                    @alert_id = N'{0}',
                    @paymentstatus = {1},
                    @username = N'{2}'
                ", 
                    sqlEscape(id),
                    nullStringEscape(changes.SelectToken("payment_status")),
                    sqlEscape(user.username));
            }

            // The update-date call is appended and the script run only when some block was added,
            // so an empty change set leaves the database untouched.
            if (stmt != "")
            {
                stmt += String.Format(@"
                EXEC    [staging_namecheck].[dbo].[ChangeAlertUpdateDate]
                    @alert_id = N'{0}'
                ", 
                sqlEscape(id));

                // All appended calls are sent as one batch between BEGIN TRANSACTION and COMMIT
                // TRANSACTION.
                executeQuery($@"BEGIN TRANSACTION
{stmt}
COMMIT TRANSACTION");
            }

            return DataService.merge(prevObject, changes, MergeArrayHandling.Replace);
        }

        /// <summary>
        /// Applies one set of changes to every alert the filter selects. changes may be an object
        /// or an array of objects: status comes from the object or the array's first element,
        /// comment only from an object, and usernames from the object's user.username or from every
        /// array element's. All per-alert work runs server-side in one cursor loop inside one
        /// transaction.
        /// </summary>
        override public void updateItems(UserReturnModel user, JToken filter, JToken changes)
        {

            externalConfigData extConf = getExternalConfig();

            string status = "";
            if (changes is JObject && changes.SelectToken("status") != null)
            {
                status = changes.SelectToken("status").ToString();
            }
            if (changes is JArray && changes.SelectToken("[0].status") != null)
            {
                status = changes.SelectToken("[0].status").ToString();
            }
            // An empty status string counts as absent, so getStatusCode returns "-1" and the
            // escaped status is built from null.
            if (status == "") {
                status = null;
            }
            
            string comment = null;
            if (changes is JObject && changes.SelectToken("comment") != null)
            {
                comment = changes.SelectToken("comment").ToString();
            }
            
            List<string> assignee = new List<string>();
            if (changes is JObject && changes.SelectToken("user.username") != null)
            {
                assignee.Add(changes.SelectToken("user.username").ToString());
            }
            // The array branch is entered when the first element has user.username, and then every
            // element's user.username is read.
            if (changes is JArray && changes.SelectToken("[0].user.username") != null)
            {
                foreach (JToken change in changes)
                {
                    assignee.Add(change.SelectToken("user.username").ToString());
                }
            }
            // Builds a T-SQL CASE that maps the random index @cur_ind to one username; for names A
            // and B it has branches when 0 and when 1. With no usernames it stays the literal
            // null, so @cur_user is NULL and the username call is skipped.
            string selExpr = "null";
            if (assignee.Count > 0)
            {
                selExpr = $"CASE @cur_ind \n";
                for (var i = 0; i < assignee.Count; i++)
                {
                    selExpr += $"when {i} then {nullStringEscape(assignee[i])}\n";
                }
                selExpr += "END";
            }
      
            // The alert FilterAdapter turns the JSON filter into three SQL fragments: text placed
            // before the cursor declaration, join clauses after the unified_alerts alias ua, and
            // the filter expression that ends the cursor's select.
            QueryAdapters.FilterAdapter filterAdapter = new QueryAdapters.FilterAdapter("alert", (JObject)this.config.SelectToken("filters"), extConf);
            string fltExpr = filterAdapter.getExpr((JObject)filter);
            string provExpr = filterAdapter.getProvisionalExpr((JObject)filter);
            string joinExpr = filterAdapter.getJoinExpr((JObject)filter);

            

            // A local cursor walks every matching id. For each id, @cur_ind is
            // abs(CHECKSUM(NEWID()) % n), where n is the number of usernames or 1 when there are
            // none, so with 3 names each alert gets index 0, 1 or 2 at random, independently of
            // the others. Status and comment go to the procedure chosen by ONLINE, BATCH or
            // PROFILING in the id, else behavioral; status, comment and payment status each sit
            // behind IF NOT ... IS NULL on their escaped values. The status code is computed once
            // in C# and is the same for every alert.
            string stmt = $@"BEGIN
                declare @id varchar(50)
                declare @cur_user VARCHAR(50)
                declare @cur_ind bigint

                USE staging_namecheck;
                {provExpr}

                declare cur CURSOR LOCAL for
                    select id from [staging_namecheck].[dbo].[unified_alerts] ua {joinExpr} {fltExpr}

                open cur

                fetch next from cur into @id
                

                while @@FETCH_STATUS = 0
                BEGIN
                    select @cur_ind = abs(CHECKSUM(NEWID()) % {(assignee.Count > 0 ? assignee.Count : 1)})
                    select @cur_user = {selExpr}

                    IF NOT @cur_user IS NULL
                    BEGIN
                        EXEC    [staging_namecheck].[dbo].[ChangeAlertUsername] @id, @cur_user, {nullStringEscape(user.username)}
                    END

                    IF NOT {nullStringEscape(status)} IS NULL
                    BEGIN
                        IF (CHARINDEX('ONLINE', @id) <> 0)
                            EXEC    [staging_namecheck].[dbo].[ChangeOnlineAlertStatus]
                                @alert_id = @id,
                                @status =   {nullStringEscape(status)},
                                @username = {nullStringEscape(user.username)},
                                @code = {getStatusCode(extConf, status)}
                            ELSE
                            IF (CHARINDEX('BATCH', @id) <> 0)
                            EXEC    [staging_namecheck].[dbo].[ChangeBatchAlertStatus]
                                @alert_id = @id,
                                @status =   {nullStringEscape(status)},
                                @username = {nullStringEscape(user.username)},
                                @code = {getStatusCode(extConf, status)}
                            ELSE
                            IF (CHARINDEX('PROFILING', @id) <> 0)
                            EXEC    [staging_namecheck].[dbo].[ChangeTransactionAlertStatus]
                                @alert_id = @id,
                                @status =   {nullStringEscape(status)},
                                @username = {nullStringEscape(user.username)},
                                @code = {getStatusCode(extConf, status)}
                            ELSE
                            EXEC    [staging_namecheck].[dbo].[ChangeBehavioralAlertStatus]
                                @alert_id = @id,
                                @status =   {nullStringEscape(status)},
                                @username = {nullStringEscape(user.username)},
                                @code = {getStatusCode(extConf, status)};
                    END

                    IF NOT {nullStringEscape(comment)} IS NULL
                    BEGIN
                        declare @curdate datetime
                        select @curdate = getdate()

                        IF (CHARINDEX('ONLINE', @id) <> 0)
                            EXEC    [staging_namecheck].[dbo].[InsertOnlineAlertComment]
                                @alert_id = @id,
                                @text =  {nullStringEscape(comment)},
                                @username = {nullStringEscape(user.username)},
                                @date = @curdate
                            ELSE
                            IF (CHARINDEX('BATCH', @id) <> 0)
                            EXEC    [staging_namecheck].[dbo].[InsertBatchAlertComment]
                                @alert_id = @id,
                                @text =  {nullStringEscape(comment)},
                                @username = {nullStringEscape(user.username)},
                                @date = @curdate
                            ELSE
                            IF (CHARINDEX('PROFILING', @id) <> 0)
                            EXEC    [staging_namecheck].[dbo].[InsertTransactionAlertComment]
                                @alert_id = @id,
                                @text =  {nullStringEscape(comment)},
                                @username = {nullStringEscape(user.username)},
                                @date = @curdate
                            ELSE
                            EXEC    [staging_namecheck].[dbo].[InsertBehavioralAlertComment]
                                @alert_id = @id,
                                @text =  {nullStringEscape(comment)},
                                @username = {nullStringEscape(user.username)},
                                @date = @curdate;
                    END

                    IF NOT {nullStringEscape(changes.SelectToken("payment_status"))} IS NULL
                    BEGIN
                            EXEC    [staging_namecheck].[dbo].[ChangePaymentStatus]
                                @alert_id = @id,
                                @paymentstatus = {nullStringEscape(changes.SelectToken("payment_status"))},
                                @username = {nullStringEscape(user.username)}
                    END

                    fetch next from cur into @id
                END

                close cur
                deallocate cur
                END
                ";

            // The whole cursor script runs between BEGIN TRANSACTION and COMMIT TRANSACTION.
            executeQuery($@"BEGIN TRANSACTION
{stmt}
COMMIT TRANSACTION");
        }

        /// <summary>
        /// Appends one AddAlertBlock call per id and runs them in one transaction; a null or empty
        /// ids array runs nothing. fakeBlock is formatted through bool.ToString, so the procedure
        /// receives 'True' or 'False'. getExternalConfig still throws when the configuration object
        /// is missing, and then no block is written.
        /// </summary>
        public void addBlock(UserReturnModel user, string[] ids, bool fakeBlock)
        {
            externalConfigData extConf = getExternalConfig();
            string stmt = "";

            if (ids != null)
            {

                foreach (string entry in ids)
                {
                    stmt += String.Format(@"
                    EXEC    [staging_namecheck].[dbo].[AddAlertBlock]
                        @alert_id = N'{0}',
                        @fake_block = '{1}'
                    ",
                        sqlEscape(entry),
                        fakeBlock
                    );
                }
            }
            if (stmt != "")
            {
                executeQuery($@"BEGIN TRANSACTION
{stmt}
COMMIT TRANSACTION");
            }
        }

        /// <summary>
        /// Appends one DeleteAlertBlock call per id and runs them together in one transaction; a
        /// null or empty ids array runs nothing, and a missing configuration object throws first.
        /// </summary>
        public void deleteBlock(UserReturnModel user, string[] ids)
        {
            externalConfigData extConf = getExternalConfig();
            string stmt = "";

            if (ids != null)
            {

                foreach (string entry in ids)
                {
                    stmt += String.Format(@"
                    EXEC    [staging_namecheck].[dbo].[DeleteAlertBlock]
                        @alert_id = N'{0}'
                    ",
                        sqlEscape(entry)
                    );
                }
            }
            if (stmt != "")
            {
                executeQuery($@"BEGIN TRANSACTION
{stmt}
COMMIT TRANSACTION");
            }
        }
    }
}
