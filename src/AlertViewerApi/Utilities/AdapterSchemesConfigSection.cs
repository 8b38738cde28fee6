/*
 * Defines a configuration section whose unnamed default collection holds <scheme> elements, each
 * with a required template and value, which SchemeAdapter reads to map scheme templates to
 * prefixes.
 */
using System.Configuration;

namespace AlertViewerApi.Utilities
{
    public class AdapterSchemesConfigSection : ConfigurationSection
    {
        /// <summary>
        /// The empty property name together with IsDefaultCollection lets &lt;scheme&gt; elements
        /// sit directly inside the section tag, with no wrapping collection element.
        /// </summary>
        [ConfigurationProperty("", IsDefaultCollection = true)]
        public AdapterSchemesCollection schemesCollection
        {
            get
            {
                return (AdapterSchemesCollection)base[""];
            }
        }
    }

    [ConfigurationCollection(typeof(AdapterSchemes), AddItemName = "scheme")]
    public class AdapterSchemesCollection : ConfigurationElementCollection
    {
        protected override ConfigurationElement CreateNewElement()
        {
            return new AdapterSchemes();
        }

        /// <summary>
        /// Elements are keyed by Template, so the template string identifies each scheme within the
        /// collection; a null element is rejected before the cast.
        /// </summary>
        protected override object GetElementKey(ConfigurationElement element)
        {
            if (element == null)
            {
                throw new System.ArgumentNullException("element");
            }
            return ((AdapterSchemes)element).Template;
        }
    }

    public class AdapterSchemes : ConfigurationElement
    {
        [ConfigurationProperty("template", IsRequired = true, IsKey=true)]
        public string Template
        {
            get
            {
                return (string)this["template"];
            }
        }

        [ConfigurationProperty("value", IsRequired = true, IsKey = false)]
        public string Value
        {
            get
            {
                return (string)this["value"];
            }
        }
    }
}
