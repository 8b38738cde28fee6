/*
 * Writes alert changes to avapi_alerts in common_storage, reading only the six mapped keys from
 * the change set. updateItem issues one UPDATE per present field for a single alert id, all inside
 * one transaction. updateItems translates a JSON filter through FilterAdapter and sets every
 * present field on all matching alerts in a single statement.
 */
using AlertViewerApi.Models;
using AlertViewerApi.Models.DataContext;
using AlertViewerApi.Utilities.QueryAdapters;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;

namespace AlertViewerApi.Utilities.ObjectUpdaters
{
    public class CommonAlertObjectUpdater : AbstractObjectUpdater
    {
        public CommonAlertObjectUpdater(JToken cfg) : base(cfg) { }

        public override bool needPrevObject { get { return true; } }
        public override bool needReload { get { return true; } }

        public override JToken updateItem(UserReturnModel user, string id, JToken changes, JToken prevObject)
        {
            var query = "";
            // Keys are JSON paths into the change set and values are column names; "user.username"
            // reads the username of a nested user object, so
            // {"status":"closed","user":{"username":"a"}} gives two UPDATE statements.
            var fields = new Dictionary<string, string>
            {
                { "category", "category" },
                { "session", "session" },
                { "status", "status" },
                { "priority", "priority" },
                { "orgClient", "orgclient" },
                { "user.username", "username" }
            };
            foreach (var input_field in fields.Keys)
            {
                if (changes.SelectToken(input_field) != null)
                    query += $@"
                    UPDATE [common_storage].[dbo].[avapi_alerts]
                        SET [{fields[input_field]}] = {nullStringEscape(changes.SelectToken(input_field))}
                        WHERE id = {nullStringEscape(id)}";
            }

            // With no mapped key present, the transaction is empty and nothing changes.
            executeQuery("BEGIN TRANSACTION\n" + query + "\nCOMMIT TRANSACTION");

            return prevObject;
        }
        
        public override void updateItems(UserReturnModel user, JToken filter, JToken changes)
        {
            var f = new FilterAdapter("alert", (JObject)config.SelectToken("filters"));
            // The filter expression is appended as is after the SET list, so it has to carry its
            // own WHERE keyword; an empty result would leave the UPDATE with no condition.
            string where = f.getExpr((JObject)filter);
            string pre_where = f.getProvisionalExpr((JObject)filter);
            string joins = f.getJoinExpr((JObject)filter);

            var fields = new Dictionary<string, string>
            {
                { "category", "category" },
                { "session", "session" },
                { "status", "status" },
                { "priority", "priority" },
                { "orgClient", "orgclient" },
                { "user.username", "username" }
            };
            // one UPDATE for all fields: the filter may test a field that is changed
            var query = "";
            foreach (var input_field in fields.Keys)
            {
                if (changes.SelectToken(input_field) != null)
                {
                    // A comma goes before every assignment except the first, so two changed fields
                    // give "SET [status] = …, [priority] = …".
                    query += (query == "" ? "" : ",") + $@"
                        [{fields[input_field]}] = {nullStringEscape(changes.SelectToken(input_field))}";
                }
            }
            // Skips the database call entirely when no mapped field changed.
            if (query != "")
            {
                executeQuery("BEGIN TRANSACTION\nUPDATE [common_storage].[dbo].[avapi_alerts] SET" + query + "\n" + where + "\nCOMMIT TRANSACTION");
            }
        }
    }
}
