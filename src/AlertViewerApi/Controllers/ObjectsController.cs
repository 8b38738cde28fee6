/*
 * Serves a REST API over a data service that the constructor picks from the "data-service" app
 * setting. It covers paged listing, semicolon-delimited CSV export, item reads and updates, bulk
 * updates, creation, deletion, comments, inquiries, comment file uploads and edit blocks.
 * Authenticated actions resolve the caller with getUserReturnModel, while the "objects_anon"
 * routes pass a null user to the same service methods. Most actions log, call the service, turn a
 * DbAccessGrantorException into 400, and log and rethrow anything else. UpdateItemsGeneral calls
 * GetItem, AddBlock, UpdateItem and DeleteBlock in-process, so the result types of those actions
 * steer its control flow.
 */
using System;
using System.Configuration;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using System.Web.Configuration;

namespace AlertViewerApi.Controllers
{
    using System.Web.Http;
    using System.Web.Http.Results;
    using Microsoft.AspNet.Identity;
    using AlertViewerApi.Utilities.Pagination;
    using AlertViewerApi.Utilities;
    using Models;
    using System.Linq;
    using System;
    using System.Data;
    using System.IO;
    using CsvHelper;
    using Newtonsoft.Json.Linq;
    using System.Web;
    using System.Collections.Generic;
    using GlobalLoggerNs;
    using DbAccessGrantors = AlertViewerApi.Utilities.DbAccessGrantors;

    /// <summary>
    /// Most actions pass the route's {type} segment to the service unchanged as the object type, so
    /// one action serves every type the service accepts.
    /// </summary>
    public class ObjectsController : BaseApiController
    {
        /// <summary>
        /// Assigned once per controller instance in the constructor and never reassigned; the list
        /// actions also read it from pool threads inside Task.Run.
        /// </summary>
        DataService dataService;
        /// <summary>
        /// Logs the name of the request's identity and loads the matching user record through
        /// FindUser, using the identity's user id. It reads HttpContext.Current, and every action
        /// here calls it on the request thread, never inside the background tasks.
        /// </summary>
        private UserReturnModel getUserReturnModel()
        {
            GlobalLogger.log("User: " + HttpContext.Current.GetOwinContext().Request.User.Identity.Name, GlobalLogger.LOG_INFO, this);

            return FindUser(HttpContext.Current.GetOwinContext().Request.User.Identity.GetUserId());
        }

        /// <summary>
        /// The setting is compared with ordinal, case-sensitive equality, so only the exact value
        /// "db" selects the database service. "DB", any other value, or a missing key (AppSettings
        /// returns null) falls back to the file service.
        /// </summary>
        public ObjectsController()
        {
            string ds = WebConfigurationManager.AppSettings["data-service"];
            if (ds == "db")
            {
                dataService = DbDataService.getInstance();
            }
            else
            {
                dataService = FileDataService.getInstance();
            }
        }

        /// <summary>
        /// Returns one page of objects of the given type. The query string supplies filter,
        /// sorting, donotcount, totalItemsCount and clientSidePagination. The page fetch and,
        /// unless donotcount is present, the total count run in parallel on two pool threads, and
        /// the response carries the paging window and that count.
        /// </summary>
        [WithPaging("paging")]
        [HttpGet]
        [Route("api/v1/objects/{type}")]
        [Authorize]
        public IHttpActionResult GetList(string type, [FromUri] PagingProperties paging)
        {
            try
            {
                // ToDictionary throws ArgumentException when a query key repeats, such as
                // ?filter=a&filter=b. That exception reaches the last handler and is rethrown.
                Dictionary<string, string> sortAndFilter = Request.GetQueryNameValuePairs().ToDictionary(i => i.Key, i => i.Value);
                string filter = sortAndFilter.ContainsKey("filter") ? sortAndFilter["filter"] : null;
                // Only the presence of the key matters here, so ?donotcount=false still skips the
                // count query; GetListPost treats "false" as not set.
                bool donotcount = sortAndFilter.ContainsKey("donotcount");

                UserReturnModel user = getUserReturnModel();

                GlobalLogger.log(string.Format("GetList: {0}, user = {1}", type, user.username), GlobalLogger.LOG_INFO, this);

                Newtonsoft.Json.Linq.JToken[] JTokenList = new Newtonsoft.Json.Linq.JToken[0];
                int count = 0;

                // -1 marks "not supplied" for both a missing and an empty value. A non-numeric
                // value makes Convert.ToInt32 throw FormatException outside the tasks, and the
                // general handler rethrows it.
                int totalItemsCountParam = (sortAndFilter.ContainsKey("totalItemsCount") && !string.IsNullOrEmpty(sortAndFilter["totalItemsCount"]))
                    ? Convert.ToInt32(sortAndFilter["totalItemsCount"])
                    : -1;

                // Client-side pagination needs clientSidePagination equal to "true" in any letter
                // case and no sorting key. When it is on, the service gets start 0 and the window
                // size instead of the paging bounds. With From=20 and To=40 it passes 0 and 20;
                // when it is off it passes 20 and 40.
                bool isClientSidePagination = sortAndFilter.ContainsKey("clientSidePagination")
                                                        && string.Equals(sortAndFilter["clientSidePagination"], "true", StringComparison.OrdinalIgnoreCase)
                                                        && !sortAndFilter.ContainsKey("sorting");

                // Each task first assigns the context captured on the request thread, so code
                // reached from the service that reads HttpContext.Current on the pool thread sees
                // this request.
                var tasks = new List<Task>();
                var ctx = HttpContext.Current;
                tasks.Add(Task.Run(() =>
                {
                    HttpContext.Current = ctx;
                    object[] objectsList = dataService.getList(user, type, sortAndFilter.ContainsKey("sorting") ? sortAndFilter["sorting"] : null, filter, isClientSidePagination ? 0 : paging.From, isClientSidePagination ? paging.To - paging.From : paging.To, false);
                    // The closure replaces the outer JTokenList array, which is read only after
                    // WaitAll returns. Each service object becomes a JToken through the default
                    // JSON serializer.
                    JTokenList = new Newtonsoft.Json.Linq.JToken[objectsList.Count()];
                    for (int i = 0; i < objectsList.Count(); i++)
                    {
                        JTokenList[i] = Newtonsoft.Json.Linq.JToken.FromObject(objectsList[i]);
                    }

                }));

                // The count runs only when donotcount is absent. It is a second, concurrent query
                // with the same user, type and filter but no sorting or paging.
                if (!donotcount)
                {
                    tasks.Add(Task.Run(() =>
                    {
                        HttpContext.Current = ctx;
                        count = dataService.getListLength(user, type, filter);
                    }));
                }
                // WaitAll blocks until both tasks finish and wraps any task exception in an
                // AggregateException. A DbAccessGrantorException raised inside getList or
                // getListLength therefore lands in the AggregateException handler, not the
                // DbAccessGrantorException one.
                Task.WaitAll(tasks.ToArray());

                if (donotcount)
                {
                    // Without a count query, the total is the client's totalItemsCount if it was
                    // sent, else the size of the returned page. A page of 15 items with no
                    // totalItemsCount reports 15.
                    count = totalItemsCountParam != -1 ? totalItemsCountParam : JTokenList.Length;
                }

                // Passes the tokens with the requested From and To, not the 0-based bounds used in
                // client-side mode, together with the count.
                return this.PagedPartialContent(JTokenList, paging.From, paging.To, count);
            }
            catch (DbAccessGrantors.DbAccessGrantorException dbAccessGrantorException)
            {
                // Logged at info level; the 400 response carries no detail about the refusal.
                GlobalLogger.log(dbAccessGrantorException.ToString(), GlobalLogger.LOG_INFO, this);
                return BadRequest();
            }
            catch (AggregateException ex)
            {
                GlobalLogger.log(ex.ToString(), GlobalLogger.LOG_INFO, this);
                // InnerException of an AggregateException is its first inner exception. When that
                // is a StrictExternalConfigConnectionException, the request succeeds with an empty
                // page and a count of 0. Every other task failure becomes 400.
                if (ex.InnerException != null && ex.InnerException is StrictExternalConfigConnectionException)
                {
                    GlobalLogger.log("We omit this type of exception and do not throw error", GlobalLogger.LOG_INFO, this);
                    return this.PagedPartialContent(new Newtonsoft.Json.Linq.JToken[0], paging.From, paging.To, 0);
                }
                return BadRequest();
            }
            catch (Exception ex)
            {
                GlobalLogger.log(ex.ToString(), GlobalLogger.LOG_INFO, this);
                // Any other exception is logged and rethrown with a bare throw, which keeps its
                // original stack trace.
                throw;
            }
        }

        /// <summary>
        /// Same list flow as GetList, but the options come from a JSON body posted to the /filter
        /// route. The paging window still comes from the query string through [FromUri].
        /// </summary>
        [WithPaging("paging")]
        [HttpPost]
        [Route("api/v1/objects/{type}/filter")]
        [Authorize]
        public IHttpActionResult GetListPost(string type, [FromUri] PagingProperties paging)
        {
            try
            {
                // The body is read synchronously and must be a JSON object. An empty body, an
                // array or invalid JSON makes JObject.Parse throw, and the general handler
                // rethrows it.
                JObject jsonObject = JObject.Parse(Request.Content.ReadAsStringAsync().GetAwaiter().GetResult());
                Dictionary<string, string> sortAndFilter = new Dictionary<string, string>();
                // Only keys whose string form is non-empty are copied, so a JSON null or "" is
                // skipped. JToken.ToString returns a string value without quotes but renders an
                // object or array as JSON text, so a structured filter reaches the service as
                // serialized JSON.
                if (!string.IsNullOrEmpty(jsonObject["filter"]?.ToString()))
                {
                    sortAndFilter.Add("filter", jsonObject["filter"]?.ToString());
                }

                if (!string.IsNullOrEmpty(jsonObject["donotcount"]?.ToString()))
                {
                    sortAndFilter.Add("donotcount", jsonObject["donotcount"]?.ToString());
                }

                if (!string.IsNullOrEmpty(jsonObject["sorting"]?.ToString()))
                {
                    sortAndFilter.Add("sorting", jsonObject["sorting"]?.ToString());
                }
                if (!string.IsNullOrEmpty(jsonObject["clientSidePagination"]?.ToString()))
                {
                    sortAndFilter.Add("clientSidePagination", jsonObject["clientSidePagination"]?.ToString());
                }

                // A value such as "12.5" or "abc" makes Convert.ToInt32 throw FormatException,
                // which is rethrown.
                int totalItemsCountParam = !string.IsNullOrEmpty(jsonObject["totalItemsCount"]?.ToString())
                    ? Convert.ToInt32(jsonObject["totalItemsCount"].ToString())
                    : -1;

                bool isClientSidePagination = sortAndFilter.ContainsKey("clientSidePagination")
                                                      && string.Equals(sortAndFilter["clientSidePagination"], "true", StringComparison.OrdinalIgnoreCase)
                                                      && !sortAndFilter.ContainsKey("sorting");

                string filter = sortAndFilter.ContainsKey("filter") ? sortAndFilter["filter"] : null;
                // Here a donotcount value of "false" in any letter case keeps the count query. The
                // JSON boolean false renders as "False" and also keeps it, while "true" or "1"
                // skips it.
                bool donotcount = sortAndFilter.ContainsKey("donotcount") && !string.Equals(sortAndFilter["donotcount"], "false", StringComparison.OrdinalIgnoreCase);

                UserReturnModel user = getUserReturnModel();

                GlobalLogger.log(string.Format("GetList: {0}, user = {1}", type, user.username), GlobalLogger.LOG_INFO, this);

                Newtonsoft.Json.Linq.JToken[] JTokenList = new Newtonsoft.Json.Linq.JToken[0];
                int count = 0;

                var tasks = new List<Task>();
                var ctx = HttpContext.Current;
                tasks.Add(Task.Run(() =>
                {
                    HttpContext.Current = ctx;
                    object[] objectsList = dataService.getList(user, type, sortAndFilter.ContainsKey("sorting") ? sortAndFilter["sorting"] : null, filter, isClientSidePagination ? 0 : paging.From, isClientSidePagination ? paging.To - paging.From : paging.To, false);
                    JTokenList = new Newtonsoft.Json.Linq.JToken[objectsList.Count()];
                    for (int i = 0; i < objectsList.Count(); i++)
                    {
                        JTokenList[i] = Newtonsoft.Json.Linq.JToken.FromObject(objectsList[i]);
                    }

                }));

                if (!donotcount)
                {
                    tasks.Add(Task.Run(() =>
                    {
                        HttpContext.Current = ctx;
                        count = dataService.getListLength(user, type, filter);
                    }));
                }
                // As in GetList, a failure in either task surfaces here as an AggregateException.
                Task.WaitAll(tasks.ToArray());

                if (donotcount)
                {
                    count = totalItemsCountParam != -1 ? totalItemsCountParam : JTokenList.Length;
                }

                return this.PagedPartialContent(JTokenList, paging.From, paging.To, count);
            }
            catch (DbAccessGrantors.DbAccessGrantorException dbAccessGrantorException)
            {
                GlobalLogger.log(dbAccessGrantorException.ToString(), GlobalLogger.LOG_INFO, this);
                return BadRequest();
            }
            catch (AggregateException ex)
            {
                GlobalLogger.log(ex.ToString(), GlobalLogger.LOG_INFO, this);
                if (ex.InnerException != null && ex.InnerException is StrictExternalConfigConnectionException)
                {
                    GlobalLogger.log("We omit this type of exception and do not throw error", GlobalLogger.LOG_INFO, this);
                    return this.PagedPartialContent(new Newtonsoft.Json.Linq.JToken[0], paging.From, paging.To, 0);
                }
                return BadRequest();
            }
            catch (Exception ex)
            {
                GlobalLogger.log(ex.ToString(), GlobalLogger.LOG_INFO, this);
                throw;
            }
        }

        /// <summary>
        /// Flattens a JSON token into storage, mapping each leaf key to its leaf JValue. Objects
        /// are walked property by property and arrays item by item; only scalar values, JSON null
        /// included, become entries, and an empty object or array adds nothing. Keys are token
        /// paths, so {"a":1,"b":{"c":"x"},"d":[{"e":2}]} yields "a", "b.c" and "d[0].e". Entries
        /// are written with the indexer, so a repeated key keeps the last value.
        /// </summary>
        private void populateStorage(Dictionary<string, object> storage, Newtonsoft.Json.Linq.JToken obj)
        {
            if (obj.Type == JTokenType.Object)
            {
                foreach (var property in (Newtonsoft.Json.Linq.JObject)obj)
                {
                    if (property.Value.Type != JTokenType.Object && property.Value.Type != JTokenType.Array)
                    {
                        // A path starting with '[' means the walk began at an array. In
                        // [{"n":1},{"n":2}] the leaves have paths "[0].n" and "[1].n"; both are
                        // keyed by the bare name "n", so the later item overwrites the earlier
                        // one.
                        if (property.Value.Path[0] == '[')
                        {
                            storage[property.Key] = property.Value;
                        } else
                        {
                            storage[property.Value.Path] = property.Value;
                        }
                    }
                    if (property.Value.Type == JTokenType.Object || property.Value.Type == JTokenType.Array)
                    {
                        populateStorage(storage, property.Value);
                    }
                }
            } else if (obj.Type == JTokenType.Array)
            {
                foreach (var item in (Newtonsoft.Json.Linq.JArray)obj)
                {
                    populateStorage(storage, item);
                }
            } else
            {
                // A scalar reached directly, either an array item like the 5 in {"v":[5]} or a
                // scalar root, is keyed by its full path: "v[0]" in that example.
                storage[obj.Path] = obj;
            }
        }

        /// <summary>
        /// Exports objects of a type as a semicolon-delimited CSV attachment built in memory. Rows
        /// come from one getList call using the query string's filter and sorting. Columns are the
        /// CSV spec's "order" names first, then every other flattened key in first-seen order,
        /// minus the spec's "exclude" names. The "csv-max-count" and "csv-max-cell-length" app
        /// settings cap the row count and string cell length.
        /// </summary>
        [WithPaging("paging")]
        [HttpGet]
        [Route("api/v1/export/{type}")]
        [Authorize]
        public IHttpActionResult GetCsv(string type)
        {
            try
            {
                // MAX COUNT

                int max_count = 10000;

                try
                {
                    // A missing setting makes int.Parse throw ArgumentNullException, and a
                    // non-numeric one throws FormatException. Both are logged and the default of
                    // 10000 stays. Any parseable value, including 0 or a negative number, is used
                    // as it is.
                    max_count = int.Parse(WebConfigurationManager.AppSettings["csv-max-count"]);
                } catch (Exception ex)
                {
                    GlobalLogger.log(ex.ToString(), GlobalLogger.LOG_INFO, this);
                    max_count = 10000;
                }

                // MAX CELL LENGTH

                const int default_max_cell_length = 32500;
                var max_cell_length = default_max_cell_length;

                // This local function captures the max_cell_length variable itself, so the value
                // parsed below is the one in force when rows are written. Non-string values,
                // including the DBNull.Value of empty cells, pass through unchanged. Longer
                // strings are cut: with a limit of 5, "abcdefg" becomes "abcde".
                object LimitCellLength(object input)
                {
                    if (!(input is string))
                    {
                        return input;
                    }
                    var stringInput = input as string;
                    return (stringInput != null && stringInput.Length > max_cell_length)
                                  ? stringInput.Substring(0, max_cell_length)
                                  : stringInput;
                }

                try
                {
                    // Same fallback rule as csv-max-count: a missing or non-numeric value is
                    // logged and the default is kept.
                    max_cell_length = int.Parse(WebConfigurationManager.AppSettings["csv-max-cell-length"]);
                }
                catch (Exception ex)
                {
                    GlobalLogger.log(ex.ToString(), GlobalLogger.LOG_INFO, this);
                    max_cell_length = default_max_cell_length;
                }

                // END CELL LENGTH

                GlobalLogger.log("GetCsv: " + type, GlobalLogger.LOG_INFO, this);

                // Repeated query keys make ToDictionary throw here, before any data is read.
                Dictionary<string, string> sortAndFilter = Request.GetQueryNameValuePairs().ToDictionary(i => i.Key, i => i.Value);

                DataTable dt = new DataTable();

                // Fetches a single batch from start 0 to end max_count - 1, so the default setting
                // passes 0 and 9999. The user is resolved inline on the request thread.
                var objectsList = dataService.getList(getUserReturnModel(), type, sortAndFilter.ContainsKey("sorting") ? sortAndFilter["sorting"] : null, sortAndFilter.ContainsKey("filter") ? sortAndFilter["filter"] : null, 0, max_count - 1, true);
                // A null or empty result answers 404 rather than a file with only a header.
                if (objectsList == null || objectsList.Length == 0)
                {
                    return NotFound();
                }

                StringWriter sw = new StringWriter();
                var csv = new CsvHelper.CsvWriter(sw);
                // Fields are separated by ';' instead of the writer's default delimiter.
                csv.Configuration.Delimiter = ";";

                List<String> columnList = new List<String>();
                // GET CSV SPEC
                Newtonsoft.Json.Linq.JToken csvSpec = dataService.getCsvSpec(type);

                if (csvSpec != null)
                {
                    List<String> order = null;
                    if (csvSpec.SelectToken("order") != null)
                    {
                        // Names in "order" are added even if no object has that key, which gives a
                        // column that is empty in every row. A name repeated in "order" makes the
                        // second dt.Columns.Add throw DuplicateNameException.
                        order = csvSpec.SelectToken("order").ToObject<List<String>>();
                    }
                    if (order != null)
                    {
                        foreach (String i in order)
                        {
                            columnList.Add(i);
                        }
                    }
                }

                // Add remaining jpath to columnlist
                foreach (var i in objectsList)
                {
                    // iterate over properties and not simply over jpaths
                    var storage = new Dictionary<string, object>();
                    // The first pass over all objects collects the union of flattened keys, so the
                    // header is known before any row is written. Each object is serialized and
                    // flattened again in the second pass.
                    populateStorage(storage, Newtonsoft.Json.Linq.JToken.FromObject(i));
                    
                    foreach (string key in storage.Keys)
                    {
                        // List.Contains is a linear scan, and new keys are appended in the order
                        // first seen. Rows with keys (a, b) and (b, c) and an order of ["c"]
                        // produce c, a, b.
                        if (!columnList.Contains(key) && !storage[key].GetType().Equals(typeof(DBNull)))
                        {
                            columnList.Add(key);
                        }
                    }
                }

                // EXLUDE
                if (csvSpec != null)
                {
                    List<String> exclude = null;
                    if (csvSpec.SelectToken("exclude") != null)
                    {
                        exclude = csvSpec.SelectToken("exclude").ToObject<List<String>>();
                    }
                    if (exclude != null)
                    {
                        // Exclusion runs after both steps, so it also removes names listed in
                        // "order". Matching is exact and case-sensitive: with exclude ["a"], the
                        // columns c, a, b become c, b.
                        columnList = columnList.Where(x => !exclude.Contains(x)).ToList<String>();
                    }
                }

                // Add columns to table
                foreach (var i in columnList)
                {
                    // Each name becomes a string-typed DataColumn, and the table's column order is
                    // the CSV column order.
                    dt.Columns.Add(i);
                }
                // A set copy of the final names gives constant-time membership checks in the row
                // loop.
                HashSet<string> columnSet = new HashSet<string>(columnList);

                foreach (System.Data.DataColumn col in dt.Columns)
                {
                    // The header is taken from dt.Columns, so it matches the index order used for
                    // the cells below.
                    csv.WriteField(col.ColumnName);
                }
                
                csv.NextRecord();

                foreach (var i in objectsList)
                {
                    // iterate over properties and not simply over jpaths
                    var storage = new Dictionary<string, object>();
                    // The second pass flattens each object again, with the same keys as in the
                    // first pass.
                    populateStorage(storage, Newtonsoft.Json.Linq.JToken.FromObject(i));
                    
                    // The row serves only as a per-object buffer addressed by column name. It is
                    // never added to the table, so dt keeps only its column schema.
                    DataRow dr = dt.NewRow();

                    foreach (KeyValuePair<string, object> pair in storage)
                    {
                        // Keys dropped by "exclude" are skipped by the set check, because
                        // assigning to a name that is not a column would throw ArgumentException.
                        if (!pair.Value.GetType().Equals(typeof(DBNull)) && columnSet.Contains(pair.Key))
                        {
                            dr[pair.Key] = pair.Value;
                        }
                    }

                    // Writes one field per column by index. Columns this object lacks still hold
                    // DBNull.Value from NewRow, so every record has as many fields as the header.
                    for (var j = 0; j < dt.Columns.Count; j++)
                    {
                        csv.WriteField(LimitCellLength(dr[j]));
                    }
                    
                    csv.NextRecord();
                }

                // The whole CSV is held in the StringWriter and converted in one step;
                // UTF8Encoding.GetBytes adds no byte-order mark.
                var encoding = new System.Text.UTF8Encoding();
                var result = new HttpResponseMessage(HttpStatusCode.OK)
                {
                    Content = new ByteArrayContent(encoding.GetBytes(sw.ToString()))
                };
                // The download name is the route type plus ".csv", such as "alert.csv" for type
                // alert.
                result.Content.Headers.ContentDisposition = new ContentDispositionHeaderValue("attachment")
                {
                    FileName = type + ".csv"
                };
                result.Content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");

                return ResponseMessage(result);
            }
            catch (StrictExternalConfigConnectionException ex)
            {
                GlobalLogger.log(ex.ToString(), GlobalLogger.LOG_INFO, this);
                throw;
            }
            catch (Exception ex)
            {
                GlobalLogger.log(ex.ToString(), GlobalLogger.LOG_INFO, this);
                throw;
            }
        }

        /// <summary>
        /// Same export as GetCsv, but filter and sorting come from a JSON body instead of the query
        /// string. Only csv-max-count is read, and cells are written as the row holds them, with no
        /// length cap.
        /// </summary>
        [WithPaging("paging")]
        [HttpPost]
        [Route("api/v1/export/{type}")]
        [Authorize]
        public IHttpActionResult GetCsvPost(string type)
        {
            try
            {
                // MAX COUNT

                int max_count = 10000;

                try
                {
                    max_count = int.Parse(WebConfigurationManager.AppSettings["csv-max-count"]);
                }
                catch (Exception ex)
                {
                    GlobalLogger.log(ex.ToString(), GlobalLogger.LOG_INFO, this);
                    max_count = 10000;
                }

                GlobalLogger.log("GetCsv: " + type, GlobalLogger.LOG_INFO, this);



                // The body must be a JSON object, or JObject.Parse throws and the exception is
                // rethrown. Non-empty filter and sorting values are copied as their string form,
                // with objects copied as JSON text.
                JObject json = JObject.Parse(Request.Content.ReadAsStringAsync().GetAwaiter().GetResult());

                Dictionary<string, string> sortAndFilter = new Dictionary<string, string>();
                if (!string.IsNullOrEmpty(json["filter"]?.ToString()))
                {
                    sortAndFilter.Add("filter", json["filter"]?.ToString());
                }

                if (!string.IsNullOrEmpty(json["sorting"]?.ToString()))
                {
                    sortAndFilter.Add("sorting", json["sorting"]?.ToString());
                }
                DataTable dt = new DataTable();

                // Same single fetch from 0 to max_count - 1 as in GetCsv.
                var objectsList = dataService.getList(getUserReturnModel(), type, sortAndFilter.ContainsKey("sorting") ? sortAndFilter["sorting"] : null, sortAndFilter.ContainsKey("filter") ? sortAndFilter["filter"] : null, 0, max_count - 1, true);
                if (objectsList == null || objectsList.Length == 0)
                {
                    return NotFound();
                }

                StringWriter sw = new StringWriter();
                var csv = new CsvHelper.CsvWriter(sw);
                csv.Configuration.Delimiter = ";";

                List<String> columnList = new List<String>();
                // GET CSV SPEC
                Newtonsoft.Json.Linq.JToken csvSpec = dataService.getCsvSpec(type);

                if (csvSpec != null)
                {
                    List<String> order = null;
                    if (csvSpec.SelectToken("order") != null)
                    {
                        order = csvSpec.SelectToken("order").ToObject<List<String>>();
                    }
                    if (order != null)
                    {
                        foreach (String i in order)
                        {
                            columnList.Add(i);
                        }
                    }
                }

                // Add remaining jpath to columnlist
                foreach (var i in objectsList)
                {
                    // iterate over properties and not simply over jpaths
                    var storage = new Dictionary<string, object>();
                    populateStorage(storage, Newtonsoft.Json.Linq.JToken.FromObject(i));
                    
                    foreach (string key in storage.Keys)
                    {
                        if (!columnList.Contains(key) && !storage[key].GetType().Equals(typeof(DBNull)))
                        {
                            columnList.Add(key);
                        }
                    }
                }

                // EXLUDE
                if (csvSpec != null)
                {
                    List<String> exclude = null;
                    if (csvSpec.SelectToken("exclude") != null)
                    {
                        exclude = csvSpec.SelectToken("exclude").ToObject<List<String>>();
                    }
                    if (exclude != null)
                    {
                        columnList = columnList.Where(x => !exclude.Contains(x)).ToList<String>();
                    }
                }

                // Add columns to table
                foreach (var i in columnList)
                {
                    dt.Columns.Add(i);
                }

                HashSet<string> columnSet = new HashSet<string>(columnList);

                foreach (System.Data.DataColumn col in dt.Columns)
                {
                    csv.WriteField(col.ColumnName);
                }
                
                csv.NextRecord();

                foreach (var i in objectsList)
                {
                    // iterate over properties and not simply over jpaths
                    var storage = new Dictionary<string, object>();
                    populateStorage(storage, Newtonsoft.Json.Linq.JToken.FromObject(i));
                    
                    DataRow dr = dt.NewRow();

                    foreach (KeyValuePair<string, object> pair in storage)
                    {
                        if (!pair.Value.GetType().Equals(typeof(DBNull)) && columnSet.Contains(pair.Key))
                        {
                            dr[pair.Key] = pair.Value;
                        }
                    }

                    for (var j = 0; j < dt.Columns.Count; j++)
                    {
                        csv.WriteField(dr[j]);
                    }

                    csv.NextRecord();
                }


                var encoding = new System.Text.UTF8Encoding();
                var result = new HttpResponseMessage(HttpStatusCode.OK)
                {
                    Content = new ByteArrayContent(encoding.GetBytes(sw.ToString()))
                };
                result.Content.Headers.ContentDisposition = new ContentDispositionHeaderValue("attachment")
                {
                    FileName = type + ".csv"
                };
                result.Content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");

                return ResponseMessage(result);
            }
            catch (StrictExternalConfigConnectionException ex)
            {
                GlobalLogger.log(ex.ToString(), GlobalLogger.LOG_INFO, this);
                throw;
            }
            catch (Exception ex)
            {
                GlobalLogger.log(ex.ToString(), GlobalLogger.LOG_INFO, this);
                throw;
            }
        }

        /// <summary>
        /// Returns the item from the service with 200, even when the item is null. Ok's type
        /// argument is inferred from getItem's declared return type. UpdateItemsGeneral casts this
        /// result to OkNegotiatedContentResult&lt;JToken&gt;, so its check succeeds only when that
        /// declared type is JToken.
        /// </summary>
        [HttpGet]
        [Route("api/v1/objects/{type}/{id}")]
        [Authorize]
        public IHttpActionResult GetItem(string type, string id)
        {
            try
            {
                GlobalLogger.log("GetItem", GlobalLogger.LOG_INFO, this);
                return Ok(dataService.getItem(getUserReturnModel(), type, id, null));
            }
            catch (DbAccessGrantors.DbAccessGrantorException dbAccessGrantorException)
            {
                GlobalLogger.log(dbAccessGrantorException.ToString(), GlobalLogger.LOG_INFO, this);
                return BadRequest();
            }
            catch (StrictExternalConfigConnectionException ex)
            {
                GlobalLogger.log(ex.ToString(), GlobalLogger.LOG_INFO, this);
                return BadRequest();
            }
            catch (Exception ex)
            {
                GlobalLogger.log(ex.ToString(), GlobalLogger.LOG_INFO, this);
                throw;
            }
        }

        /// <summary>
        /// Anonymous read with no [Authorize]. The service receives a null user and, unlike in
        /// GetItem, the query string's filter as the fourth argument.
        /// </summary>
        [HttpGet]
        [Route("api/v1/objects_anon/{type}/{id}")]
        public IHttpActionResult GetAnonymousItem(string type, string id)
        {
            try
            {
                GlobalLogger.log("GetAnonymousItem", GlobalLogger.LOG_INFO, this);
                Dictionary<string, string> sortAndFilter = Request.GetQueryNameValuePairs().ToDictionary(i => i.Key, i => i.Value);
                string filter = sortAndFilter.ContainsKey("filter") ? sortAndFilter["filter"] : null;

                return Ok(dataService.getItem(null, type, id, filter));
            }
            catch (DbAccessGrantors.DbAccessGrantorException dbAccessGrantorException)
            {
                GlobalLogger.log(dbAccessGrantorException.ToString(), GlobalLogger.LOG_INFO, this);
                return BadRequest();
            }
            catch (Exception ex)
            {
                GlobalLogger.log(ex.ToString(), GlobalLogger.LOG_INFO, this);
                throw;
            }
        }

        /// <summary>
        /// Applies the JSON body as changes. A null result from the service answers 404; anything
        /// else answers 200 with the returned token. UpdateItemsGeneral calls this action directly
        /// and treats only a BadRequestResult as a refusal, so a 404 does not stop its loop.
        /// </summary>
        [HttpPut]
        [Route("api/v1/objects/{type}/{id}")]
        [Authorize]
        public IHttpActionResult UpdateItem(string type, string id, [FromBody] Newtonsoft.Json.Linq.JToken changes)
        {
            try
            {
                GlobalLogger.log("UpdateItem", GlobalLogger.LOG_INFO, this);

                Newtonsoft.Json.Linq.JToken obj = dataService.updateItem(getUserReturnModel(), type, id, changes);
                if (obj == null)
                {
                    return NotFound();
                }
                else
                {
                    return Ok(obj);
                }
            }
            catch (DbAccessGrantors.DbAccessGrantorException dbAccessGrantorException)
            {
                GlobalLogger.log(dbAccessGrantorException.ToString(), GlobalLogger.LOG_INFO, this);
                return BadRequest();
            }
            catch (Exception ex)
            {
                GlobalLogger.log(ex.ToString(), GlobalLogger.LOG_INFO, this);
                throw;
            }
        }

        /// <summary>
        /// Anonymous variant of UpdateItem, with the same 404/200 mapping and a null user.
        /// </summary>
        [HttpPut]
        [Route("api/v1/objects_anon/{type}/{id}")]
        public IHttpActionResult UpdateAnonymousItem(string type, string id, [FromBody] Newtonsoft.Json.Linq.JToken changes)
        {
            try
            {
                GlobalLogger.log("UpdateAnonymousItem", GlobalLogger.LOG_INFO, this);

                Newtonsoft.Json.Linq.JToken obj = dataService.updateItem(null, type, id, changes);
                if (obj == null)
                {
                    return NotFound();
                }
                else
                {
                    return Ok(obj);
                }
            }
            catch (DbAccessGrantors.DbAccessGrantorException dbAccessGrantorException)
            {
                GlobalLogger.log(dbAccessGrantorException.ToString(), GlobalLogger.LOG_INFO, this);
                return BadRequest();
            }
            catch (Exception ex)
            {
                GlobalLogger.log(ex.ToString(), GlobalLogger.LOG_INFO, this);
                throw;
            }
        }

        /// <summary>
        /// Bulk update that passes the body's "filter" and "changes" to updateItems along with the
        /// current user. The response echoes the requested changes, not data returned by the
        /// service.
        /// </summary>
        [HttpPut]
        [Route("api/v1/objects/{type}")]
        [Authorize]
        public IHttpActionResult UpdateItems(string type, [FromBody] Newtonsoft.Json.Linq.JToken payload)
        {
            try
            {
                GlobalLogger.log("UpdateItems", GlobalLogger.LOG_INFO, this);
                UserReturnModel user = this.getUserReturnModel();

                Dictionary<string, string> sortAndFilter = Request.GetQueryNameValuePairs().ToDictionary(i => i.Key, i => i.Value);

                // A missing filter becomes null, and an object filter is passed as JSON text. A
                // missing "changes" key passes null. An empty body binds a null payload, and
                // indexing it throws NullReferenceException, which is rethrown.
                string filter = (payload["filter"] == null) ? null : payload["filter"].ToString();
                Newtonsoft.Json.Linq.JToken changes = payload["changes"];

                dataService.updateItems(user, type, filter, changes);

                return Ok(changes);
            }
            catch (DbAccessGrantors.DbAccessGrantorException dbAccessGrantorException)
            {
                GlobalLogger.log(dbAccessGrantorException.ToString(), GlobalLogger.LOG_INFO, this);
                return BadRequest();
            }
            catch (Exception ex)
            {
                GlobalLogger.log(ex.ToString(), GlobalLogger.LOG_INFO, this);
                throw;
            }
        }

        /// <summary>
        /// Holds one id and the update date the client expects for it, built by Zip in
        /// UpdateItemsGeneral.
        /// </summary>
        private class IdDatePair<A, B>
        {
            public A ID { get; set; }
            public B Date { get; set; }
            public IdDatePair(A id, B date)
            {
                this.ID = id;
                this.Date = date;
            }
        }

        /// <summary>
        /// Runs a batch edit in a fixed order. It checks each object's Update_Date against the
        /// client's copy, blocks the ids, adds the comments, applies each change through
        /// UpdateItem, then removes the block. The body needs "ids", "update_dates", "comments" and
        /// "changes"; the optional "fakeBlock" is read by AddBlock.
        /// </summary>
        [HttpPut]
        [Route("api/v1/objects_general/{type}")]
        [Authorize]
        public IHttpActionResult UpdateItemsGeneral(string type, [FromBody] Newtonsoft.Json.Linq.JToken patch)
        {
            // Becomes true only after AddBlock succeeds, so the handlers below remove a block only
            // when this call placed it. A failure in the date check leaves no block to release.
            bool addBlock = false;

            try
            {
                // First step, we check on the updated dates. If the objects have been changed. the call is refused.
                var list = patch["ids"].ToObject<string[]>().Zip(patch["update_dates"].ToObject<string[]>(), (i, d) => new IdDatePair<string, string>(i, d));
                // Zip pairs ids and dates by position and stops at the shorter array: ids [a, b,
                // c] with dates [d1, d2] checks only a and b. A missing "ids" or "update_dates"
                // key throws before any block is placed.
                foreach (var t in list)
                {
                    // GetItem is called in-process, and its handlers turn access and connection
                    // failures into BadRequestResult, which fails this cast. A failed cast or a
                    // null item answers 400 here.
                    var response = GetItem(type, t.ID) as OkNegotiatedContentResult<Newtonsoft.Json.Linq.JToken>;
                    if (response == null || response.Content == null)
                    {
                        return BadRequest();
                    }
                    var obj = response.Content;
                    // Dates are compared as strings, so the same instant written differently
                    // counts as a change. An object without Update_Date is not checked. A mismatch
                    // throws a plain Exception, which the general handler rethrows.
                    if (obj.SelectToken("Update_Date") != null 
                        && obj.SelectToken("Update_Date").ToObject<string>() != t.Date)
                    {
                        throw new Exception("Object has been changed");
                    }
                }

                // The whole patch is sent as the AddBlock body, and AddBlock reads its "ids" and
                // optional "fakeBlock". For a type other than "alert", AddBlock places nothing and
                // returns Ok, so the batch runs without a block.
                if (AddBlock(type, patch) is BadRequestResult)
                {
                    return BadRequest();
                }
                addBlock = true;

                // Second step:
                // set the edition flag to block any single update call in the middle of the general update

                foreach (var comment in patch["comments"])
                {
                    var emptyList = new List<HttpPostedFile>();
                    // Each comment item needs "id" and "comment". It is added with an empty file
                    // list, and the user is resolved again on each pass. A missing "comments" key
                    // makes the foreach throw NullReferenceException, which releases the block and
                    // is rethrown.
                    dataService.addComment(getUserReturnModel(),type, comment.SelectToken("id").ToObject<string>(), comment.SelectToken("comment"), emptyList, getFilesEndpointUrl(HttpContext.Current.Request));
                }

                foreach (var change in patch["changes"])
                {
                    // UpdateItem turns a DbAccessGrantorException into BadRequestResult; it is
                    // turned back into one here, naming the id, so the handler releases the block
                    // and answers 400. Comments and changes applied before the refusal stay
                    // applied.
                    if (UpdateItem(type, change.SelectToken("id").ToObject<string>(), change.SelectToken("changes")) is BadRequestResult)
                    {
                        throw new DbAccessGrantors.DbAccessGrantorException("Update refused: " + change.SelectToken("id"));
                    }
                }

                // close the edition flag
                DeleteBlock(type, patch);

                // Reached after DeleteBlock whether or not its result was Ok.
                return Ok();
            }
            catch (DbAccessGrantors.DbAccessGrantorException dbAccessGrantorException)
            {
                GlobalLogger.log(dbAccessGrantorException.ToString(), GlobalLogger.LOG_INFO, this);
                if (addBlock)
                {
                    // Releases the ids this call blocked before answering 400.
                    DeleteBlock(type, patch);
                }
                return BadRequest();
            }
            catch (Exception ex)
            {
                GlobalLogger.log(ex.ToString(), GlobalLogger.LOG_INFO, this);
                // Same release before rethrowing, for any failure that happens after the block was
                // placed.
                if (addBlock)
                {
                    DeleteBlock(type, patch);
                }
                throw;
            }
        }

        /// <summary>
        /// Asks the service to block the body's "ids", passing the current user, but only for type
        /// "alert". Any other type returns 200 without calling the service. "fakeBlock" defaults to
        /// false and is passed through when present.
        /// </summary>
        [HttpPut]
        [Route("api/v1/objects/{type}/addblock")]
        [Authorize]
        public IHttpActionResult AddBlock(string type, [FromBody] Newtonsoft.Json.Linq.JToken ids)
        {
            try
            {
                GlobalLogger.log("AddBlock", GlobalLogger.LOG_INFO, this);

                if (type != "alert") // Only available on this kind of object
                {
                    return Ok();
                }
                UserReturnModel user = this.getUserReturnModel();
                bool fakeBlock = false;
                if (ids["fakeBlock"] != null)
                {
                    // The explicit bool conversion throws for a JSON null or a string such as
                    // "yes", and the general handler rethrows that exception.
                    fakeBlock = (bool) ids["fakeBlock"];
                }
                dataService.addBlock(user, type, ids["ids"].ToObject<string[]>(), fakeBlock);

                return Ok();
            }
            catch (DbAccessGrantors.DbAccessGrantorException dbAccessGrantorException)
            {
                GlobalLogger.log(dbAccessGrantorException.ToString(), GlobalLogger.LOG_INFO, this);
                return BadRequest();
            }
            catch (Exception ex)
            {
                GlobalLogger.log(ex.ToString(), GlobalLogger.LOG_INFO, this);
                throw;
            }
        }

        /// <summary>
        /// Counterpart of AddBlock, with the same "alert"-only rule and the same "ids" body, so the
        /// patch used for AddBlock can be passed unchanged.
        /// </summary>
        [HttpPut]
        [Route("api/v1/objects/{type}/deleteblock")]
        [Authorize]
        public IHttpActionResult DeleteBlock(string type, [FromBody] Newtonsoft.Json.Linq.JToken ids)
        {
            try
            {
                GlobalLogger.log("DeleteBlock", GlobalLogger.LOG_INFO, this);

                if (type != "alert") // Only available on this kind of object
                {
                    return Ok();
                }
                UserReturnModel user = this.getUserReturnModel();

                dataService.deleteBlock(user, type, ids["ids"].ToObject<string[]>());

                return Ok();
            }
            catch (DbAccessGrantors.DbAccessGrantorException dbAccessGrantorException)
            {
                GlobalLogger.log(dbAccessGrantorException.ToString(), GlobalLogger.LOG_INFO, this);
                return BadRequest();
            }
            catch (Exception ex)
            {
                GlobalLogger.log(ex.ToString(), GlobalLogger.LOG_INFO, this);
                throw;
            }
        }

        /// <summary>
        /// Adds a comment, optionally with uploaded files. The comment JSON comes from the
        /// "comment" value that the HttpRequest indexer finds in its collections (query string,
        /// form and others), otherwise from the raw body. The answer is 201 Created with an empty
        /// location and the comment the service returns.
        /// </summary>
        [HttpPost]
        [Route("api/v1/objects/{type}/{id}/comments")]
        [Authorize]
        public IHttpActionResult AddComment(string type, string id)
        {
            try
            {
                GlobalLogger.log("AddComment", GlobalLogger.LOG_INFO, this);

                HttpRequest request = HttpContext.Current.Request;
                // An empty body reads as an empty string, which JObject.Parse rejects; the general
                // handler rethrows that exception. The text must be a JSON object.
                string jsonComment = request["comment"] ?? new StreamReader(request.InputStream).ReadToEnd();

                if (jsonComment == null)
                {
                    return BadRequest();
                }

                Newtonsoft.Json.Linq.JToken comment = Newtonsoft.Json.Linq.JObject.Parse(jsonComment);

                // Files come from the request through getRequestFiles, and the endpoint URL
                // derived from the request goes to the service with them.
                List<HttpPostedFile> files = getRequestFiles(request);

                comment = dataService.addComment(getUserReturnModel(), type, id, comment, files, getFilesEndpointUrl(request));
                
                return Created("", comment);
            }
            catch (DbAccessGrantors.DbAccessGrantorException dbAccessGrantorException)
            {
                GlobalLogger.log(dbAccessGrantorException.ToString(), GlobalLogger.LOG_INFO, this);
                return BadRequest();
            }
            catch (Exception ex)
            {
                GlobalLogger.log(ex.ToString(), GlobalLogger.LOG_INFO, this);
                throw;
            }
        }

        /// <summary>
        /// Anonymous variant of AddComment, with a null user.
        /// </summary>
        [HttpPost]
        [Route("api/v1/objects_anon/{type}/{id}/comments")]
        public IHttpActionResult AddAnonymousComment(string type, string id)
        {
            try
            {
                GlobalLogger.log("AddAnonymousComment", GlobalLogger.LOG_INFO, this);

                HttpRequest request = HttpContext.Current.Request;
                string jsonComment = request["comment"] ?? new StreamReader(request.InputStream).ReadToEnd();

                if (jsonComment == null)
                {
                    return BadRequest();
                }

                Newtonsoft.Json.Linq.JToken comment = Newtonsoft.Json.Linq.JObject.Parse(jsonComment);

                List<HttpPostedFile> files = getRequestFiles(request);

                comment = dataService.addComment(null, type, id, comment, files, getFilesEndpointUrl(request));

                return Created("", comment);
            }
            catch (DbAccessGrantors.DbAccessGrantorException dbAccessGrantorException)
            {
                GlobalLogger.log(dbAccessGrantorException.ToString(), GlobalLogger.LOG_INFO, this);
                return BadRequest();
            }
            catch (Exception ex)
            {
                GlobalLogger.log(ex.ToString(), GlobalLogger.LOG_INFO, this);
                throw;
            }
        }

        /// <summary>
        /// Same comment parsing as AddComment but without files. The route id and the parsed
        /// comment go to updateComment, and the answer is 201 Created with the returned comment.
        /// </summary>
        [HttpPatch]
        [Route("api/v1/objects/{type}/{id}/comments")]
        [Authorize]
        public IHttpActionResult UpdateComment(string type, string id)
        {
            try
            {
                GlobalLogger.log("UpdateComment", GlobalLogger.LOG_INFO, this);

                HttpRequest request = HttpContext.Current.Request;
                string jsonComment = request["comment"] ?? new StreamReader(request.InputStream).ReadToEnd();

                if (jsonComment == null)
                {
                    return BadRequest();
                }

                Newtonsoft.Json.Linq.JToken comment = Newtonsoft.Json.Linq.JObject.Parse(jsonComment);

                comment = dataService.updateComment(getUserReturnModel(), type, id, comment);

                return Created("", comment);
            }
            catch (DbAccessGrantors.DbAccessGrantorException dbAccessGrantorException)
            {
                GlobalLogger.log(dbAccessGrantorException.ToString(), GlobalLogger.LOG_INFO, this);
                return BadRequest();
            }
            catch (Exception ex)
            {
                GlobalLogger.log(ex.ToString(), GlobalLogger.LOG_INFO, this);
                throw;
            }
        }

        /// <summary>
        /// Inquiry variant of the comment flow, with the JSON taken from the "inquiry" request
        /// value or the raw body and no files.
        /// </summary>
        [HttpPost]
        [Route("api/v1/objects/{type}/{id}/inquiries")]
        [Authorize]
        public IHttpActionResult AddInquiry(string type, string id)
        {
            try
            {
                GlobalLogger.log("AddInquiry", GlobalLogger.LOG_INFO, this);

                HttpRequest request = HttpContext.Current.Request;
                string jsonInquiry = request["inquiry"] ?? new StreamReader(request.InputStream).ReadToEnd();

                if (jsonInquiry == null)
                {
                    return BadRequest();
                }

                Newtonsoft.Json.Linq.JToken inquiry = Newtonsoft.Json.Linq.JObject.Parse(jsonInquiry);

                inquiry = dataService.addInquiry(getUserReturnModel(), type, id, inquiry);

                return Created("", inquiry);
            }
            catch (DbAccessGrantors.DbAccessGrantorException dbAccessGrantorException)
            {
                GlobalLogger.log(dbAccessGrantorException.ToString(), GlobalLogger.LOG_INFO, this);
                return BadRequest();
            }
            catch (Exception ex)
            {
                GlobalLogger.log(ex.ToString(), GlobalLogger.LOG_INFO, this);
                throw;
            }
        }

        /// <summary>
        /// Anonymous variant of AddInquiry, with a null user.
        /// </summary>
        [HttpPost]
        [Route("api/v1/objects_anon/{type}/{id}/inquiries")]
        public IHttpActionResult AddAnonymousInquiry(string type, string id)
        {
            try
            {
                GlobalLogger.log("AddInquiry", GlobalLogger.LOG_INFO, this);

                HttpRequest request = HttpContext.Current.Request;
                string jsonInquiry = request["inquiry"] ?? new StreamReader(request.InputStream).ReadToEnd();

                if (jsonInquiry == null)
                {
                    return BadRequest();
                }

                Newtonsoft.Json.Linq.JToken inquiry = Newtonsoft.Json.Linq.JObject.Parse(jsonInquiry);

                inquiry = dataService.addInquiry(null, type, id, inquiry);

                return Created("", inquiry);
            }
            catch (DbAccessGrantors.DbAccessGrantorException dbAccessGrantorException)
            {
                GlobalLogger.log(dbAccessGrantorException.ToString(), GlobalLogger.LOG_INFO, this);
                return BadRequest();
            }
            catch (Exception ex)
            {
                GlobalLogger.log(ex.ToString(), GlobalLogger.LOG_INFO, this);
                throw;
            }
        }

        /// <summary>
        /// Attaches the request's uploaded files to comment cid of object id, passing null as the
        /// last argument.
        /// </summary>
        [HttpPut]
        [Route("api/v1/objects/{type}/{id}/comments/{cid}")]
        [Authorize]
        public IHttpActionResult AddCommentFiles(string type, string id, string cid)
        {
            try
            {
                GlobalLogger.log("AddCommentFiles", GlobalLogger.LOG_INFO, this);

                HttpRequest request = HttpContext.Current.Request;
                var requestFiles = getRequestFiles(request);

                var comment = dataService.addCommentFiles(getUserReturnModel(), type, id, cid, requestFiles, getFilesEndpointUrl(request), null);

                return Created("", comment);
            }
            catch (DbAccessGrantors.DbAccessGrantorException dbAccessGrantorException)
            {
                GlobalLogger.log(dbAccessGrantorException.ToString(), GlobalLogger.LOG_INFO, this);
                return BadRequest();
            }
            catch (Exception ex)
            {
                GlobalLogger.log(ex.ToString(), GlobalLogger.LOG_INFO, this);
                throw;
            }
        }

        /// <summary>
        /// Anonymous variant that passes a null user and the route's key value as the last
        /// argument.
        /// </summary>
        [HttpPut]
        [Route("api/v1/objects_anon/{type}/{id}/comments/{cid}/{key}")]
        public IHttpActionResult AddAnonymousCommentFiles(string type, string id, string cid, string key)
        {
            try
            {
                GlobalLogger.log("AddAnonymousCommentFiles", GlobalLogger.LOG_INFO, this);

                HttpRequest request = HttpContext.Current.Request;
                var requestFiles = getRequestFiles(request);

                var comment = dataService.addCommentFiles(null, type, id, cid, requestFiles, getFilesEndpointUrl(request), key);

                return Created("", comment);
            }
            catch (DbAccessGrantors.DbAccessGrantorException dbAccessGrantorException)
            {
                GlobalLogger.log(dbAccessGrantorException.ToString(), GlobalLogger.LOG_INFO, this);
                return BadRequest();
            }
            catch (Exception ex)
            {
                GlobalLogger.log(ex.ToString(), GlobalLogger.LOG_INFO, this);
                throw;
            }
        }

        /// <summary>
        /// Hands the body to the service and answers 201 with the body as received, not with
        /// anything the service returns.
        /// </summary>
        [HttpPost]
        [Route("api/v1/objects/{type}")]
        [Authorize]
        public IHttpActionResult Create(string type, [FromBody] Newtonsoft.Json.Linq.JToken newObject)
        {
            try
            {
                GlobalLogger.log("Create", GlobalLogger.LOG_INFO, this);

                dataService.create(getUserReturnModel(), type, newObject);

                return Created("", newObject);
            }
            catch (DbAccessGrantors.DbAccessGrantorException dbAccessGrantorException)
            {
                GlobalLogger.log(dbAccessGrantorException.ToString(), GlobalLogger.LOG_INFO, this);
                return BadRequest();
            }
            catch (Exception ex)
            {
                GlobalLogger.log(ex.ToString(), GlobalLogger.LOG_INFO, this);
                throw;
            }

        }

        /// <summary>
        /// DELETE with a JSON body of the form {"ids": [...]}. A missing "ids" key or an empty body
        /// throws NullReferenceException, which is rethrown.
        /// </summary>
        [HttpDelete]
        [Route("api/v1/objects/{type}")]
        [Authorize]
        public IHttpActionResult DeleteItems(string type, [FromBody] Newtonsoft.Json.Linq.JToken ids)
        {
            try
            {
                GlobalLogger.log("DeleteItems", GlobalLogger.LOG_INFO, this);

                dataService.deleteItems(getUserReturnModel(), type, ids["ids"].ToObject<string[]>());

                return Ok();
            }
            catch (DbAccessGrantors.DbAccessGrantorException dbAccessGrantorException)
            {
                GlobalLogger.log(dbAccessGrantorException.ToString(), GlobalLogger.LOG_INFO, this);
                return BadRequest();
            }
            catch (Exception ex)
            {
                GlobalLogger.log(ex.ToString(), GlobalLogger.LOG_INFO, this);
                throw;
            }
        }

        /// <summary>
        /// Restricted to the superuser and orgadmin roles. Any exception from dataService.Reset is
        /// logged and rethrown, with no mapping to 400.
        /// </summary>
        [HttpGet]
        [Route("api/v1/reset")]
        [Authorize(Roles = "superuser,orgadmin")]
        public IHttpActionResult Reset()
        {
            try
            {
                GlobalLogger.log("Reset", GlobalLogger.LOG_INFO, this);

                dataService.Reset();

                return Ok();
            }
            catch (Exception ex)
            {
                GlobalLogger.log(ex.ToString(), GlobalLogger.LOG_INFO, this);
                throw;
            }
        }
    }
}
