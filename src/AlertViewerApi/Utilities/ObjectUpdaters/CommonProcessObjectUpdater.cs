/*
 * Applies a JSON change set to one process in common_storage: it links new alerts, updates mapped
 * process columns and sets task statuses. All statements are concatenated in that order into a
 * single batch run as one transaction. The previous object is returned unchanged, and filter-based
 * bulk updates throw NotSupportedException.
 */
using Newtonsoft.Json.Linq;
using System.Collections.Generic;

namespace AlertViewerApi.Utilities.ObjectUpdaters
{
    public class CommonProcessObjectUpdater : AbstractObjectUpdater
    {
        public CommonProcessObjectUpdater(JToken cfg) : base(cfg) { }

        public override bool needPrevObject { get { return true; } }
        public override bool needReload { get { return true; } }

        public override JToken updateItem(AlertViewerApi.Models.UserReturnModel user, string id, JToken changes, JToken prevObject)
        {
            var query = "";
            if (changes.SelectToken("alerts") != null)
            {
                // Each element of the alerts array becomes one link row; for example, alerts
                // [{"id":5},{"id":7}] inserts two rows pairing this process id with alert ids 5
                // and 7.
                foreach (var new_alert in changes.SelectToken("alerts"))
                {
                    query += $@"
                        INSERT INTO [common_storage].[dbo].[avapi_processes_alerts]
                               ([process_id]
                               ,[alert_id])
                         VALUES
                               ({nullStringEscape(id)}
                               ,{nullStringEscape(new_alert.SelectToken("id"))})";
                }
            }
            
            var fields = new Dictionary<string, string>
            {
                { "category", "category" },
                { "session", "session" },
                { "status", "status" },
                { "priority", "priority" },
                { "orgClient", "orgclient" },
                { "user.username", "username" }
            };
            // Issues one UPDATE per present key, using the same key-to-column mapping as the alert
            // updater.
            foreach (var input_field in fields.Keys)
            {
                if (changes.SelectToken(input_field) != null)
                    query += $@"
                    UPDATE [common_storage].[dbo].[avapi_processes]
                        SET [{fields[input_field]}] = {nullStringEscape(changes.SelectToken(input_field))}
                        WHERE id = {nullStringEscape(id)}";
            }

            if (changes.SelectToken("tasks") != null)
            {
                foreach (var changed_task in changes.SelectToken("tasks"))
                {
                    // Tasks without a status key are skipped; the row is matched on both the
                    // process id and the element's task value.
                    if (changed_task.SelectToken("status") != null)
                        query += $@"
                        UPDATE [common_storage].[dbo].[avapi_processes_tasks]
                            SET [status] = {nullStringEscape(changed_task.SelectToken("status"))}
                            WHERE process_id = {nullStringEscape(id)} and task = {nullStringEscape(changed_task.SelectToken("task"))}";
                }
            }

            // If none of alerts, the mapped fields or tasks is present, an empty transaction is
            // sent.
            executeQuery("BEGIN TRANSACTION\n" + query + "\nCOMMIT TRANSACTION");
            return prevObject;
        }
        
        public override void updateItems(AlertViewerApi.Models.UserReturnModel user, JToken filter, JToken changes)
        {
            throw new System.NotSupportedException();
        }
    }
}
