/*
 * Reads and replaces the org clients assigned to each user in the UserOrgClients table. It uses
 * raw SQL on the ObjectContext of a new AuthContext for each call.
 */
using System.Collections.Generic;
using System.Linq;
using System.Data.Entity.Infrastructure;
using AlertViewerApi.Models.DataContext;
using System.Data.Entity.Core.Objects;

namespace AlertViewerApi.Utilities
{
    // Доступ к организационным клиентам пользователей в таблице UserOrgClients
    public class OrgClientAdapter
    {

        protected ObjectContext getCtx()
        {
            var _ctx = new AuthContext();
            return ((IObjectContextAdapter)_ctx).ObjectContext;

        }

        public string[] getOrgClientsById(string id)
        {
            var query_cmd = "SELECT OrgClientId FROM UserOrgClients WHERE UserId = {0}";
            // ExecuteStoreQuery passes {0} as a command parameter rather than splicing id into the
            // text.
            return getCtx().ExecuteStoreQuery<string>(query_cmd, id).ToArray();
        }

        private class orgClientsRetModel
        {
            public string UserId { get; set; }
            public string OrgClientId { get; set; }
        }

        public Dictionary<string, List<string>> getOrgClients()
        {
            var query_cmd = "SELECT UserId, OrgClientId FROM UserOrgClients";
            var retTable = getCtx().ExecuteStoreQuery<orgClientsRetModel>(query_cmd).ToArray();
            var ret = new Dictionary<string, List<string>>();
            // Groups rows by user: rows (u1,a), (u1,b), (u2,c) give u1 -> [a, b] and u2 -> [c].
            // Users with no rows are absent from the result.
            for (var i = 0; i < retTable.Length; i++)
            {
                if (!ret.ContainsKey(retTable[i].UserId))
                    ret[retTable[i].UserId] = new List<string>();
                ret[retTable[i].UserId].Add(retTable[i].OrgClientId);
            }
            return ret;
        }

        public void setOrgClientsById(string id, string[] orgClients)
        {
            var ctx = getCtx();

            // Replaces the user's list: the old rows are deleted first, then one row is inserted
            // per entry. An empty array leaves the user with none.
            ctx.ExecuteStoreCommand("DELETE FROM UserOrgClients WHERE UserId = {0}", id);
            foreach (var orgClient in orgClients)
            {
                ctx.ExecuteStoreCommand("INSERT INTO UserOrgClients(UserId, OrgClientId) values({0}, {1})", id, orgClient);
            }
        }
    }
}
