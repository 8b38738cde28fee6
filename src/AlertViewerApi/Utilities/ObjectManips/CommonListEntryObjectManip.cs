/*
 * Adds and removes entries of a named list in common storage, each entry pointing to an alert by
 * id. Both operations require the superuser, publisher or orgadmin role. After the insert, the
 * first comment in the JSON, if there is one, is attached to the new entry through DbDataService
 * using the entry id the database generated.
 */
using System;
using System.Data;
using Newtonsoft.Json.Linq;
using AlertViewerApi.Models;

namespace AlertViewerApi.Utilities.ObjectManips
{
    public class CommonListEntryObjectManip : AbstractObjectManip
    {
        public CommonListEntryObjectManip(JToken cfg) : base(cfg)
        {
        }

        /// <summary>
        /// Any one of the three roles grants write access.
        /// </summary>
        private bool hasWriteAccess(UserReturnModel user)
        {
            return user.inRole("superuser") || user.inRole("publisher") || user.inRole("orgadmin");
        }

        public override void create(UserReturnModel user, JToken newObject)
        {
            string query;
            DataTable result;

            if (!hasWriteAccess(user))
            {
                throw new Exception("No access to create list-entry");
            }

            // The entry's id is not inserted. The final SELECT finds the new row by matching
            // inner_id to SCOPE_IDENTITY, which relies on inner_id being the identity column. A
            // missing Creation_Date token throws on ToString before the query is built.
            query = $@"INSERT INTO [common_storage].[dbo].[avapi_list_entry]
           ([username]
           ,[category]
           ,[subtype]
           ,[session]
           ,[orgclient]
           ,[creationdate]
           ,[list]
           ,[alert_id])
           VALUES
           ( {nullStringEscape( newObject.SelectToken("user.username") )}
           , {nullStringEscape( newObject.SelectToken("object.category") )}
           , {nullStringEscape( newObject.SelectToken("object.subtype") )}
           , {nullStringEscape( newObject.SelectToken("object.session") )}
           , {nullStringEscape( newObject.SelectToken("object.orgClient") )}
           , {joinedDateToSql(newObject.SelectToken("object.Creation_Date").ToString())}
           , {nullStringEscape( newObject.SelectToken("list") )}
           , {nullStringEscape( newObject.SelectToken("object.id") )})

           select id
           from [common_storage].[dbo].[avapi_list_entry]
           where inner_id = SCOPE_IDENTITY()";

            result = executeQuery("BEGIN TRANSACTION\n" + query + "\nCOMMIT TRANSACTION");

            if (newObject.SelectToken("comments[0]") != null)
            {
                // The first column of the first row, the new entry's id, becomes the comment's
                // target. The comment is added with an empty file list.
                DbDataService.getInstance().addComment(user, "list-entry", result.Rows[0][0].ToString(), newObject.SelectToken("comments[0]"), new System.Collections.Generic.List<System.Web.HttpPostedFile>() {}, null);
            }

            return;
        }

        public override void deleteItems(UserReturnModel user, string[] ids)
        {
            var queries = new string[ids.Length];

            // The role check runs before any DELETE statement is built or executed.
            if (!hasWriteAccess(user))
            {
                throw new Exception("No access delete list-entry");
            }

            for (int i = 0; i < ids.Length; i++)
            {
                queries[i] = $@"DELETE FROM [common_storage].[dbo].[avapi_list_entry]
                      where id = '{escape(ids[i])}';";
            }

            executeQuery("BEGIN TRANSACTION\n" + string.Join("\n", queries) + "\nCOMMIT TRANSACTION");
        }
    }
}
