/*
 * Turns the rule matches carried by an incoming alert JSON into calls of a staging stored
 * procedure, one call per match, all sent as a single batch. The id that the batch returns is
 * written back into the JSON. Query execution and value quoting come from AbstractObjectManip.
 * Only creation is supported, and deletion throws.
 */
using System;
using System.Data;
using Newtonsoft.Json.Linq;
using AlertViewerApi.Models;

namespace AlertViewerApi.Utilities.ObjectManips
{
    public class AlertObjectManip : AbstractObjectManip
    {
        public AlertObjectManip(JToken cfg) : base(cfg)
        {
        }
        
        public override void create(UserReturnModel user, JToken newObject)
        {
            string query = "";

            // Both paths must be present. Otherwise no statement is built, query stays empty,
            // nothing is executed and newObject gets no id.
            if ( newObject.SelectToken("reason.rules") != null && newObject.SelectToken("query.virtual_client") != null )
            {
                foreach (JToken match in newObject.SelectToken("reason.rules") as JArray)
                {
                    // The score uses two decimals under the invariant culture, so the separator is
                    // a dot on any server locale; e.g. 0.5 becomes "0.50", and a missing Score
                    // converts to 0 and gives "0.00".
                    string score = Convert.ToSingle(match.SelectToken("Score")).ToString("0.00", System.Globalization.CultureInfo.InvariantCulture);

                    query += $@"
                    EXEC	[staging_namecheck].[dbo].[InsertOnlineLexisNexisByNrId]
		            @nrid = {nullStringEscape(newObject.SelectToken("query.virtual_client.id"))},
		            @firstname = {nullStringEscape(match.SelectToken("firstname"))},
		            @lastname = {nullStringEscape(match.SelectToken("lastname"))},
                    @riskscore = {nullStringEscape(score)},
                    @rule = {nullStringEscape(match.SelectToken("Rule"))},
                    @Message = {nullStringEscape(match.SelectToken("Message"))}
                    ";
                }
            }

            if ( query != "" )
            {
                DataTable result = executeQuery(query);

                // The id is the first column of the first row returned by the batch.
                newObject["id"] = result.Rows[0].ItemArray[0].ToString();
            }
        }

        override public void deleteItems(UserReturnModel user, String[] ids)
        {
            // Alerts cannot be deleted through this class; every call throws.
            throw new NotSupportedException();
        }
    }
}
