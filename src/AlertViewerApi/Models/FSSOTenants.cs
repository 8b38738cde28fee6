/*
 * Holds one tenant entry that Json.NET fills from the realm, issuerUrl and fetchKeyUrl keys.
 */
using Newtonsoft.Json;
using System.Web;

namespace AlertViewerApi.Models
{
    public class FSSOTenants
    {
        [JsonProperty("realm")]
        public string Realm { get; set; }

        [JsonProperty("issuerUrl")]
        public string TokenIssuerUrl { get; set; }

        [JsonProperty("fetchKeyUrl")]
        public string FetchKeyUrl { get; set; }
    }
}
