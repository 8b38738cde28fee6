using AlertViewerApi.Utilities.QueryAdapters;
using Dbfetcher;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;
using System.Data.Common;
using System.IO;
using System.Linq;

namespace AlertViewerApi.Utilities
{
    // Reads the objects of one DB type (config_dbfetch.json "paths") by its JSON spec:
    //   "connection_string"      the connection string name (default DbFetch),
    //   "json_key"               member that merges the rows of the parts into one object (optional),
    //   "external_config_object" type whose first object becomes externalConfigData (optional),
    //   "sort"                   common pagination config: default_key, default_key_desc, additional_key(_desc),
    //   "slots"                  one entry per placeholder index i: "filters" (FilterAdapter config) gives
    //                            {i}, {JOINS_i} and {PROVISIONAL_SNIPPET_i}, "pagination" ({"maps": JSON member ->
    //                            SQL column} or {"discard_maps": true}) gives {PAGINATION_i} and its _BEGIN, _END
    //                            and _TEMPEXTRAFIELD,
    //   "csv"                    order and exclude of the export,
    //   "parts", "external_parts" as FullSpecFetcher reads them.
    public class DbFetchAdapter
    {
        private string type;
        private JObject spec;
        private bool legacyPagination;
        private FullSpecFetcher fetcher;

        public DbFetchAdapter(string type, string jsonPath, bool isSqlServer2008)
            : this(type, JObject.Parse(File.ReadAllText(jsonPath)), isSqlServer2008)
        {
        }

        internal DbFetchAdapter(string type, JObject spec, bool isSqlServer2008)
        {
            this.type = type;
            this.spec = spec;
            this.legacyPagination = isSqlServer2008;
            this.fetcher = new FullSpecFetcher(spec, null);
        }

        public string externalConfigObject()
        {
            return (string)spec["external_config_object"];
        }

        public JToken getCsvSpec()
        {
            return spec["csv"];
        }

        private string connectionName()
        {
            return (string)spec["connection_string"] ?? "DbFetch";
        }

        private string jsonKey()
        {
            return (string)spec["json_key"];
        }

        private List<JObject> slots()
        {
            return spec["slots"] == null ? new List<JObject>() : spec["slots"].Children<JObject>().ToList();
        }

        // Query parameters of a list: each slot's filter expressions and pagination for fmt ("sort;from:to").
        internal QueryParams listParams(JToken filter, string fmt, bool csv, bool superuserOrOrgadmin, externalConfigData ecdata)
        {
            List<JObject> s = slots();
            string[] wheres = new string[s.Count], joins = new string[s.Count], provisionals = new string[s.Count];
            string[] paginations = new string[s.Count], beginnings = new string[s.Count], endings = new string[s.Count], extrafields = new string[s.Count];
            JObject common = (JObject)spec["sort"];
            for (int i = 0; i < s.Count; i++)
            {
                setFilterExprs(s[i], filter, ecdata, i, wheres, joins, provisionals);
                JObject pagination = (JObject)s[i]["pagination"];
                paginations[i] = "";
                beginnings[i] = "";
                endings[i] = "";
                extrafields[i] = LegacyPaginationAdapter.paginator_row_null;
                if (legacyPagination)
                {
                    LegacyPaginationAdapter lp = new LegacyPaginationAdapter(pagination, common, jsonKey());
                    string paginator = lp.getPaginatorExpr(fmt);
                    // discard_maps gives no row numbers, so the subquery that cuts the page is left out too
                    if (paginator != "")
                    {
                        beginnings[i] = lp.getBeginning(fmt);
                        endings[i] = lp.getEnding(fmt);
                        extrafields[i] = paginator;
                    }
                }
                else
                {
                    paginations[i] = new PaginationAdapter(pagination, common, jsonKey()).getExpr(fmt);
                }
            }
            return new QueryParams(wheres, paginations, beginnings, endings, extrafields, provisionals, joins, csv, superuserOrOrgadmin);
        }

        // Query parameters of a count: the filter expressions only.
        internal QueryParams countParams(JToken filter, bool superuserOrOrgadmin, externalConfigData ecdata)
        {
            List<JObject> s = slots();
            string[] wheres = new string[s.Count], joins = new string[s.Count], provisionals = new string[s.Count];
            for (int i = 0; i < s.Count; i++)
            {
                setFilterExprs(s[i], filter, ecdata, i, wheres, joins, provisionals);
            }
            return new QueryParams(wheres, provisionals, joins, false, superuserOrOrgadmin);
        }

        private void setFilterExprs(JObject slot, JToken filter, externalConfigData ecdata, int i, string[] wheres, string[] joins, string[] provisionals)
        {
            FilterAdapter fa = new FilterAdapter(type, (JObject)slot["filters"], ecdata);
            wheres[i] = fa.getExpr((JObject)filter);
            joins[i] = fa.getJoinExpr((JObject)filter);
            provisionals[i] = fa.getProvisionalExpr((JObject)filter);
        }

        public List<object> getList(JToken filter, string fmt, bool csv, bool superuserOrOrgadmin, externalConfigData ecdata = null)
        {
            QueryParams qp = listParams(filter, fmt, csv, superuserOrOrgadmin, ecdata);
            List<object> rows;
            using (DbConnection conn = ConnectionOpener.openConnectionSync(connectionName()))
            {
                rows = fetcher.fetch(conn, qp, csv, jsonKey(), ecdata);
            }
            // The merge by json_key loses the order of the rows: the page is sorted again by the same key.
            return new Postsorter((JObject)spec["sort"]).sort(fmt, rows.ToArray()).ToList();
        }

        public long getListLength(JToken filter, bool superuserOrOrgadmin, externalConfigData ecdata = null)
        {
            QueryParams qp = countParams(filter, superuserOrOrgadmin, ecdata);
            using (DbConnection conn = ConnectionOpener.openConnectionSync(connectionName()))
            {
                return fetcher.fetchCount(conn, qp, ecdata);
            }
        }

        public JObject getItem(string id, JToken filter, bool superuserOrOrgadmin, externalConfigData ecdata = null)
        {
            JObject f = filter == null ? new JObject() : (JObject)filter.DeepClone();
            f["id"] = id;
            List<object> rows = getList(f, ";0:0", false, superuserOrOrgadmin, ecdata);
            if (rows.Count == 0)
            {
                return null;
            }
            return JObject.FromObject(rows[0]);
        }
    }
}
