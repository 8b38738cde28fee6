/*
 * Checks the alert pivot in two ways: through the HTTP endpoint over the seeded alerts, as the
 * superuser and as a newly created plain user, and directly through PivotService.writePivot on the
 * fixed five-record array Five. Data parses the CSV response into rows of cells, and Total adds up
 * one named column of it. Pivot renders Five under a fixed culture and replaces CRLF with '|' so
 * that expected tables can be written inline in the test attributes.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using AlertViewerApi.Utilities;
using Newtonsoft.Json.Linq;
using Xunit;

namespace AlertViewerApi.Tests
{
    public class PivotTests
    {
        // GET /api/v1/pivots/alerts/data over the seeded alerts (App_Data/sql/common_storage.alerts.sql):
        // BankA has five, BankB one; priorities BankA 9, BankB 2. A plain user of BankA sees fewer: subtype online only,
        // their own or unassigned (other tests assign alerts, so the count is compared with their objects list).
        static string[][] Data(HttpClient client, string query)
        {
            var response = client.GetAsync("api/v1/pivots/alerts/data?" + query).Result;
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            // Lines are split on CRLF, and RemoveEmptyEntries drops the empty piece after the
            // final line break; cells are split on plain commas, so a value that contains a comma
            // would be split apart.
            return response.Body().Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries).Select(l => l.Split(',')).ToArray();
        }

        static double Total(string[][] csv, string column)
        {
            int i = Array.IndexOf(csv[0], column);
            // The header row gives the column index; empty cells count as 0, and InvariantCulture
            // keeps "4.5" parsing the same whatever the thread's culture.
            return csv.Skip(1).Sum(l => l[i] == "" ? 0 : double.Parse(l[i], CultureInfo.InvariantCulture));
        }

        [Fact]
        public void CountsPerStatusAndOrgClientAsTheGrantorAllows()
        {
            var sup = Api.Client(Api.SignIn());
            Assert.Equal("alerts", (string)JArray.Parse(sup.GetAsync("api/v1/pivots").Result.Body())[0]["name"]);
            // The header row is the row field's name followed by one column per org client found.
            var all = Data(sup, "func=count&rows=status&cols=orgClient");
            Assert.Equal(new[] { "status", "BankA", "BankB" }, all[0]);
            Assert.Equal(5, Total(all, "BankA"));
            Assert.Equal(1, Total(all, "BankB"));

            string name = "pv" + Guid.NewGuid().ToString("N").Substring(0, 8);
            string id = Api.CreateUser(name, "Passw0rd!pv", new[] { "user" }, new[] { "BankA" });
            // Limiting the new user to subtype "online" narrows what their pivot counts.
            sup.PutAsync("api/v1/users/" + id + "/subtypes", Api.Json(new { subtypes = new[] { "online" } })).Result.EnsureSuccessStatusCode();
            var plain = Api.Client(Api.SignIn(name, "Passw0rd!pv"));
            var mine = Data(plain, "func=count&rows=status&cols=orgClient");
            Assert.Equal(new[] { "status", "BankA" }, mine[0]);
            // The plain user sees at least one but not all five BankA alerts.
            Assert.InRange(Total(mine, "BankA"), 1, 4);
            Assert.Equal(JArray.Parse(plain.GetAsync("api/v1/objects/alert").Result.Body()).Count, Total(mine, "BankA"));

            // A pivot with neither rows nor cols is a 400, and an unknown pivot name is a 404.
            Assert.Equal(HttpStatusCode.BadRequest, sup.GetAsync("api/v1/pivots/alerts/data?func=count").Result.StatusCode);
            Assert.Equal(HttpStatusCode.NotFound, sup.GetAsync("api/v1/pivots/nothing/data?func=count&rows=status").Result.StatusCode);
        }

        [Fact]
        public void ScaledSumsPerOrgClient()
        {
            var csv = Data(Api.Client(Api.SignIn()), "func=sum&rows=orgClient&measure=priority&scale=0.5");
            // Priority sums are scaled by 0.5: BankA 9 becomes 4.5 and BankB 2 becomes 1, and a
            // whole result prints without a decimal part.
            Assert.Equal("orgClient,sum|BankA,4.5|BankB,1", string.Join("|", csv.Select(l => string.Join(",", l))));
        }

        /// <summary>
        /// The last record has no amount: it counts toward "count" but adds nothing to the other
        /// functions, which is why closed/B is an empty cell in every non-count row below.
        /// </summary>
        static readonly JArray Five = JArray.Parse(@"[
            { status: 'open', orgClient: 'A', amount: 10 }, { status: 'open', orgClient: 'B', amount: 20 },
            { status: 'open', orgClient: 'A', amount: 30 }, { status: 'closed', orgClient: 'A', amount: 5 },
            { status: 'closed', orgClient: 'B' } ]");

        static string Pivot(string func, string[] rows, string[] cols, float scale = 1)
        {
            // en-GB is set so that numbers print with '.' as the decimal separator; the setting
            // stays on the test thread after the call.
            Thread.CurrentThread.CurrentCulture = CultureInfo.CreateSpecificCulture("en-GB");
            var writer = new StringWriter();
            PivotService.writePivot(writer, Five.ToList(), func, rows, cols, "amount", scale);
            return writer.ToString().Replace("\r\n", "|");
        }

        /// <summary>
        /// Worked for open/A (amounts 10 and 30): count 2, sum 40, avg 20, min 10, max 30, and sum
        /// at scale 0.5 gives 20. Rows come out as closed before open, and the trailing '|' is the
        /// final CRLF.
        /// </summary>
        [Theory]
        [InlineData("count", 1, "status,A,B|closed,1,1|open,2,1|")]
        [InlineData("sum", 1, "status,A,B|closed,5,|open,40,20|")]
        [InlineData("sum", 0.5, "status,A,B|closed,2.5,|open,20,10|")]
        [InlineData("avg", 1, "status,A,B|closed,5,|open,20,20|")]
        [InlineData("min", 1, "status,A,B|closed,5,|open,10,20|")]
        [InlineData("max", 1, "status,A,B|closed,5,|open,30,20|")]
        public void GroupsByRowsAndColumnsAndAppliesFunc(string func, float scale, string csv)
        {
            Assert.Equal(csv, Pivot(func, new[] { "status" }, new[] { "orgClient" }, scale));
        }

        [Fact]
        public void OneSideOnlyAndCombinedColumns()
        {
            // With no columns, each row gets a single value column named after the function.
            Assert.Equal("status,count|closed,2|open,3|", Pivot("count", new[] { "status" }, new string[0]));
            // With no rows, there is no row-label column and only one data line; several column
            // fields are combined into "orgClient / status" headings.
            Assert.Equal("A / closed,A / open,B / closed,B / open|1,2,1,1|", Pivot("count", new string[0], new[] { "orgClient", "status" }));
        }
    }
}
