/*
 * Builds a pivot table as CSV over all objects of one type. getData finds the named datasource in
 * the array read from pivots.json when the singleton is first built, loads every object of that
 * type from the db or file data service, turns each into JSON and hands them to writePivot.
 * writePivot groups the objects into cells by their row and column field values, then writes a
 * header and one record per row key, filling each cell through aggregate.
 */
using AlertViewerApi.Models;
using CsvHelper;
using GlobalLoggerNs;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Web;
using System.Web.Configuration;

namespace AlertViewerApi.Utilities
{
    // Pivot tables over the objects of the active data service. The datasources are listed in
    // <base-path>/pivots.json: each names an object type ("type") and the fields offered as
    // rows, columns and measures.
    public class PivotService
    {
        private static PivotService instance = null;
        private static readonly object instanceLock = new object();

        private JArray datasources;

        public static PivotService getInstance()
        {
            // The lock lets concurrent first calls build only one instance. If the constructor
            // throws, instance stays null and the next call tries again.
            lock (instanceLock)
            {
                if (instance == null)
                {
                    instance = new PivotService();
                }
                return instance;
            }
        }

        private PivotService()
        {
            string basePath = WebConfigurationManager.AppSettings["base-path"];
            // HttpContext.Current is only set on a request thread, so the first getInstance call
            // must come from a request. A base-path of "cfg" gives ~/cfg/pivots.json.
            string path = HttpContext.Current.Server.MapPath("~/" + basePath + "/pivots.json");
            datasources = JArray.Parse(File.ReadAllText(path));
        }

        public JArray getDatasources()
        {
            return datasources;
        }

        private DataService getDataService()
        {
            // Any other value, including a missing setting, selects the file service.
            if (WebConfigurationManager.AppSettings["data-service"] == "db")
            {
                return DbDataService.getInstance();
            }
            return FileDataService.getInstance();
        }

        // Answers the pivot table as CSV, or null when the datasource is unknown.
        public Stream getData(string datasource, string func, string[] rows, string[] cols, string measure, float scale, UserReturnModel user)
        {
            JToken ds = datasources.FirstOrDefault(d => (string)d["name"] == datasource);
            if (ds == null)
            {
                return null;
            }
            string type = (string)ds["type"];
            DataService dataService = getDataService();
            List<JToken> objects = new List<JToken>();
            // The count is read first, and then all objects are fetched as one range from 0 to
            // count - 1. With no objects getList is skipped and only the header row is written.
            int count = dataService.getListLength(user, type, null);
            if (count > 0)
            {
                foreach (object o in dataService.getList(user, type, null, null, 0, count - 1))
                {
                    objects.Add(JToken.FromObject(o));
                }
            }
            GlobalLogger.log($"Pivot {datasource}: {objects.Count} objects of {type}, {func}({measure}) by [{string.Join(",", rows)}] x [{string.Join(",", cols)}]", GlobalLogger.LOG_INFO, this);

            MemoryStream output = new MemoryStream();
            StreamWriter writer = new StreamWriter(output, new UTF8Encoding(false));
            writePivot(writer, objects, func, rows, cols, measure, scale);
            // Flush moves the buffered text into the stream, and the position is rewound so the
            // caller reads from the start. The writer is not disposed because disposing it would
            // close the returned stream.
            writer.Flush();
            output.Position = 0;
            return output;
        }

        // Groups the objects by the row and column fields and writes one line per row-value
        // combination with one column per column-value combination; numbers in the current culture.
        public static void writePivot(TextWriter writer, List<JToken> objects, string func, string[] rows, string[] cols, string measure, float scale)
        {
            if (!new[] { "count", "sum", "avg", "min", "max" }.Contains(func))
            {
                throw new ArgumentException("Unknown pivot function: " + func);
            }
            var cells = new Dictionary<string, List<JToken>>();
            // Sorting the joined keys ordinally fixes the row and column order, so "10" comes
            // before "9".
            var rowKeys = new SortedDictionary<string, string[]>(StringComparer.Ordinal);
            var colKeys = new SortedDictionary<string, string[]>(StringComparer.Ordinal);
            foreach (JToken obj in objects)
            {
                string[] rv = rows.Select(f => fieldValue(obj, f)).ToArray();
                string[] cv = cols.Select(f => fieldValue(obj, f)).ToArray();
                // Field values are joined with control characters unlikely to occur in data, so
                // different value lists give different keys. A cell key is the row key and the
                // column key joined by another such character.
                string rk = string.Join("\u001f", rv);
                string ck = string.Join("\u001f", cv);
                rowKeys[rk] = rv;
                colKeys[ck] = cv;
                string key = rk + "\u001e" + ck;
                if (!cells.ContainsKey(key))
                {
                    cells[key] = new List<JToken>();
                }
                cells[key].Add(obj);
            }

            CsvWriter csv = new CsvWriter(writer);
            foreach (string f in rows)
            {
                csv.WriteField(f);
            }
            foreach (string[] cv in colKeys.Values)
            {
                // With no column fields every object has the column key "", so a single column
                // headed by the function name is written. Otherwise values such as 2020 and Q1
                // give the header "2020 / Q1".
                csv.WriteField(cols.Length == 0 ? func : string.Join(" / ", cv));
            }
            csv.NextRecord();
            foreach (var row in rowKeys)
            {
                foreach (string v in row.Value)
                {
                    csv.WriteField(v);
                }
                foreach (string ck in colKeys.Keys)
                {
                    List<JToken> cell;
                    double? value = cells.TryGetValue(row.Key + "\u001e" + ck, out cell) ? aggregate(cell, func, measure) : null;
                    // A combination with no objects, or with no numeric measure values, gives an
                    // empty field. Scale multiplies counts too, so avg 0.25 with scale 100 is
                    // written as 25, and a culture with a decimal comma writes 2.5 as 2,5.
                    csv.WriteField(value.HasValue ? (value.Value * scale).ToString(CultureInfo.CurrentCulture) : "");
                }
                csv.NextRecord();
            }
            csv.Flush();
        }

        private static string fieldValue(JToken obj, string field)
        {
            JToken t = obj.SelectToken(field);
            if (t == null || t.Type == JTokenType.Null)
            {
                return "";
            }
            // A missing or null field groups under "". Objects and arrays group by their compact
            // JSON text.
            return t is JValue ? Convert.ToString(((JValue)t).Value, CultureInfo.CurrentCulture) : t.ToString(Newtonsoft.Json.Formatting.None);
        }

        private static double? aggregate(List<JToken> cell, string func, string measure)
        {
            if (func == "count")
            {
                return cell.Count;
            }
            List<double> values = new List<double>();
            foreach (JToken obj in cell)
            {
                JToken t = String.IsNullOrEmpty(measure) ? null : obj.SelectToken(measure);
                double d;
                // Only scalar values whose invariant text parses as a number take part: 3, "4.5",
                // "x" and null sum to 7.5. The count function instead counts every object in the
                // cell, with or without a measure.
                if (t is JValue && ((JValue)t).Value != null && double.TryParse(Convert.ToString(((JValue)t).Value, CultureInfo.InvariantCulture), NumberStyles.Float, CultureInfo.InvariantCulture, out d))
                {
                    values.Add(d);
                }
            }
            if (values.Count == 0)
            {
                return null;
            }
            switch (func)
            {
                case "sum":
                    return values.Sum();
                case "avg":
                    return values.Average();
                case "min":
                    return values.Min();
                case "max":
                    return values.Max();
                default:
                    throw new ArgumentException("Unknown pivot function: " + func);
            }
        }
    }
}
