using Newtonsoft.Json.Linq;
using System.Collections.Generic;

namespace AlertViewerApi.Utilities
{
    // First object of the type named by a fetch spec's "external_config_object" (or an updater's):
    // "external" holds the status mappings (fetch_mapping, updater_mapping, ...), "adapterSchemes" overrides
    // the adapterSchemes section of Web.config for SchemeAdapter.
    public class externalConfigData
    {
        public JObject external;
        public Dictionary<string, string> adapterSchemes;
    }
}
