/*
 * Records a response code for one media search request by calling
 * gsp_UpdateMediaSearchRequestFromAV with the id, the respCode and a fixed comment of OK, then
 * returns changes as given; bulk updates are not supported.
 */
using AlertViewerApi.Models;
using Newtonsoft.Json.Linq;
using System;
using System.Web;

namespace AlertViewerApi.Utilities.ObjectUpdaters
{
    public class MediaSearchRequestObjectUpdater: AbstractObjectUpdater
    {
        public MediaSearchRequestObjectUpdater(JToken cfg)
            : base(cfg)
        {

        }

        override public bool needPrevObject
        {
            get
            {
                return false;
            }
        }

        override public bool needReload
        {
            get
            {
                return false;
            }
        }
        /// <summary>
        /// id and respCode go through Convert.ToInt32, so non-numeric text throws before any SQL
        /// runs, and a missing respCode becomes 0.
        /// </summary>
        override public JToken updateItem(UserReturnModel user, string id, JToken changes, JToken prevObject)
        {
            string expr = String.Format(@"
                            EXEC    [staging_namecheck].[dbo].[gsp_UpdateMediaSearchRequestFromAV]
		                                @id = {0},
		                                @respCode = {1},
		                                @comment = {2}
                         ",
                 Convert.ToInt32(id),
                 Convert.ToInt32(changes.SelectToken("respCode")),
                 nullStringEscape("OK")
                );

            executeQuery(expr);

            return changes;
        }

        /// <summary>
        /// Always throws NotSupportedException; only single items can be updated.
        /// </summary>
        override public void updateItems(UserReturnModel user, JToken filter, JToken changes)
        {
            throw new NotSupportedException();
        }
    }
}
