/*
 * Saves a graph definition in common storage as an upsert keyed by the id sent by the client. An
 * existing id is updated only when its row belongs to the calling user. An unknown id is inserted
 * with the caller as owner. Deletion removes graphs by id, limited to the caller's own rows unless
 * the caller is a superuser.
 */
using System;
using Newtonsoft.Json.Linq;
using AlertViewerApi.Models;

namespace AlertViewerApi.Utilities.ObjectManips
{
    public class CommonGraphObjectManip : AbstractObjectManip
    {
        public CommonGraphObjectManip(JToken cfg) : base(cfg)
        {
        }

        public override void create(UserReturnModel user, JToken newObject)
        {
            // The existence lookup and the insert-or-update choice run in one SQL batch. If the id
            // exists but belongs to another user, the UPDATE's username filter matches nothing,
            // and the call ends with no change and no error. shared becomes 1 only when the
            // token's text is True. A missing shared or id token throws on ToString before any SQL
            // runs.
            string query = $@"
                declare @test varchar(50)

                select @test = id from [common_storage].[dbo].[avapi_graph]
                where id = N'{escape(newObject.SelectToken("id").ToString())}'

                if (@test is NULL) 
                BEGIN
                INSERT INTO [common_storage].[dbo].[avapi_graph]
                           ([id]
                           ,[name]
                           ,[description]
                           ,[creation_date]
                           ,[shared]
                           ,[username])
                           VALUES
                           (N'{escape(newObject.SelectToken("id").ToString())}'
                           , {nullStringEscape( newObject.SelectToken("name") )}
                           , {nullStringEscape( newObject.SelectToken("description") )}
                           , {jsonDateToSql( (Int64) newObject.SelectToken("date") )}
                           , {Convert.ToInt32( (newObject.SelectToken("shared").ToString() == "True") ) }
                           , {nullStringEscape(user.username)})
                END ELSE
                BEGIN
                UPDATE [common_storage].[dbo].[avapi_graph]
                set name =  {nullStringEscape( newObject.SelectToken("name") )},
                [description] = {nullStringEscape( newObject.SelectToken("description") )},
                [creation_date] = {jsonDateToSql( (Int64) newObject.SelectToken("date") )},
                [shared] = {Convert.ToInt32( (newObject.SelectToken("shared").ToString() == "True") ) },
                [username] = {nullStringEscape(user.username)}
                where id = N'{escape(newObject.SelectToken("id").ToString())}' and [username] = {nullStringEscape(user.username)}
                END";

            executeQuery("BEGIN TRANSACTION\n" + query + "\nCOMMIT TRANSACTION");

            return;
        }
        
        public override void deleteItems(UserReturnModel user, string[] ids)
        {
            var queries = new string[ids.Length];

            for (int i = 0; i < ids.Length; i++)
            {
                // Non-superusers get an extra username condition, so ids they do not own match no
                // row and are skipped without error.
                queries[i] = $@"DELETE FROM [common_storage].[dbo].[avapi_graph]
                      where id = '{escape(ids[i])}'{(user.inRole("superuser") ? "" : $" and username = {nullStringEscape(user.username)}")};";
            }

            executeQuery("BEGIN TRANSACTION\n" + string.Join("\n", queries) + "\nCOMMIT TRANSACTION");
        }
    }
}
