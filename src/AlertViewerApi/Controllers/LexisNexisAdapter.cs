using GlobalLoggerNs;
using Newtonsoft.Json.Linq;
using System;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using System.Web;
using System.Web.Configuration;

namespace AlertViewerApi.Controllers
{
    // Sends search texts to the LexisNexis screening service with the credentials of one key
    // ("default" or an org client) from config_lexisnexis.json: { "<key>": { "url", "username", "password" } }
    // (without "url" the setting lexis-nexis-url is the address); a key without an entry of its own takes "default".
    // For "default" the legacy settings lexis-nexis-url, -username and -password win when lexis-nexis-username is set.
    public class LexisNexisAdapter
    {
        private string url;
        private HttpClient client;

        public LexisNexisAdapter(string key)
        {
            string username, password;
            if (key == "default" && WebConfigurationManager.AppSettings["lexis-nexis-username"] != null)
            {
                url = WebConfigurationManager.AppSettings["lexis-nexis-url"];
                username = WebConfigurationManager.AppSettings["lexis-nexis-username"];
                password = WebConfigurationManager.AppSettings["lexis-nexis-password"];
            }
            else
            {
                string basePath = WebConfigurationManager.AppSettings["base-path"];
                string path = HttpContext.Current.Server.MapPath("~/" + basePath + "/config_lexisnexis.json");
                JObject config = JObject.Parse(File.ReadAllText(path));
                JToken entry = config[key] ?? config["default"];
                if (entry == null)
                {
                    throw new InvalidOperationException("No LexisNexis configuration for " + key);
                }
                url = (string)entry["url"] ?? WebConfigurationManager.AppSettings["lexis-nexis-url"];
                username = (string)entry["username"];
                password = (string)entry["password"];
            }
            GlobalLogger.log("LexisNexis adapter for " + key + ": " + url + " as " + username, GlobalLogger.LOG_INFO, this);
            client = new HttpClient();
            client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic",
                Convert.ToBase64String(Encoding.UTF8.GetBytes(username + ":" + password)));
        }

        public Task<HttpResponseMessage> getRequest(string text)
        {
            return client.GetAsync(url + "?text=" + Uri.EscapeDataString(text ?? ""));
        }

        public Task<HttpResponseMessage> getBase64Request(string text)
        {
            string base64 = text.Replace('-', '+').Replace('_', '/');
            base64 = base64.PadRight(base64.Length + (4 - base64.Length % 4) % 4, '=');
            return getRequest(Encoding.UTF8.GetString(Convert.FromBase64String(base64)));
        }
    }
}
