/*
 * Runs the generic object endpoints (api/v1/objects, objects_general, export and reset) once for
 * each base URL that Instances yields. Clients sign in either as sup or as two plain BankA users,
 * created once per URL and cached in plainUsers. Paging sends the Range-Unit and Range request
 * headers and reads Content-Range back as "items first-last/total". The assertions depend on seed
 * objects with fixed titles, dates and org clients: dashboards alerts-daily, alerts-weekly and
 * processes, processes P1 and P2, and pivot reports R1 and R2.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using Newtonsoft.Json.Linq;
using Xunit;

namespace AlertViewerApi.Tests
{
    // Objects kept in base-path's JSON files (App_Data/objects): the file types of config_dbfetch.json on the instance
    // at AV_URL (data-service "db"), and every type on the instance at AV_FILES_URL, when set (data-service unset:
    // FileDataService). "dashboard" holds three objects and names its id field "name" in config.json.
    public class FileObjectsTests
    {
        public static IEnumerable<object[]> Instances()
        {
            // Api.Url is always returned. The AV_FILES_URL instance is added only when that
            // variable is non-empty, with trailing slashes removed so paths can be appended.
            yield return new object[] { Api.Url };
            string files = Environment.GetEnvironmentVariable("AV_FILES_URL");
            if (!string.IsNullOrEmpty(files))
            {
                yield return new object[] { files.TrimEnd('/') };
            }
        }

        /// <summary>
        /// Maps a base URL to its two generated user names. Plain fills it and Username reads it.
        /// </summary>
        static readonly Dictionary<string, string[]> plainUsers = new Dictionary<string, string[]>();

        /// <summary>
        /// Passes url both to sign-in and to the client, so the token is used on the instance that
        /// issued it.
        /// </summary>
        static HttpClient SignIn(string url, string username = "sup", string password = Api.SupPassword)
        {
            return Api.Client(Api.SignIn(username, password, url), url);
        }

        // Two plain users of BankA on the instance at url.
        static HttpClient[] Plain(string url)
        {
            // The lock keeps parallel theories from creating the pair twice. Users are created
            // only on the first call per URL, but every call signs in again and returns new
            // clients.
            lock (plainUsers)
            {
                if (!plainUsers.ContainsKey(url))
                {
                    plainUsers[url] = new[] { "filea", "fileb" }.Select(n => n + Guid.NewGuid().ToString("N").Substring(0, 8)).ToArray();
                    foreach (var name in plainUsers[url])
                    {
                        Api.CreateUser(name, "Plain-pass1", new[] { "user" }, new[] { "BankA" }, url);
                    }
                }
                return plainUsers[url].Select(n => SignIn(url, n, "Plain-pass1")).ToArray();
            }
        }

        static string Username(string url, int i)
        {
            // Plain must already have run for url; otherwise the dictionary lookup throws. i is 0
            // or 1.
            return plainUsers[url][i];
        }

        static HttpResponseMessage Page(HttpClient client, string query, string range)
        {
            var request = new HttpRequestMessage(HttpMethod.Get, "api/v1/objects/dashboard" + query);
            request.Headers.TryAddWithoutValidation("Range-Unit", "items");
            // Range "0-1" asks for the first two items, with both ends inclusive.
            request.Headers.TryAddWithoutValidation("Range", range);
            return client.SendAsync(request).Result;
        }

        static string Filter(string json)
        {
            // Escapes the JSON so its braces, quotes and colons survive as one query value.
            return "filter=" + Uri.EscapeDataString(json);
        }

        static string[] Names(HttpResponseMessage response)
        {
            // A 204 has no body, so it becomes an empty array instead of being parsed.
            return response.StatusCode == HttpStatusCode.NoContent ? new string[0] : JArray.Parse(response.Body()).Select(o => (string)o["name"]).ToArray();
        }

        static string Range(HttpResponseMessage response)
        {
            // Single fails the test if Content-Range is missing or sent more than once.
            return response.Content.Headers.GetValues("Content-Range").Single();
        }

        static HttpResponseMessage Send(HttpClient client, HttpMethod method, string path, HttpContent content)
        {
            return client.SendAsync(new HttpRequestMessage(method, path) { Content = content }).Result;
        }

        static MultipartFormDataContent Files(string comment, params string[] texts)
        {
            var form = new MultipartFormDataContent();
            if (comment != null)
            {
                form.Add(new StringContent(comment), "comment");
            }
            for (int i = 0; i < texts.Length; i++)
            {
                // Each text becomes its own part named file0, file1, … with the upload name
                // note0.txt, note1.txt, …; the optional comment part carries JSON text.
                form.Add(new ByteArrayContent(Encoding.UTF8.GetBytes(texts[i])), "file" + i, "note" + i + ".txt");
            }
            return form;
        }

        [Theory]
        [MemberData(nameof(Instances))]
        public void ListSortsFiltersAndCounts(string url)
        {
            var sup = SignIn(url);
            var page = Page(sup, "?sorting=created:-1", "0-1");
            // Sorted by created descending, processes is the newest and alerts-weekly comes next;
            // 3 is the total across all pages.
            Assert.Equal("items 0-1/3", Range(page));
            Assert.Equal(new[] { "processes", "alerts-weekly" }, Names(page));

            page = Page(sup, "?sorting=created:1&" + Filter("{\"title\": \"alerts\"}"), "0-9");
            Assert.Equal(new[] { "alerts-daily", "alerts-weekly" }, Names(page));
            Assert.Equal("items 0-1/2", Range(page));

            // With donotcount the total equals the number of items returned (2), unless
            // totalItemsCount supplies it, as the next line shows with 3.
            Assert.Equal("items 0-1/2", Range(Page(sup, "?donotcount=true", "0-1")));
            Assert.Equal("items 0-1/3", Range(Page(sup, "?donotcount=true&totalItemsCount=3", "0-1")));
            page = Page(sup, "?clientSidePagination=true", "1-2");
            Assert.Equal(2, Names(page).Length);
            Assert.Equal("items 1-2/3", Range(page));

            // POST …/filter takes filter and sorting in the body instead of the query; range 0-0
            // returns a single item.
            var request = new HttpRequestMessage(HttpMethod.Post, "api/v1/objects/dashboard/filter") { Content = Api.Json(new { filter = "{\"title\": \"alerts\"}", sorting = "created:-1" }) };
            request.Headers.TryAddWithoutValidation("Range-Unit", "items");
            request.Headers.TryAddWithoutValidation("Range", "0-0");
            page = sup.SendAsync(request).Result;
            Assert.Equal(new[] { "alerts-weekly" }, Names(page));
            Assert.Equal("items 0-0/2", Range(page));
        }

        [Theory]
        [MemberData(nameof(Instances))]
        public void PagingAnswers(string url)
        {
            var sup = SignIn(url);
            var page = Page(sup, "", "0-1");
            // 206 when only part of the set is returned, 204 when the filter matches nothing, and
            // 406 when the range starts past the three items.
            Assert.Equal((HttpStatusCode)206, page.StatusCode);
            Assert.Equal(2, Names(page).Length);
            Assert.Equal(HttpStatusCode.NoContent, Page(sup, "?" + Filter("{\"title\": \"nothing like it\"}"), "0-1").StatusCode);
            Assert.Equal(HttpStatusCode.NotAcceptable, Page(sup, "", "5-6").StatusCode);
        }

        [Theory]
        [MemberData(nameof(Instances))]
        public void FilterRules(string url)
        {
            var sup = SignIn(url);
            Func<string, string[]> names = json => Names(Page(sup, "?sorting=created:1&" + Filter(json), "0-9"));
            Assert.Equal(new[] { "alerts-daily", "alerts-weekly" }, names("{\"title\": \"ALERTS\"}"));     // substring, any case
            // "banka" matches BankA, so org client comparison ignores case.
            Assert.Equal(new[] { "alerts-daily", "processes" }, names("{\"orgClient\": \"banka\"}"));
            // created accepts "from:to" with either end open. ":2024-02-01" keeps only
            // alerts-daily.
            Assert.Equal(new[] { "alerts-weekly", "processes" }, names("{\"created\": \"2024-02-01:2024-12-31\"}"));
            Assert.Equal(new[] { "alerts-daily" }, names("{\"created\": \":2024-02-01\"}"));
            Assert.Equal(new[] { "alerts-weekly", "processes" }, names("{\"created\": \"2024-03-05:\"}"));  // bounds included
            Assert.Equal(new[] { "alerts-weekly" }, names("{\"orgClient\": [\"BankB\", \"BankC\"]}"));    // one of the array
            Assert.Equal(new[] { "alerts-daily" }, names("{\"title\": \"alerts\", \"orgClient\": [\"BankA\"]}"));  // every rule
            Assert.Empty(names("{\"owner\": \"sup\"}"));                                                   // a field the objects lack
        }

        [Theory]
        [MemberData(nameof(Instances))]
        public void ItemUpdatesSurviveResetForTheTypesSavedBack(string url)
        {
            var sup = SignIn(url);
            Assert.Equal("Weekly alerts", (string)JObject.Parse(sup.GetAsync("api/v1/objects/dashboard/alerts-weekly").Result.Body())["title"]);

            string note = Guid.NewGuid().ToString("N");
            // The response still carries P1's name, so a PUT with only note merges into the stored
            // object rather than replacing it.
            var updated = sup.PutAsync("api/v1/objects/process/P1", Api.Json(new { note = note })).Result;
            Assert.Equal(HttpStatusCode.OK, updated.StatusCode);
            Assert.Equal("KYC review ACME Ltd", (string)JObject.Parse(updated.Body())["name"]);
            sup.PutAsync("api/v1/objects/dashboard/processes", Api.Json(new { title = "Changed" })).Result.EnsureSuccessStatusCode();

            // A plain user gets 401 from reset. After sup's reset, P1's note survives but the
            // dashboard title returns to "Open processes": process changes are saved back and
            // dashboard changes are not.
            Assert.Equal(HttpStatusCode.Unauthorized, Plain(url)[0].GetAsync("api/v1/reset").Result.StatusCode);
            Assert.Equal(HttpStatusCode.OK, sup.GetAsync("api/v1/reset").Result.StatusCode);
            Assert.Equal(note, (string)JObject.Parse(sup.GetAsync("api/v1/objects/process/P1").Result.Body())["note"]);
            Assert.Equal("Open processes", (string)JObject.Parse(sup.GetAsync("api/v1/objects/dashboard/processes").Result.Body())["title"]);
        }

        [Theory]
        [MemberData(nameof(Instances))]
        public void UpdatesByFilterAndInGeneral(string url)
        {
            var sup = SignIn(url);
            string mark = Guid.NewGuid().ToString("N");
            // A PUT on the collection with filter and changes updates every match. Only
            // alerts-weekly belongs to BankB, so only it receives the mark.
            sup.PutAsync("api/v1/objects/dashboard", Api.Json(new { filter = new { orgClient = "BankB" }, changes = new { mark = mark } })).Result.EnsureSuccessStatusCode();
            Assert.Equal(new[] { "alerts-weekly" }, Names(Page(sup, "?" + Filter("{\"mark\": \"" + mark + "\"}"), "0-9")));

            Func<string, string, HttpResponseMessage> general = (date, status) => sup.PutAsync("api/v1/objects_general/process", Api.Json(new
            {
                ids = new[] { "P2" },
                update_dates = new[] { date },
                comments = new[] { new { id = "P2", comment = new { text = status } } },
                changes = new[] { new { id = "P2", changes = new { status = status } } }
            })).Result;
            // The second call's update date is earlier than the first's and is refused, so status
            // and the last comment stay as the first call set them.
            Assert.Equal(HttpStatusCode.OK, general("2024-05-02 09:30:00", "review").StatusCode);
            Assert.False(general("2024-01-01 00:00:00", "stale").IsSuccessStatusCode);
            var p2 = JObject.Parse(sup.GetAsync("api/v1/objects/process/P2").Result.Body());
            Assert.Equal("review", (string)p2["status"]);
            Assert.Equal("review", (string)p2["comments"].Last["text"]);
        }

        [Theory]
        [MemberData(nameof(Instances))]
        public void CreateAndDeleteKeepToVisibility(string url)
        {
            var plain = Plain(url);
            // plain[0] creates an unshared BankA report that it owns and gets back 201 with the
            // new id.
            var created = plain[0].PostAsync("api/v1/objects/pivot-report", Api.Json(new { name = "mine", orgClient = "BankA", user = new { username = Username(url, 0) } })).Result;
            Assert.Equal(HttpStatusCode.Created, created.StatusCode);
            string id = (string)JObject.Parse(created.Body())["id"];
            Assert.Equal(HttpStatusCode.OK, plain[0].GetAsync("api/v1/objects/pivot-report/" + id).Result.StatusCode);

            // plain[1], also in BankA, sees the shared R1 but not R2 and not the new report, and
            // cannot delete that report.
            var seen = JArray.Parse(plain[1].GetAsync("api/v1/objects/pivot-report").Result.Body()).Select(o => (string)o["id"]).ToArray();
            Assert.Contains("R1", seen);          // shared in BankA
            Assert.DoesNotContain("R2", seen);
            Assert.DoesNotContain(id, seen);
            Assert.False(Send(plain[1], HttpMethod.Delete, "api/v1/objects/pivot-report", Api.Json(new { ids = new[] { id } })).IsSuccessStatusCode);
            Assert.Equal(HttpStatusCode.OK, plain[0].GetAsync("api/v1/objects/pivot-report/" + id).Result.StatusCode);

            // The owner can delete it; afterwards the report can no longer be fetched.
            Assert.Equal(HttpStatusCode.OK, Send(plain[0], HttpMethod.Delete, "api/v1/objects/pivot-report", Api.Json(new { ids = new[] { id } })).StatusCode);
            Assert.False(plain[0].GetAsync("api/v1/objects/pivot-report/" + id).Result.IsSuccessStatusCode);
            Assert.Equal(HttpStatusCode.OK, SignIn(url).GetAsync("api/v1/objects/pivot-report/R2").Result.StatusCode);  // not theirs to see

            // Runs only against the AV_FILES_URL instance: a shared graph is readable by plain[1]
            // in BankA but not by a new BankB user.
            if (url != Api.Url)
            {
                // FileDataService: a shared graph is seen in its own org client only
                created = plain[0].PostAsync("api/v1/objects/graph", Api.Json(new { name = "shared", shared = true, orgClient = "BankA", user = new { username = Username(url, 0) } })).Result;
                id = (string)JObject.Parse(created.Body())["id"];
                string other = "fileother" + Guid.NewGuid().ToString("N").Substring(0, 8);
                Api.CreateUser(other, "Plain-pass1", new[] { "user" }, new[] { "BankB" }, url);
                Assert.Equal(HttpStatusCode.OK, plain[1].GetAsync("api/v1/objects/graph/" + id).Result.StatusCode);
                Assert.False(SignIn(url, other, "Plain-pass1").GetAsync("api/v1/objects/graph/" + id).Result.IsSuccessStatusCode);
            }
        }

        [Theory]
        [MemberData(nameof(Instances))]
        public void CommentsFilesAndInquiries(string url)
        {
            var sup = SignIn(url);
            // A JSON comment is answered 201 with an id. The next post sends the comment as
            // multipart, with the JSON in the comment field.
            var comment = sup.PostAsync("api/v1/objects/process/P1/comments", Api.Json(new { text = "plain" })).Result;
            Assert.Equal(HttpStatusCode.Created, comment.StatusCode);
            Assert.NotNull(JObject.Parse(comment.Body())["id"]);

            comment = sup.PostAsync("api/v1/objects/process/P1/comments", Files("{\"text\": \"with files\"}", "alpha", "beta")).Result;
            var body = JObject.Parse(comment.Body());
            // Each attachment path can be downloaded with the same client, and the bodies are
            // compared after sorting.
            var paths = body["attachments"].Select(a => (string)a["path"]).ToArray();
            Assert.Equal(2, paths.Length);
            var downloads = paths.Select(p => sup.GetAsync(p).Result).ToArray();
            Assert.Equal(new[] { "alpha", "beta" }, downloads.Select(d => d.Body()).OrderBy(t => t));
            // offered under the uploaded name, without the saved file's numeric prefix (negative under Mono)
            Assert.Equal(new[] { "note0.txt", "note1.txt" }, downloads.Select(d => d.Content.Headers.ContentDisposition.FileName.Trim('"')).OrderBy(t => t));

            // A PUT to an existing comment adds attachments: the two from before plus gamma makes
            // 3.
            var added = Send(sup, HttpMethod.Put, "api/v1/objects/process/P1/comments/" + body["id"], Files(null, "gamma"));
            Assert.Equal(HttpStatusCode.Created, added.StatusCode);
            Assert.Equal(3, JObject.Parse(added.Body())["attachments"].Count());

            var inquiry = sup.PostAsync("api/v1/objects/process/P1/inquiries", Api.Json(new { text = "why" })).Result;
            Assert.Equal(HttpStatusCode.Created, inquiry.StatusCode);
            // The response key is spelled "inquires" exactly as the API returns it.
            Assert.Equal("why", (string)JObject.Parse(inquiry.Body())["inquires"].Last["text"]);
        }

        [Theory]
        [MemberData(nameof(Instances))]
        public void ExportsCsv(string url)
        {
            var sup = SignIn(url);
            var csv = sup.GetAsync("api/v1/export/dashboard").Result;
            Assert.Equal(HttpStatusCode.OK, csv.StatusCode);
            Assert.Equal("dashboard.csv", csv.Content.Headers.ContentDisposition.FileName.Trim('"'));
            // Both line-ending styles are accepted. The header plus one line per dashboard gives
            // 4.
            var lines = csv.Body().Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries);
            Assert.Equal(4, lines.Length);
            // Separated by semicolons, with array values flattened into indexed columns such as
            // tags[0] and tags[1].
            Assert.Superset(new HashSet<string> { "name", "title", "created", "orgClient", "tags[0]", "tags[1]" }, new HashSet<string>(lines[0].Split(';')));

            // The POST body filter on "weekly" leaves the header and one row, whose first fields
            // are name and title.
            lines = sup.PostAsync("api/v1/export/dashboard", Api.Json(new { filter = "{\"title\": \"weekly\"}" })).Result.Body().Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries);
            Assert.Equal(2, lines.Length);
            Assert.StartsWith("alerts-weekly;Weekly alerts;", lines[1]);
            // A GET export whose filter matches nothing is answered 404, not with an empty CSV.
            Assert.Equal(HttpStatusCode.NotFound, sup.GetAsync("api/v1/export/dashboard?" + Filter("{\"title\": \"nothing like it\"}")).Result.StatusCode);
        }
    }
}
