/*
 * Replaces scheme placeholders in SQL text with configured prefixes. For each configured template,
 * every occurrence of {TEMPLATE_SCHEME} (template upper-cased, matched case-sensitively) becomes
 * the value plus a dot, or nothing when the value is empty. ecdata.adapterSchemes can override a
 * template's value, and without the section the input is returned unchanged.
 */
using AlertViewerApi.Models.DataContext;
using Newtonsoft.Json.Linq;
using System.Configuration;
using System.Linq;

namespace AlertViewerApi.Utilities
{
    // Настройка схем таблиц в БД.
    public class SchemeAdapter
    {

        public static string adapt(string input, externalConfigData ecdata = null)
        {
            if (ConfigurationManager.GetSection("adapterSchemes") == null)
            {
                return input;
            }
            var schemes = ((AdapterSchemesConfigSection)ConfigurationManager.GetSection("adapterSchemes"));
            var schemes_arr = schemes.schemesCollection.OfType<AdapterSchemes>().ToList();

            foreach (var scheme in schemes_arr)
            {
                string value = scheme.Value;
                if (ecdata != null && ecdata.adapterSchemes != null && ecdata.adapterSchemes.Keys.Contains(scheme.Template))
                {
                    value = ecdata.adapterSchemes[scheme.Template];
                }
                string prefix;
                if (value == "")
                    prefix = "";
                else
                    prefix = value + ".";
                // Split followed by Join replaces all occurrences: template "ns" with value "db1"
                // turns "{NS_SCHEME}t" into "db1.t".
                input = string.Join(prefix, input.Split(
                        new string[] { "{"+scheme.Template.ToUpper()+"_SCHEME}" },
                        System.StringSplitOptions.None)
                    );
            }
            return input;
        }
    }
}
