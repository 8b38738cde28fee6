/*
 * Writes one audit record per call. The JSON fields are inserted into the audit table, the server
 * stamps the date, and the new identity is captured through an OUTPUT clause. That identity is
 * then copied back into the JSON as id. Deletion through this class is refused.
 */
using System;
using System.Data;
using Newtonsoft.Json.Linq;
using AlertViewerApi.Models;

namespace AlertViewerApi.Utilities.ObjectManips
{
    public class AuditObjectManip : AbstractObjectManip
    {
        public AuditObjectManip(JToken cfg) : base(cfg)
        {
        }

        public override void create(UserReturnModel user, JToken newObject)
        {
            // Every column is always listed. A missing JSON field still goes through
            // nullStringEscape instead of being left out. human_interacted becomes 1 only when the
            // token's text is exactly True, so a missing field, False or the string "true" all
            // give 0. The OUTPUT INTO table variable holds the inserted id, so the final SELECT
            // returns it as the batch's result row.
            string query = $@"
                DECLARE @OutputTbl TABLE (id bigint)

                INSERT INTO [staging_namecheck].[dbo].[avapi_audit]
                           ([username]
                           ,[object_id]
                           ,[object_type]
                           ,[object_category]
                           ,[object_inner_id]
                           ,[date]
                           ,[action]
                           ,[action_param_1]
                           ,[action_param_2]
                           ,[action_param_3]
                           ,[other_object_id]
                           ,[other_object_type]
                           ,[other_object_category]
                           ,[other_object_inner_id]
                           ,[remark]
                           ,[human_interacted]
                           ,[remark_2]
                           ,[orgclient])
                OUTPUT INSERTED.id INTO @OutputTbl(id)
                           VALUES
                           ({nullStringEscape( newObject.SelectToken("username") )}
                           , {nullStringEscape( newObject.SelectToken("object_id") )}
                           , {nullStringEscape( newObject.SelectToken("object_type") )}
                           , {nullStringEscape( newObject.SelectToken("object_category") )}
                           , {nullStringEscape( newObject.SelectToken("object_inner_id") )}
                           , GETDATE()
                           , {nullStringEscape( newObject.SelectToken("action") )}
                           , {nullStringEscape( newObject.SelectToken("action_param_1") )}
                           , {nullStringEscape( newObject.SelectToken("action_param_2") )}
                           , {nullStringEscape( newObject.SelectToken("action_param_3") )}
                           , {nullStringEscape( newObject.SelectToken("other_object_id") )}
                           , {nullStringEscape( newObject.SelectToken("other_object_type") )}
                           , {nullStringEscape( newObject.SelectToken("other_object_category") )}
                           , {nullStringEscape( newObject.SelectToken("other_object_inner_id") )}
                           , CAST({nullStringEscape( newObject.SelectToken("remark") )} as varchar(400))
                           , {Convert.ToInt32( (newObject.SelectToken("human_interacted")?.ToString() == "True") ) }
                           , {nullStringEscape( newObject.SelectToken("remark_2") )}
                           , {nullStringEscape( newObject.SelectToken("orgclient") )})

                    SELECT id from @OutputTbl
                    ";

            // The insert and the id select run inside one explicit transaction wrapper, as most
            // create methods in these classes do.
            DataTable result = executeQuery("BEGIN TRANSACTION\n" + query + "\nCOMMIT TRANSACTION");

            // The cast expects the bigint id from the table variable. If the batch returns no row,
            // this line throws.
            newObject["id"] = (Int64) result.Rows[0][0];

            return;
        }

        override public void deleteItems(UserReturnModel user, String[] ids)
        {
            // Audit entries are not deletable here; any call throws NotSupportedException.
            throw new NotSupportedException();
        }
    }
}
