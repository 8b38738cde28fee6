/*
 * Records a process together with its linked alerts and its task list in common storage. The
 * parent insert and every child insert are joined into one batch and run in a single transaction.
 * The same process id is repeated in each child row. Deletion removes process rows by id.
 */
using System;
using Newtonsoft.Json.Linq;
using AlertViewerApi.Models;

namespace AlertViewerApi.Utilities.ObjectManips
{
    public class CommonProcessObjectManip : AbstractObjectManip
    {
        public CommonProcessObjectManip(JToken cfg) : base(cfg)
        {
        }

        public override void create(UserReturnModel user, JToken newObject)
        {
            string query;

            // When no id is given, one is made from the local time: process_db_ followed by the
            // yyyyMMddHHmmssffff digits. Two calls within the same ten-thousandth of a second
            // produce the same id.
            if (newObject["id"] == null) newObject["id"] = "process_db_" + DateTime.Now.ToString("yyyyMMddHHmmssffff");

            // subtype comes from the first alert only. With an empty alerts array, that lookup
            // finds no token.
            query = $@"INSERT INTO [common_storage].[dbo].[avapi_processes]
           ([id]
           ,[username]
           ,[category]
           ,[session]
           ,[orgclient]
           ,[creationdate]
           ,[status]
           ,[priority]
           ,[subtype])
           VALUES
           (N'{escape(newObject.SelectToken("id").ToString())}'
           , {nullStringEscape( newObject.SelectToken("user.username") )}
           , {nullStringEscape( newObject.SelectToken("category") )}
           , {nullStringEscape( newObject.SelectToken("session") )}
           , {nullStringEscape( newObject.SelectToken("orgClient") )}
           , {joinedDateToSql(newObject.SelectToken("Creation_Date").ToString())}
           , {nullStringEscape( newObject.SelectToken("status") )}
           , {nullStringEscape( newObject.SelectToken("priority") )}
           , {nullStringEscape( newObject.SelectToken("alerts[0].subtype") )})";

            // Both alerts and tasks must be present, because a foreach over a missing token throws
            // before executeQuery. An empty array adds no rows.
            foreach (JToken alert in newObject.SelectToken("alerts"))
            {
                query += $@"
           INSERT INTO [common_storage].[dbo].[avapi_processes_alerts]
           ([process_id]
           ,[alert_id])
           VALUES
           (N'{escape(newObject.SelectToken("id").ToString())}'
           ,N'{escape(alert.SelectToken("id").ToString())}')";
            }

            // Each task needs task and validation fields; a missing one throws on ToString.
            foreach (JToken task in newObject.SelectToken("tasks"))
            {
                query += $@"
           INSERT INTO [common_storage].[dbo].[avapi_processes_tasks]
           ([task]
           ,[validation]
           ,[process_id])
           VALUES
           (N'{escape(task.SelectToken("task").ToString())}'
           ,N'{escape(task.SelectToken("validation").ToString())}'
           ,N'{escape(newObject.SelectToken("id").ToString())}')";
            }

            executeQuery("BEGIN TRANSACTION\n" + query + "\nCOMMIT TRANSACTION");
        }
        
        public override void deleteItems(UserReturnModel user, string[] ids)
        {
            var queries = new string[ids.Length];

            for (int i = 0; i < ids.Length; i++)
            {
                // Only avapi_processes is targeted. This statement does not touch the alert and
                // task link tables.
                queries[i] = $@"DELETE FROM [common_storage].[dbo].[avapi_processes]
                      where id = '{escape(ids[i])}';";
            }

            executeQuery("BEGIN TRANSACTION\n" + string.Join("\n", queries) + "\nCOMMIT TRANSACTION");
        }
    }
}
