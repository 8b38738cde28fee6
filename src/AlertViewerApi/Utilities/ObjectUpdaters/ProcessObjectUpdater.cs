/*
 * Applies changes to one process: links alerts to it, updates mapped columns of avapi_processes,
 * updates task statuses, and pushes a payment status to the process's alerts, writing audit rows
 * for alert links, status changes and flagged task changes. Every statement is appended to one
 * script that runs in a single transaction. prevObject is needed because orgClient and the alert
 * list for payment updates are read from it, and it is returned without the changes merged in.
 */
using AlertViewerApi.Models;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Web;

namespace AlertViewerApi.Utilities.ObjectUpdaters
{
    public class ProcessObjectUpdater : AbstractObjectUpdater
    {
        public ProcessObjectUpdater(JToken cfg)
            : base(cfg)
        {

        }

        override public bool needPrevObject
        {
            get
            {
                return true;
            }
        }

        override public bool needReload
        {
            get
            {
                return true;
            }
        }
        override public JToken updateItem(UserReturnModel user, string id, JToken changes, JToken prevObject)
        {
            // Without a user, the audit rows and payment calls are recorded under the name proxy.
            var username = "proxy";
            if (user != null) username = user.username;

            string stmt = "";

            // Each alert in changes.alerts gets a process link row and an ADD_TO_PROCESS audit
            // row. The audit row uses the alert as object, the process as other object, and the
            // orgClient from prevObject.
            if (changes.SelectToken("alerts") != null)
            {
                foreach (JToken alert in changes.SelectToken("alerts"))
                {
                    stmt += String.Format(@"
                        INSERT INTO [staging_namecheck].[dbo].[avapi_processes_alerts]
                               ([process_id]
                               ,[alert_id])
                         VALUES
                               ({0}
                               ,{1})

        INSERT INTO [dbo].[avapi_audit]
             ([username]
             ,[object_id]
             ,[object_type]
             ,[date]
             ,[action]
             ,[other_object_id]
             ,[other_object_type]
             ,[human_interacted]
             ,[orgclient])
        VALUES
             ({2}
             ,{1}
             ,'alert'
             ,CURRENT_TIMESTAMP
             ,'ADD_TO_PROCESS'
             ,{0}
             ,'process'
             ,1
             ,{3})",
                        nullStringEscape(id),
                        nullStringEscape(alert.SelectToken("id")),
                        nullStringEscape(username),
                        nullStringEscape(prevObject.SelectToken("orgClient"))
                    );
                }
            }


            // Maps JSON paths in changes to avapi_processes columns, e.g. orgClient is written to
            // orgclient and user.username to username.
            Dictionary<string, string> fieldsTable = new Dictionary<string, string>
                {
                    {"category", "category"},
                    {"session", "session"},
                    {"status", "status"},
                    {"priority", "priority"},
                    {"orgClient", "orgclient"},
                    {"user.username", "username"}
            };

            foreach (string field in fieldsTable.Keys)
            {
                if (changes.SelectToken(field) != null)
                {
                    stmt += String.Format(@"
                    UPDATE [staging_namecheck].[dbo].[avapi_processes]
                        SET [{0}] = {1}
                        WHERE id = {2}", 
                        fieldsTable[field],
                        nullStringEscape(changes.SelectToken(field)),
                        nullStringEscape(id));

                    // A status change also writes a CHANGE_STATUS audit row holding the new status
                    // in action_param_1.
                    if (field == "status")
                    {
                        stmt += String.Format(@"
             INSERT INTO [dbo].[avapi_audit]
                   ([username]
                   ,[object_id]
                   ,[object_type]
                   ,[date]
                   ,[action]
                   ,[action_param_1]
                   ,[human_interacted]
                   ,[orgclient])
             VALUES
                   ({0}
                   ,{2}
                   ,'process'
                   ,GETDATE()
                   ,'CHANGE_STATUS'
                   ,{1}
                   ,1
                   ,{3})",
                   nullStringEscape(username),
                   nullStringEscape(changes.SelectToken(field)),
                   nullStringEscape(id),
                   nullStringEscape(prevObject.SelectToken("orgClient")));
                    }
                }
            }
            // Only tasks with a status key are updated, matched by process id and task name. A
            // CHANGE_TASK_STATUS audit row, with the task in action_param_1 and the status in
            // action_param_2, is added only when the task also has an updateaudit key.
            if (changes.SelectToken("tasks") != null)
            {
                foreach (JToken task in changes.SelectToken("tasks"))
                {
                    if (task.SelectToken("status") != null)
                    {
                        stmt += String.Format(@"
                        UPDATE [staging_namecheck].[dbo].[avapi_processes_tasks]
                            SET [status] = {0}
                            WHERE process_id = {1} and task = {2}
                            ",
                            nullStringEscape(task.SelectToken("status")),
                            nullStringEscape(id),
                            nullStringEscape(task.SelectToken("task")),
                            nullStringEscape(username));

                        if (task.SelectToken("updateaudit") != null)
                        {
                            stmt += String.Format(@"
                                INSERT INTO [staging_namecheck].[dbo].[avapi_audit]
                                           ([username]
                                           ,[object_id]
                                           ,[object_type]
                                           ,[date]
                                           ,[action]
                                           ,[action_param_1]
                                           ,[action_param_2]
                                           ,[human_interacted]
                                           ,[orgclient])
                                     VALUES
                                           ({3}
                                           ,{1}
                                           ,'process'
                                           ,GETDATE()
                                           ,'CHANGE_TASK_STATUS'
                                           ,{2}
                                           ,{0}
                                           ,1
                                           ,{4})

                                ",
                            nullStringEscape(task.SelectToken("status")),
                            nullStringEscape(id),
                            nullStringEscape(task.SelectToken("task")),
                            nullStringEscape(username),
                            nullStringEscape(prevObject.SelectToken("orgClient")));
                        }
                    }
                }
            }
            // Payment status is applied to each alert listed in prevObject.alerts, so alerts
            // linked in this same call are covered only if they already appear there. Nothing is
            // written when prevObject has no alerts.
            if (changes.SelectToken("payment_status") != null && prevObject.SelectToken("alerts") != null)
            {
                for (var i = 0; i < ((JArray)prevObject.SelectToken("alerts")).Count; i++)
                {
                    JToken alertId = prevObject.SelectToken("alerts[" + i + "].id");

                    stmt += String.Format(@"
                        EXEC	[staging_namecheck].[dbo].[ChangePaymentStatus]
		                    @alert_id = {0},
		                    @paymentstatus = {1},
		                    @username = {2}
                        ", 
                    nullStringEscape(alertId),
                    nullStringEscape(changes.SelectToken("payment_status")),
                    nullStringEscape(username));
                    }
                }

            // All appended statements run as one batch inside BEGIN/COMMIT TRANSACTION, even when
            // none were appended.
            executeQuery($@"BEGIN TRANSACTION
{stmt}
COMMIT TRANSACTION");
            return prevObject;
        }

        /// <summary>
        /// Always throws NotSupportedException; only single processes can be updated.
        /// </summary>
        override public void updateItems(UserReturnModel user, JToken filter, JToken changes)
        {
            throw new NotSupportedException();
        }
    }
}
