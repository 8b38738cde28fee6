using System;
using System.Web;
using Newtonsoft.Json.Linq;
using AlertViewerApi.Utilities;

namespace Fetchmaps
{
    class FetchMaps
    {
        private JObject statusData = null;   // JObject where all the status data defined in customer_config is stored
        private JObject kundenStatusData = null; // JObject where the kundenStatus data defined in the customer_config available

        /*===================================*/
        /* MSSQL (Date-specific) FORMAT MAPS */
        /*===================================*/

        public static string formatDate(DateTime input)        // input is treated as UTC everywhere
        {
            // Produces 14 digits with no separators, which sort the same as the times they encode.
            return input.ToUniversalTime().ToString("yyyyMMddHHmmss");
        }

        public static string formatDatePretty(DateTime input)   // input is treated as UTC everywhere
        {
            return input.ToString("yyyy.MM.dd HH:mm:ss");
        }

        public static string formatDateSelnonia(DateTime input)
        {
            return input.ToString("dd.MM.yyyy");
        }

        public static string formatDateWithoutTime(DateTime input)
        {
            return input.ToString("yyyy.MM.dd");
        }

        public static string formatUpdateDate(DateTime input)
        {
            return input.ToString("MM/dd/yyyy HH:mm:ss.fff");
        }

        /*====================*/
        /* GENERIC FORMAT MAPS */
        /*====================*/

        public static long formatEpochDate(DateTime input)      // input is treated as UTC everywhere
        {
            DateTime origin = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            // Milliseconds since the Unix epoch. An input of 1.5 s after the origin gives 1500.
            // Unspecified-kind input is treated as local time by ToUniversalTime.
            return Convert.ToInt64((input.ToUniversalTime() - origin).TotalMilliseconds);
        }

        public static object formatActionsCount(object input)
        {
            // A null input throws here. Only DBNull is turned into 0.
            if (input.GetType().Equals(typeof(System.DBNull)))
                return 0;
            return input;
        }

        /*=====================================*/
        /* EXTERNAL CONFIGURATION FORMAT MAPS */
        /*=====================================*/

        private void loadKundenStatusData()
        {
            string configPath = "config_alert_statuses_";
            DbDataService dds = DbDataService.getInstance();
            var tmp = dds.getList(null, configPath, "", "{}", 0, 10, false);
            if (tmp.Length == 0)
            { // It should never happen, but it does look out for fatal errors in here
                throw new Exception(string.Format("External configuration fail: {0}, {1}", "formatKundenStatusCode", configPath));
            }
            // SelectToken returns null when the path is absent. The field then stays null and the
            // config is fetched again on the next call. A non-object value makes the cast throw.
            this.kundenStatusData = (JObject)((JToken)tmp[0]).SelectToken("external.kunden_fetch_mapping");
        }

        /// <summary>
        /// Maps a code through external.kunden_fetch_mapping. DBNull looks up the key "null".
        /// Unmapped codes and codes mapped to an object come back as the code's own text.
        /// </summary>
        public string formatKundenStatusCode(object code)
        {
            // If the statuses are not initialized, do so.
            if (this.kundenStatusData == null)
                this.loadKundenStatusData();

            string val = "";
            if (code.GetType().Equals(typeof(System.DBNull)))
                val = "null";
            else
                val = code.ToString();

            // The lookup runs on the code's ToString text, so 1 and "1" hit the same entry.
            if (kundenStatusData[val] == null)
                return val;
            else if (kundenStatusData[val] is JObject)
                return val;

            return kundenStatusData[val].ToString();
        }

        private void loadStatusData()
        {
            string configPath = "config_alert_statuses_";
            DbDataService dds = DbDataService.getInstance();
            var tmp = dds.getList(null, configPath, "", "{}", 0, 10, false);
            if (tmp.Length == 0)
            { // It should never happen, but it does look out for fatal errors in here
                throw new Exception(string.Format("External configuration fail: {0}, {1}", "formatStatusCode", configPath));
            }
            this.statusData = (JObject)((JToken)tmp[0]).SelectToken("external.fetch_mapping");
        }

        // This function mainly uses the status conversions defined in customer_config under external.fetch_mapping containing the mapping of an alert status to a definable text. This behavior can be complemented by adding further values to the basic format.
        // Example of a simple configuration converting "1" to "new" and "2" to "old":
        // external.fetch_mapping = {"1": "new", "2": "old"}    // will map 1 to "new" and 2 to "old"
        // You can also decide within the map depending on a specific value
        // Currently available are fetchedByUsername and null (passed as 'username' parameter each time those functions are called)
        // Example of an extended configuration that also depends on whether fetchedByUsername exists (not null)
        // external.fetch_mapping = {"1": {"true": "newfetchedbyusername", "false": "new"}, "2": {"true": "oldfetchedbyusername", "false": "old"}}
        public string formatStatusCode(object code, object username)
        {
            // If the statuses are not initialized, do so.
            if (this.statusData == null)
                this.loadStatusData();

            string val = "";
            // Yields "True" or "False", as bool.ToString prints them. Keys in nested mappings must
            // use this exact capitalisation to match.
            string username_string = (username != null && (!username.GetType().Equals(typeof(System.DBNull)))).ToString();
            if (code.GetType().Equals(typeof(System.DBNull)))
                val = "null";
            else
                val = code.ToString();

            // A nested object without a matching "True"/"False" key falls back to the raw code
            // text.
            if (statusData[val] == null)
                return val;
            else if (statusData[val] is JObject)
            {
                if (((JObject)statusData[val])[username_string] != null)
                    return ((JObject)statusData[val])[username_string].ToString();  // Relies on username mapping
                else
                    return val;
            }

            return statusData[val].ToString();
        }

        public string formatMatchStatusCode(object code)
        {
            // A null username always selects the "False" entry of a nested mapping.
            return this.formatStatusCode(code, null);
        }

        public static string pridatroLinkedTo(long? firstId, long? secondId = null)
        {
            if (firstId == null)
                return null;

            // A null secondId formats as empty: (5, null) gives "5~" and (5, 7) gives "5~7".
            return String.Format("{0}~{1}", firstId.Value, secondId);
        }

        public static string tryConvertDob(DateTime input)
        {
            return input.ToString("dd.MM.yyyy");
        }

        public static string makeFullUrl(string addr)
        {
            string output = addr;

            try
            {
                if (addr != null && (addr.StartsWith("http://") || addr.StartsWith("https://")))
                    return addr;    // Already the full URL
                // Outside a request HttpContext.Current is null. The exception is swallowed and
                // addr is returned unchanged.
                output = AlertViewerApi.Controllers.BaseApiController.getFilesEndpointUrl(HttpContext.Current.Request) + "/" + addr;
            }
            catch (Exception) { } // We do not want to cause any errors through this method

            return output;
        }
    }
}
