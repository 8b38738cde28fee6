/*
 * Reads and writes the UserSubtypes table through raw store queries on a new AuthContext for each
 * call, with values passed through {0}/{1} placeholders as command parameters. It can fetch one
 * user's subtype ids, group all rows into a per-user dictionary, or replace a user's set by
 * deleting and then inserting.
 */
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using System.Web;
using System.Data.Entity.Infrastructure;
using AlertViewerApi.Models.DataContext;
using System.Data.Entity.Core.Objects;

namespace AlertViewerApi.Utilities
{
    // Доступ к пользовательским подтипам в таблице UserSubtypes
    public class SubtypesAdapter
    {

        protected ObjectContext getCtx()
        {
            var _ctx = new AuthContext();
            return ((IObjectContextAdapter)_ctx).ObjectContext;

        }

        public string[] getSubtypesById(string id)
        {
            var query_cmd = "SELECT SubtypeId FROM UserSubtypes WHERE UserId = {0}";
            return getCtx().ExecuteStoreQuery<string>(query_cmd, id).ToArray();
        }

        private class subtypesRetModel
        {
            public string UserId { get; set;  }
            public string SubtypeId { get; set; }
        }

        public Dictionary<string, List<string>> getSubtypes()
        {
            var query_cmd = "SELECT UserId, SubtypeId FROM UserSubtypes";
            var retTable = getCtx().ExecuteStoreQuery<subtypesRetModel>(query_cmd).ToArray();
            var ret = new Dictionary<string, List<string>>();
            // Rows keep their query order within each user's list; a user with no rows gets no key
            // at all.
            for (var i = 0; i < retTable.Length; i++)
            {
                if (!ret.ContainsKey(retTable[i].UserId))
                    ret[retTable[i].UserId] = new List<string>();
                ret[retTable[i].UserId].Add(retTable[i].SubtypeId);
            }
            return ret;
        }

        public void setSubtypesById(string id, string[] subtypes)
        {
            var ctx = getCtx();

            // Replacement is delete-all then insert. An empty array leaves the user with no
            // subtypes, and each array element, duplicates included, becomes one INSERT.
            ctx.ExecuteStoreCommand("DELETE FROM UserSubtypes WHERE UserId = {0}", id);
            foreach (var subtype in subtypes)
            {
                ctx.ExecuteStoreCommand("INSERT INTO UserSubtypes(UserId, SubtypeId) values({0}, {1})", id, subtype);
            }
        }
    }
}
