/*
 * Updates one media search request result through one of two stored procedures and returns changes
 * as given. The id-only procedure runs when an increment key is present, and otherwise the
 * statistics procedure runs. Bulk updates are not supported.
 */
using AlertViewerApi.Models;
using Newtonsoft.Json.Linq;
using System;
using System.Globalization;
using System.Web;

namespace AlertViewerApi.Utilities.ObjectUpdaters
{
    public class MediaSearchRequestResultObjectUpdater : AbstractObjectUpdater
    {
        public MediaSearchRequestResultObjectUpdater(JToken cfg)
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
        /// Any increment key, whatever its value, selects the id-only procedure. Otherwise
        /// riskScore gets two decimals with invariant culture (0.5 gives "0.50"), the counts are
        /// converted to int, and comment and requestsStatistic are escaped as text. Numeric keys
        /// that are missing convert to 0.
        /// </summary>
        override public JToken updateItem(UserReturnModel user, string id, JToken changes, JToken prevObject)
        {
            string expr = String.Empty;
            if (changes.SelectToken("increment") != null) {
                expr = String.Format(@"
                            EXEC    [staging_namecheck].[dbo].[gsp_UpdateMediaSearchRequestResultFromAV]
		                                @id = {0}
                        ",
                    Convert.ToInt32(id)
                   );
            }
            else
            {
                expr = String.Format(@"
                            EXEC    [staging_namecheck].[dbo].[gsp_UpdateMediaSearchRequestResultStatInfoFromAV]
		                                @id = {0},
		                                @riskScore = {1},
		                                @resultsCount = {2},
		                                @comment = {3},
		                                @requestsStatistic = {4},
		                                @totalGoogleSearchRequestsCount = {5}

                        ",
                    Convert.ToInt32(id),
                    Convert.ToSingle(changes.SelectToken("riskScore")).ToString("0.00",CultureInfo.InvariantCulture),
                    Convert.ToInt32(changes.SelectToken("resultsCount")),
                    nullStringEscape(changes.SelectToken("comment")),
                    nullStringEscape(changes.SelectToken("requestsStatistic")),
                    Convert.ToInt32(changes.SelectToken("totalGoogleSearchRequestsCount"))
                   );
            }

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
