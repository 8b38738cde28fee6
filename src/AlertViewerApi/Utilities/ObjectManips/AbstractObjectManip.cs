using AlertViewerApi.Models;
using Newtonsoft.Json.Linq;
using System;
using System.Web;

namespace AlertViewerApi.Utilities.ObjectManips
{
    /// <summary>
    /// Base for writers that also support creating and deleting items, on top of what
    /// AbstractDbWriter provides.
    /// </summary>
    public abstract class AbstractObjectManip : AbstractDbWriter
    {
        public AbstractObjectManip(JToken cfg)
            : base(cfg)
        {

        }

        /// <summary>
        /// Creates a new item
        /// </summary>
        public abstract void create(UserReturnModel user, JToken newObject);

        /// <summary>
        /// Delete a list of items
        /// </summary>
        public abstract void deleteItems(UserReturnModel user, String[] ids);
    }
}
