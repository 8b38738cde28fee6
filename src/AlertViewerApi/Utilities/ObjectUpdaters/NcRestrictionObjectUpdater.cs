/*
 * Keeps per-user usage counters in nc_restrictions for the calling user. A row with both counters
 * at zero is created if the user has none, then each counter named in changes is raised by one.
 * Only the presence of a key counts, not its value, so {"namecheckCounter": 5} still adds one. All
 * statements run in one transaction, and prevObject is returned unchanged.
 */
using AlertViewerApi.Models;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Web;

namespace AlertViewerApi.Utilities.ObjectUpdaters
{
    public class NcRestrictionObjectUpdater : AbstractObjectUpdater
    {
        public NcRestrictionObjectUpdater(JToken cfg)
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

            // The insert comes first so the later UPDATEs always find a row for this username.
            stmt += String.Format(@"
                    IF NOT EXISTS (SELECT * FROM [staging_namecheck].[dbo].[nc_restrictions] WHERE username = {0})
                        INSERT INTO [staging_namecheck].[dbo].[nc_restrictions] ([username], [namecheck_counter], [mediasearch_counter]) VALUES ({0}, 0, 0)", nullStringEscape(user.username));

            Dictionary<string, string> fieldsTable = new Dictionary<string, string>
                {
                    {"namecheckCounter", "namecheck_counter"},
                    {"mediasearchCounter", "mediasearch_counter"}
                };

            foreach (string field in fieldsTable.Keys)
            {
                if (changes.SelectToken(field) != null)
                {
                    // The column name is used both as target and source, so the counter is
                    // incremented in place.
                    stmt += String.Format(@"
                        UPDATE [staging_namecheck].[dbo].[nc_restrictions]
                        SET [{0}] = {0} + 1
                        WHERE username = {1}",
                        fieldsTable[field],
                        nullStringEscape(user.username));
                }
            }

            executeQuery($@"BEGIN TRANSACTION
{stmt}
COMMIT TRANSACTION");
            return prevObject;
        }

        override public void updateItems(UserReturnModel user, JToken filter, JToken changes)
        {
            throw new NotSupportedException();
        }
    }
}
