/*
 * Writes field changes to one row of avapi_mros, matched by id. Each recognised JSON key maps to a
 * column and gets its own UPDATE, and all of them run in one transaction. The method returns
 * prevObject without the changes applied.
 */
using AlertViewerApi.Models;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Web;

namespace AlertViewerApi.Utilities.ObjectUpdaters
{
    public class MrosListObjectUpdater : AbstractObjectUpdater
    {
        public MrosListObjectUpdater(JToken cfg)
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
            string stmt = "";

            // Maps JSON paths in changes to avapi_mros columns, e.g. type is written to mros_type
            // and user.username to username.
            Dictionary<string, string> fieldsTable = new Dictionary<string, string>
                {
                    {"user.username", "username"},
                    {"status", "status"},
                    {"type", "mros_type"},
                    {"ref_object_id", "ref_object_id"},
                    {"ref_object_type", "ref_object_type"},
                    {"client_number", "client_number"},
                    {"account", "account"},
                    {"orgClient", "orgclient"}
                };

            foreach (string field in fieldsTable.Keys)
            {
                if (changes.SelectToken(field) != null)
                {
                    stmt += String.Format(@"
                    UPDATE [staging_namecheck].[dbo].[avapi_mros]
                        SET [{0}] = {1}
                        WHERE id = {2}",
                        fieldsTable[field],
                        nullStringEscape(changes.SelectToken(field)),
                        nullStringEscape(id));
                }
            }

            // Date fields are read as a long and converted by jsonDateToSql; an explicit JSON null
            // writes NULL instead.
            Dictionary<string, string> datesFieldsTable = new Dictionary<string, string>
                {
                    {"date", "date"},
                    {"access_date", "access_date"}
                };

            foreach (string field in datesFieldsTable.Keys)
            {
                if (changes.SelectToken(field) != null)
                {
                    stmt += String.Format(@"
                    UPDATE [staging_namecheck].[dbo].[avapi_mros]
                        SET [{0}] = {1}
                        WHERE id = {2}",
                        datesFieldsTable[field],
                        changes.SelectToken(field).Type == JTokenType.Null ? "NULL" : jsonDateToSql(changes.SelectToken(field).ToObject<long>()),
                        nullStringEscape(id));
                }
            }

            // The batch runs even when no key matched, in which case the transaction holds no
            // statements.
            executeQuery($@"BEGIN TRANSACTION
{stmt}
COMMIT TRANSACTION");
            // prevObject is returned without the changes merged in.
            return prevObject;
        }

        override public void updateItems(UserReturnModel user, JToken filter, JToken changes)
        {
            throw new NotSupportedException();
        }
    }
}
