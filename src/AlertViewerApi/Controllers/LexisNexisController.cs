/*
 * Handles two authorized GET routes that pass the rest of the URL to a cached per-client adapter
 * and return that adapter's HTTP response as-is. Each controller instance reads the JSON config
 * when it is built. obtainAdapter then chooses an adapter key from the signed-in user. Adapters
 * live in a static dictionary that every request shares, and a lock guards it.
 */
using AlertViewerApi.Models;
using GlobalLoggerNs;
using Microsoft.AspNet.Identity;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Web;
using System.Web.Configuration;
using System.Web.Http;

namespace AlertViewerApi.Controllers
{
    public class LexisNexisController : BaseApiController
    {
        private static Dictionary<string, LexisNexisAdapter> adapters = new Dictionary<string, LexisNexisAdapter>();
        /// <summary>
        /// Evaluated once per app domain; any value for the setting, even an empty one, sends every
        /// user to the "default" adapter.
        /// </summary>
        private static bool oldLogic = WebConfigurationManager.AppSettings["lexis-nexis-username"] != null;
        private JToken config;
        private UserReturnModel getUserReturnModel()
        {
            GlobalLogger.log("User: " + HttpContext.Current.GetOwinContext().Request.User.Identity.Name, GlobalLogger.LOG_INFO, this);
            return FindUser(HttpContext.Current.GetOwinContext().Request.User.Identity.GetUserId());
        }

        private static readonly object instanceLock = new object();
        public LexisNexisController()
        {
            string basePath = WebConfigurationManager.AppSettings["base-path"];
            // The file is read again for every request, so a missing or malformed file makes
            // construction throw before any action runs.
            string path = HttpContext.Current.Server.MapPath("~/" + basePath + "/config_lexisnexis.json");
            config = JObject.Parse(File.ReadAllText(path));
        }

        private LexisNexisAdapter obtainAdapter()
        {
            UserReturnModel user = getUserReturnModel();
            // Dictionary is not thread-safe, and the lock also stops two concurrent requests from
            // each creating an adapter for the same key.
            lock (instanceLock)
            {
                if (oldLogic)
                {
                    if (adapters.Keys.Contains("default")) return adapters["default"];
                    else
                    {
                        adapters["default"] = new LexisNexisAdapter("default");
                        return adapters["default"];
                    }
                }
                else
                {
                    if (user.roles.Contains("superuser"))
                    {
                        if (adapters.Keys.Contains("default")) return adapters["default"];
                        else
                        {
                            adapters["default"] = new LexisNexisAdapter("default");
                            return adapters["default"];
                        }
                    }

                    // A user with no superuser role and no org clients is rejected here.
                    if (user.orgClients.Count == 0) throw new System.UnauthorizedAccessException();
                    string client = user.orgClients.First();
                    // The first client that the config resolves as a JSON path wins, otherwise the
                    // first client; e.g. ["a","b"] with only "b" configured gives "b", and with
                    // neither gives "a".
                    foreach (string orgClient in user.orgClients)
                    {
                        if (config.SelectToken(orgClient) != null)
                        {
                            client = orgClient;
                            break;
                        }
                    }
                    if (adapters.Keys.Contains(client)) return adapters[client];
                    else
                    {
                        adapters[client] = new LexisNexisAdapter(client);
                        return adapters[client];
                    }
                }
            }
        }

        /// <summary>
        /// The catch-all parameter lets the text contain slashes.
        /// </summary>
        [HttpGet]
        [Authorize]
        [Route("api/v1/lexisnexis/request/{*text}")]
        public async Task<IHttpActionResult> GetRequest(string text)
        {
            var response = await obtainAdapter().getRequest(text);
            return ResponseMessage(response);
        }

        [HttpGet]
        [Authorize]
        [Route("api/v1/lexisnexis/base64request/{*text}")]
        public async Task<IHttpActionResult> GetBase64Request(string text)
        {
            var response = await obtainAdapter().getBase64Request(text);
            return ResponseMessage(response);
        }
    }
}
