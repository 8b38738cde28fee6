using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using AlertViewerApi.Utilities;
using Newtonsoft.Json.Linq;
using Xunit;

namespace AlertViewerApi.Tests
{
    public class PivotTests
    {
        static readonly JArray Five = JArray.Parse(@"[
            { status: 'open', orgClient: 'A', amount: 10 }, { status: 'open', orgClient: 'B', amount: 20 },
            { status: 'open', orgClient: 'A', amount: 30 }, { status: 'closed', orgClient: 'A', amount: 5 },
            { status: 'closed', orgClient: 'B' } ]");

        static string Pivot(string func, string[] rows, string[] cols, float scale = 1)
        {
            Thread.CurrentThread.CurrentCulture = CultureInfo.CreateSpecificCulture("en-GB");
            var writer = new StringWriter();
            PivotService.writePivot(writer, Five.ToList(), func, rows, cols, "amount", scale);
            return writer.ToString().Replace("\r\n", "|");
        }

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
            Assert.Equal("status,count|closed,2|open,3|", Pivot("count", new[] { "status" }, new string[0]));
            Assert.Equal("A / closed,A / open,B / closed,B / open|1,2,1,1|", Pivot("count", new string[0], new[] { "orgClient", "status" }));
        }
    }
}
