/*
 * Base contract for JSON-driven database updaters: a single-record update that receives the prior
 * record, a bulk update by filter, and two flags each subclass reports.
 */
using AlertViewerApi.Models;
using Newtonsoft.Json.Linq;
using System.Data.SqlClient;

namespace AlertViewerApi.Utilities.ObjectUpdaters
{
    public abstract class AbstractObjectUpdater : AbstractDbWriter
    {
        public AbstractObjectUpdater(JToken cfg) : base(cfg) { }

        public abstract bool needPrevObject { get; }
        public abstract bool needReload { get; }
        public abstract JToken updateItem(UserReturnModel user, string id, JToken changes, JToken prevObject);
        public abstract void updateItems(UserReturnModel user, JToken filter, JToken changes);
    }
}
