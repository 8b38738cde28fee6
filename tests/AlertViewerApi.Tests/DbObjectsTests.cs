/*
 * Runs the generic object endpoints of the running program against the seeded alert rows. It also
 * calls FilterAdapter, PartSpecFetcher and DbFetchAdapter directly and compares the SQL or values
 * they produce. The HTTP tests share one plain user, created on first use through plainName and
 * signed in anew by Plain(). That user belongs to BankA with subtype online and is assigned
 * ONLINE-0006, which the access assertions rely on. Tests that write rows use fresh Guid values,
 * so their checks do not depend on values left by earlier runs.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Net;
using System.Net.Http;
using AlertViewerApi.Utilities;
using AlertViewerApi.Utilities.QueryAdapters;
using Dbfetcher;
using Newtonsoft.Json.Linq;
using Xunit;

namespace AlertViewerApi.Tests
{
    // DB types of App_Data/config_dbfetch.json (alert, ro_alert, graph) on the rows of App_Data/sql/common_storage.alerts.sql,
    // and the rules of FilterAdapter, DbFetchAdapter and the specs' field maps.
    public class DbObjectsTests
    {
        /// <summary>
        /// Lazy creates the user once per test process, on the first test that needs it, and every
        /// test in the class then shares it. The random suffix keeps the name unique across runs.
        /// </summary>
        static readonly Lazy<string> plainName = new Lazy<string>(() =>
        {
            // a plain user of BankA with subtype online; it gets ONLINE-0006 assigned
            string name = "plain" + Guid.NewGuid().ToString("N").Substring(0, 8);
            // The list and item tests below count on this user seeing BankA alerts and not BankB
            // ones.
            string id = Api.CreateUser(name, "Plain-pass1", new[] { "user" }, new[] { "BankA" });
            var sup = Api.Client(Api.SignIn());
            sup.PutAsync("api/v1/users/" + id + "/subtypes", Api.Json(new { subtypes = new[] { "online" } })).Result.EnsureSuccessStatusCode();
            // Assigning ONLINE-0006 to this user by username makes it the user's own alert in the
            // list and item tests.
            sup.PutAsync("api/v1/objects/alert/ONLINE-0006", Api.Json(new { user = new { username = name } })).Result.EnsureSuccessStatusCode();
            return name;
        });

        static HttpClient Plain()
        {
            // Signs in on every call, so each call returns a new client with a fresh token.
            return Api.Client(Api.SignIn(plainName.Value, "Plain-pass1"));
        }

        static HttpResponseMessage Page(HttpClient client, string query, string range)
        {
            // The list endpoint pages by item index. Both headers are added without validation
            // because a bare value such as 0-1 does not parse as a standard Range header.
            var request = new HttpRequestMessage(HttpMethod.Get, "api/v1/objects/alert" + query);
            request.Headers.TryAddWithoutValidation("Range-Unit", "items");
            request.Headers.TryAddWithoutValidation("Range", range);
            return client.SendAsync(request).Result;
        }

        static string[] Ids(HttpResponseMessage response)
        {
            // Throws if the body is not a JSON array, for example when the server answers with an
            // error object.
            return JArray.Parse(response.Body()).Select(o => (string)o["id"]).ToArray();
        }

        [Fact]
        public void ListPagesSortsFiltersAndKeepsToAccess()
        {
            var sup = Api.Client(Api.SignIn());
            // Range 0-1 asks for the first two items, inclusive. 206 marks a partial page, and
            // "items 0-1/6" reports six alerts in total for sup.
            var page = Page(sup, "?sorting=date:1", "0-1");
            Assert.Equal((HttpStatusCode)206, page.StatusCode);
            Assert.Equal("items 0-1/6", page.Content.Headers.GetValues("Content-Range").Single());
            Assert.Equal(new[] { "ONLINE-0001", "BATCH-0002" }, Ids(page));
            Assert.Equal("new", (string)JArray.Parse(page.Body())[0]["status"]);   // NULL through the external fetch_mapping

            // The date filter takes a start:end range and combines with the status filter, leaving
            // a single alert.
            page = Page(sup, "?filter=" + Uri.EscapeDataString("{\"status\": \"closed\", \"date\": \"2024-01-01:2024-01-31\"}"), "0-9");
            Assert.Equal(new[] { "ONLINE-0003" }, Ids(page));

            // Range 0-9 is wide enough for all six alerts, so any alert missing from this list was
            // removed by access rules, not by paging.
            string[] mine = Ids(Page(Plain(), "?sorting=id:1", "0-9"));
            Assert.Contains("ONLINE-0001", mine);      // BankA, assigned to no one
            Assert.Contains("ONLINE-0006", mine);      // BankA, their own
            Assert.DoesNotContain("BATCH-0002", mine); // another user's
            Assert.DoesNotContain("ONLINE-0004", mine); // BankB
        }

        [Fact]
        public void ItemOutsideTheUsersAccessIsRefused()
        {
            var plain = Plain();
            var item = plain.GetAsync("api/v1/objects/alert/ONLINE-0006").Result;
            Assert.Equal(HttpStatusCode.OK, item.StatusCode);
            Assert.Equal(plainName.Value, (string)JObject.Parse(item.Body())["user"]["username"]);
            // An alert of another bank is refused with 400.
            Assert.Equal(HttpStatusCode.BadRequest, plain.GetAsync("api/v1/objects/alert/ONLINE-0004").Result.StatusCode);
        }

        [Fact]
        public void AnonymousReadNeedsTheAlertsKey()
        {
            // objects_anon is read without a token, and the item is released only when the filter
            // carries that alert's anonymous_key.
            Func<string, HttpResponseMessage> get = filter => Api.Client().GetAsync("api/v1/objects_anon/ro_alert/ONLINE-0001" + filter).Result;
            var item = get("?filter=" + Uri.EscapeDataString("{\"anonymous_key\": \"key-0001\"}"));
            Assert.Equal(HttpStatusCode.OK, item.StatusCode);
            Assert.Equal("ONLINE-0001", (string)JObject.Parse(item.Body())["id"]);
            // A wrong key and a missing filter are both answered 400.
            Assert.Equal(HttpStatusCode.BadRequest, get("?filter=" + Uri.EscapeDataString("{\"anonymous_key\": \"key-0002\"}")).StatusCode);
            Assert.Equal(HttpStatusCode.BadRequest, get("").StatusCode);
        }

        [Fact]
        public void ExportFollowsTheCsvSpec()
        {
            var csv = Api.Client(Api.SignIn()).GetAsync("api/v1/export/alert").Result;
            Assert.Equal(HttpStatusCode.OK, csv.StatusCode);
            // Splitting on both line endings and dropping empty entries counts only real lines:
            // one header plus six alert rows makes 7.
            string[] lines = csv.Body().Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries);
            Assert.StartsWith("id;date;status;name;", lines[0]);
            // The header lists its columns separated by semicolons, and the session field is not
            // among them.
            Assert.DoesNotContain("session", lines[0]);
            Assert.Equal(7, lines.Length);
        }

        [Fact]
        public void UpdatesReachTheRowsAndKeepToAccess()
        {
            var sup = Api.Client(Api.SignIn());
            string category = Guid.NewGuid().ToString("N");
            // The PUT reply already carries the changed object; the GET that follows confirms the
            // change was stored.
            var updated = sup.PutAsync("api/v1/objects/alert/ONLINE-0003", Api.Json(new { category = category })).Result;
            Assert.Equal(category, (string)JObject.Parse(updated.Body())["category"]);
            Assert.Equal(category, (string)JObject.Parse(sup.GetAsync("api/v1/objects/alert/ONLINE-0003").Result.Body())["category"]);

            string session = Guid.NewGuid().ToString("N");
            // An update by filter with an id list applies the same changes to every listed alert.
            Assert.Equal(HttpStatusCode.OK, sup.PutAsync("api/v1/objects/alert", Api.Json(new { filter = new { id = new[] { "BATCH-0005", "ONLINE-0004" } }, changes = new { session = session } })).Result.StatusCode);
            Assert.Equal(session, (string)JObject.Parse(sup.GetAsync("api/v1/objects/alert/BATCH-0005").Result.Body())["session"]);

            // a filter on a field that is changed too: every change reaches the rows that matched
            string category2 = Guid.NewGuid().ToString("N");
            Assert.Equal(HttpStatusCode.OK, sup.PutAsync("api/v1/objects/alert", Api.Json(new { filter = new { category = category }, changes = new { category = category2, session = category2 } })).Result.StatusCode);
            // Reading session, not category, shows that the changes reached ONLINE-0003 even
            // though the filter's category value was itself being replaced.
            Assert.Equal(category2, (string)JObject.Parse(sup.GetAsync("api/v1/objects/alert/ONLINE-0003").Result.Body())["session"]);

            // a plain user's update by filter leaves another bank's alert alone
            string other = Guid.NewGuid().ToString("N");
            // This answers OK although nothing changes. ONLINE-0004 must still hold the session
            // sup set above, so this check has to run after that bulk update.
            Assert.Equal(HttpStatusCode.OK, Plain().PutAsync("api/v1/objects/alert", Api.Json(new { filter = new { id = "ONLINE-0004" }, changes = new { session = other } })).Result.StatusCode);
            Assert.Equal(session, (string)JObject.Parse(sup.GetAsync("api/v1/objects/alert/ONLINE-0004").Result.Body())["session"]);

            // and their general update of it is refused, not answered OK
            var general = Plain().PutAsync("api/v1/objects_general/alert", Api.Json(new { ids = new string[0], update_dates = new string[0], comments = new object[0], changes = new[] { new { id = "ONLINE-0004", changes = new { session = other } } } })).Result;
            Assert.Equal(HttpStatusCode.BadRequest, general.StatusCode);
        }

        [Fact]
        public void GraphIsWrittenAndRemoved()
        {
            var sup = Api.Client(Api.SignIn());
            string name = "graph " + Guid.NewGuid().ToString("N");
            // Milliseconds since the Unix epoch. Below, both sides are divided by 1000, so only
            // whole seconds need to match: 12345 and 12999 both become 12.
            long date = (long)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalMilliseconds;
            var created = sup.PostAsync("api/v1/objects/graph", Api.Json(new { name = name, description = "d", date = date, shared = false, orgClient = "BankA", filter = "{}", object_link = "alert", user = new { username = "sup" } })).Result;
            Assert.Equal(HttpStatusCode.Created, created.StatusCode);

            // The unique name makes this filter match exactly the graph just created.
            string filter = "?filter=" + Uri.EscapeDataString(new JObject(new JProperty("name", name)).ToString());
            var graph = (JObject)JArray.Parse(sup.GetAsync("api/v1/objects/graph" + filter).Result.Body()).Single();
            Assert.Equal("sup", (string)graph["user"]["username"]);
            Assert.Equal(date / 1000, (long)graph["date"] / 1000);

            // another user can neither delete sup's graph nor make a graph of theirs sup's
            var plain = Plain();
            // The plain user's delete is answered OK, yet sup's graph stays, as the Single check
            // that follows shows.
            Assert.Equal(HttpStatusCode.OK, plain.SendAsync(new HttpRequestMessage(HttpMethod.Delete, "api/v1/objects/graph") { Content = Api.Json(new { ids = new[] { (string)graph["id"] } }) }).Result.StatusCode);
            Assert.Single(JArray.Parse(sup.GetAsync("api/v1/objects/graph" + filter).Result.Body()));
            string graphName = "graph " + Guid.NewGuid().ToString("N");
            string plainGraph = "?filter=" + Uri.EscapeDataString(new JObject(new JProperty("name", graphName)).ToString());
            // The body names sup as the user, but the stored graph belongs to the plain user who
            // posted it.
            plain.PostAsync("api/v1/objects/graph", Api.Json(new { name = graphName, date = date, shared = false, user = new { username = "sup" } })).Result.EnsureSuccessStatusCode();
            Assert.Equal(plainName.Value, (string)JArray.Parse(sup.GetAsync("api/v1/objects/graph" + plainGraph).Result.Body()).Single()["user"]["username"]);

            var delete = new HttpRequestMessage(HttpMethod.Delete, "api/v1/objects/graph") { Content = Api.Json(new { ids = new[] { (string)graph["id"] } }) };
            Assert.Equal(HttpStatusCode.OK, sup.SendAsync(delete).Result.StatusCode);
            // Once sup deletes the graph, the filtered list is answered 204 instead of an empty
            // array.
            Assert.Equal(HttpStatusCode.NoContent, sup.GetAsync("api/v1/objects/graph" + filter).Result.StatusCode);
        }

        [Fact]
        public void StoredProcedureWritersGetTheDatabasesError()
        {
            // AlertCommentWriter and AlertObjectUpdater send EXEC of the customer's procedures, which the stand-in refuses
            var sup = Api.Client(Api.SignIn());
            // an edit of a profiling alert's comment, which no procedure takes, is not answered as saved
            var edit = new HttpRequestMessage(new HttpMethod("PATCH"), "api/v1/objects/alert/PROFILING-0001/comments") { Content = Api.Json(new { id = 1, text = "t", date = 0 }) };
            // Only failure is asserted here, not a particular status.
            Assert.False(sup.SendAsync(edit).Result.IsSuccessStatusCode);
            var comment = sup.PostAsync("api/v1/objects/alert/ONLINE-0001/comments", Api.Json(new { text = "t", date = 0 })).Result;
            var inquiry = sup.PostAsync("api/v1/objects/alert/ONLINE-0001/inquiries", Api.Json(new { text = "t", date = 0, deadline = 0, recipients = new object[0] })).Result;
            var block = sup.PutAsync("api/v1/objects/alert/addblock", Api.Json(new { ids = new[] { "ONLINE-0001" } })).Result;
            // Comment, inquiry and block all go through a procedure call. Each is answered 500,
            // with the database's error text passed through in the body.
            foreach (var response in new[] { comment, inquiry, block })
            {
                Assert.Equal(HttpStatusCode.InternalServerError, response.StatusCode);
                Assert.Contains("does not run procedural T-SQL or stored procedures", response.Body());
            }
        }

        [Fact]
        public void InquiryUpdateReachesTheRows()
        {
            // AlertCommentWriter.updateInquiry: plain SQL on staging_namecheck's avapi_inquiry and avapi_inquiry_questions
            var sql = "Data Source=127.0.0.1," + (new Uri(Api.Url).Port + 2) + ";Initial Catalog=staging_namecheck;User ID=sa;Password=stand-in;Encrypt=False";
            using (var conn = new SqlConnection(sql))
            {
                conn.Open();
                string text = "question " + Guid.NewGuid().ToString("N");
                // Inserts an inquiry under a unique text and reads back its generated id in the
                // same batch.
                var insert = new SqlCommand("INSERT INTO avapi_inquiry (status) VALUES (@text); SELECT id FROM avapi_inquiry WHERE status = @text", conn);
                insert.Parameters.AddWithValue("@text", text);
                long id = Convert.ToInt64(insert.ExecuteScalar());
                // An inquiry posted with an existing id updates that row's status and adds its
                // questions, and is answered 201.
                var response = Api.Client(Api.SignIn()).PostAsync("api/v1/objects/alert/ONLINE-0001/inquiries",
                    Api.Json(new { id = id, status = "answered", questions = new[] { new { text = text } } })).Result;
                Assert.Equal(HttpStatusCode.Created, response.StatusCode);

                var status = new SqlCommand("SELECT status FROM avapi_inquiry WHERE id = @id", conn);
                status.Parameters.AddWithValue("@id", id.ToString());
                Assert.Equal("answered", status.ExecuteScalar());
                var question = new SqlCommand("SELECT inquiry_id FROM avapi_inquiry_questions WHERE text = @text", conn);
                question.Parameters.AddWithValue("@text", text);
                // Questions are tied to their inquiry through inquiry_id, which must equal the id
                // inserted above.
                Assert.Equal(id, Convert.ToInt64(question.ExecuteScalar()));
            }
        }

        /// <summary>
        /// Covers each filter form: a bare column, an object with column and like, an expr template
        /// with {value} plus join and provisional SQL, and an expr with a default clause.
        /// </summary>
        static JObject Filters()
        {
            return JObject.Parse(@"{ ""status"": ""a.status"", ""date"": ""a.date"", ""priority"": ""a.priority"",
                ""name"": { ""column"": ""a.name"", ""like"": true },
                ""group"": { ""expr"": ""(a.username IN ({value}) OR a.username IS NULL)"", ""join"": ""JOIN g ON g.id = a.gid"", ""provisional"": ""SELECT {value} x"" },
                ""key"": { ""expr"": ""a.k = {value}"", ""default"": ""1=0"" } }");
        }

        [Fact]
        public void FilterAdapterTurnsFilterValuesIntoSql()
        {
            var f = new FilterAdapter("alert", Filters());
            Func<string, string> expr = json => f.getExpr(JObject.Parse(json));
            // Strings become N'' literals with inner quotes doubled. Key is absent here, so its
            // default 1=0 is appended.
            Assert.Equal("WHERE a.status = N'it''s' AND 1=0", expr(@"{""status"": ""it's""}"));
            Assert.Equal("WHERE a.k = N'x'", expr(@"{""key"": ""x""}"));
            // Numbers are written unquoted.
            Assert.Equal("WHERE a.priority = 2 AND a.k = N'x'", expr(@"{""priority"": 2, ""key"": ""x""}"));
            // An array becomes an IN list, and true becomes 1.
            Assert.Equal("WHERE a.status IN (N'a', N'b') AND a.k = 1", expr(@"{""status"": [""a"", ""b""], ""key"": true}"));
            // Both an empty array and, below, an unknown field give 1=0, so no row matches.
            Assert.Equal("WHERE 1=0 AND a.k = N'x'", expr(@"{""status"": [], ""key"": ""x""}"));
            Assert.Equal("WHERE a.status IS NULL AND a.k = N'x'", expr(@"{""status"": null, ""key"": ""x""}"));
            // A start:end value gives an inclusive range, and an empty start leaves out the lower
            // bound.
            Assert.Equal("WHERE a.date >= N'2024-01-01' AND a.date <= N'2024-01-31' AND a.k = N'x'", expr(@"{""date"": ""2024-01-01:2024-01-31"", ""key"": ""x""}"));
            Assert.Equal("WHERE a.date <= N'2024-01-31' AND a.k = N'x'", expr(@"{""date"": "":2024-01-31"", ""key"": ""x""}"));
            // like wraps the value in % on both sides.
            Assert.Equal("WHERE a.name LIKE N'%pay%' AND a.k = N'x'", expr(@"{""name"": ""pay"", ""key"": ""x""}"));
            // {value} in the expr template is replaced by the quoted value.
            Assert.Equal("WHERE (a.username IN (N'ann') OR a.username IS NULL) AND a.k = N'x'", expr(@"{""group"": ""ann"", ""key"": ""x""}"));
            Assert.Equal("WHERE 1=0 AND a.k = N'x'", expr(@"{""unknown"": ""v"", ""key"": ""x""}"));
            // With no values and no default, getExpr returns an empty string, not a bare WHERE.
            Assert.Equal("", new FilterAdapter("alert", JObject.Parse(@"{""status"": ""a.status""}")).getExpr(new JObject()));

            // The join is added only when the group filter is present; its provisional SQL gets
            // the values as a list.
            Assert.Equal("JOIN g ON g.id = a.gid", f.getJoinExpr(JObject.Parse(@"{""group"": [""a"", ""b""]}")));
            Assert.Equal("SELECT N'a', N'b' x", f.getProvisionalExpr(JObject.Parse(@"{""group"": [""a"", ""b""]}")));
            Assert.Equal("", f.getJoinExpr(JObject.Parse(@"{""status"": ""new""}")));
        }

        [Fact]
        public void FieldMapTakesEverySource()
        {
            // One row with two long columns. The assertion expects pridatroLinkedTo to join the
            // sources with ~, so 5 and 7 give "5~7".
            var table = new DataTable();
            table.Columns.Add("a", typeof(long));
            table.Columns.Add("b", typeof(long));
            table.Rows.Add(5L, 7L);
            var answer = new Dictionary<string, object>();
            new PartSpecFetcher(JObject.Parse(@"{ ""fields"": [ { ""name"": ""linked"", ""sources"": [""a"", ""b""], ""map"": ""pridatroLinkedTo"" } ] }"), null, "alert", null)
                .uniqueFetch(table, answer, false);
            Assert.Equal("5~7", answer["linked"]);
        }

        static DbFetchAdapter Adapter(bool legacy)
        {
            // Slot 0 maps sort keys to its own columns, while slot 1 discards its maps and gets
            // neither ORDER BY nor paging. The default sort is date descending, and id is appended
            // after any sort key.
            var spec = JObject.Parse(@"{ ""sort"": { ""default_key"": ""date"", ""default_key_desc"": true, ""additional_key"": ""id"" },
                ""slots"": [ { ""filters"": { ""status"": ""a.status"" }, ""pagination"": { ""maps"": { ""id"": ""a.id"", ""date"": ""a.date"", ""name"": ""a.name"" } } },
                             { ""filters"": { ""status"": ""b.state"" }, ""pagination"": { ""discard_maps"": true } } ],
                ""parts"": {} }");
            return new DbFetchAdapter("alert", spec, legacy);
        }

        [Fact]
        public void DbFetchAdapterFillsEachSlotsPlaceholders()
        {
            var filter = JObject.Parse(@"{""status"": ""new""}");
            // Each slot has its own placeholders: {n} for the WHERE clause, and PAGINATION_n, its
            // TEMPEXTRAFIELD and its BEGIN and END markers for paging.
            string sql = "{PAGINATION_0_BEGIN}SELECT x{PAGINATION_0_TEMPEXTRAFIELD} FROM a {0} {PAGINATION_0_END}{PAGINATION_0}|SELECT y{PAGINATION_1_TEMPEXTRAFIELD} FROM b {1} {PAGINATION_1}";

            // name:-1 sorts descending, and the inclusive range 20:29 becomes offset 20 with fetch
            // next 10.
            Assert.Equal("SELECT x, NULL paginator_row FROM a WHERE a.status = N'new' ORDER BY a.name desc  , a.id offset 20 rows fetch next 10 rows only|SELECT y, NULL paginator_row FROM b WHERE b.state = N'new' ",
                Adapter(false).listParams(filter, "name:-1;20:29", false, false, null).Format(sql));
            // An empty sort key falls back to the default date desc, and 0:0 fetches 1 row.
            Assert.Equal("SELECT x, NULL paginator_row FROM a WHERE a.status = N'new' ORDER BY a.date desc  , a.id offset 0 rows fetch next 1 rows only|SELECT y, NULL paginator_row FROM b WHERE b.state = N'new' ",
                Adapter(false).listParams(filter, ";0:0", false, false, null).Format(sql));
            // Legacy mode wraps the slot in a ROW_NUMBER subquery with 1-based row numbers, so
            // 20:29 becomes rows 21 to 30.
            Assert.Equal("SELECT subquery.* from (SELECT x, ROW_NUMBER() OVER(ORDER BY a.name , a.id) AS paginator_row  FROM a WHERE a.status = N'new' ) subquery WHERE  paginator_row >= 21  AND paginator_row <= 30 |SELECT y, NULL paginator_row FROM b WHERE b.state = N'new' ",
                Adapter(true).listParams(filter, "name:1;20:29", false, false, null).Format(sql));
            // Counting keeps the filters but fills every pagination placeholder with an empty
            // string, including slot 1's extra field.
            Assert.Equal("SELECT COUNT(*) FROM a WHERE a.status = N'new' |",
                Adapter(false).countParams(filter, false, null).Format("SELECT COUNT(*) FROM a {0} {PAGINATION_0}|{PAGINATION_1_TEMPEXTRAFIELD}"));
        }
    }
}
