/*
 * Stores and deletes saved graphs in the staging graph table. Unlike the common-storage variant,
 * create always inserts a new row. That row is owned by the calling user and carries the object
 * link, the org client and the filter.
 */
using System;
using Newtonsoft.Json.Linq;
using AlertViewerApi.Models;

namespace AlertViewerApi.Utilities.ObjectManips
{
    public class GraphObjectManip : AbstractObjectManip
    {
        public GraphObjectManip(JToken cfg) : base(cfg)
        {
        }
        
        public override void create(UserReturnModel user, JToken newObject)
        {
            // shared becomes 1 only for the text True, and a missing shared token throws on
            // ToString. The date token is cast to Int64 for jsonDateToSql, so it must hold a
            // number.
            string query = $@"
                INSERT INTO [staging_namecheck].[dbo].[graph]
                           ([object_link]
                           ,[name]
                           ,[description]
                           ,[creation_date]
                           ,[shared]
                           ,[username]
                           ,[orgClient]
                           ,[filter])
                           VALUES
                           ({nullStringEscape( newObject.SelectToken("object_link") )}
                           , {nullStringEscape( newObject.SelectToken("name") )}
                           , {nullStringEscape( newObject.SelectToken("description") )}
                           , {jsonDateToSql( (Int64) newObject.SelectToken("date") )}
                           , {Convert.ToInt32( (newObject.SelectToken("shared").ToString() == "True") ) }
                           , {nullStringEscape(user.username)}
                           , {nullStringEscape( newObject.SelectToken("orgClient") )}
                           , {nullStringEscape( newObject.SelectToken("filter") )})";

            executeQuery("BEGIN TRANSACTION\n" + query + "\nCOMMIT TRANSACTION");

            return;
        }

        public override void deleteItems(UserReturnModel user, string[] ids)
        {
            var queries = new string[ids.Length];

            for (int i = 0; i < ids.Length; i++)
            {
                // Non-superusers can delete only their own graphs, because the username condition
                // makes other ids match nothing.
                queries[i] = $@"DELETE FROM [staging_namecheck].[dbo].[graph]
                      where id = '{escape(ids[i])}'{(user.inRole("superuser") ? "" : $" and username = {nullStringEscape(user.username)}")};";
            }

            executeQuery("BEGIN TRANSACTION\n" + string.Join("\n", queries) + "\nCOMMIT TRANSACTION");
        }
    }
}
