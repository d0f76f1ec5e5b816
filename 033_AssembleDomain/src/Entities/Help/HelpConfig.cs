using System.Collections.Generic;

namespace Assemble.Domain.Entities.Help
{
    /// <summary>
    /// The configuration of Help information to display, mapped to an XML file.
    /// </summary>
    public class HelpConfig
    {
        /// <summary>
        /// Basic CTor.
        /// </summary>
        public HelpConfig()
        {
            // Starts as an empty list so that an XML mapping with no items, or code adding items,
            // never meets a null collection. BaseHelpUrl is substituted into each HelpItem.Url,
            // and DefaultHelpUrl serves paths that match no PathRegEx.
            this.HelpItems = new List<HelpItem>();
        }

        /// <summary>
        /// Gets or sets the base help URL, which is replaced in the HelpItem.Url string key.
        /// </summary>
        public string BaseHelpUrl { get; set; }

        /// <summary>
        /// Gets or sets the base application URL, which is replaced in the requested URL.
        /// </summary>
        public string BaseApplicationUrl { get; set; }

        /// <summary>
        /// Gets or sets the default help URL, where no match to paths in HelpItems
        /// </summary>
        public string DefaultHelpUrl { get; set; }

        /// <summary>
        /// Gets or sets the knowledge URL.
        /// </summary>
        public string ADSKKnowledgeUrl { get; set; }

        /// <summary>
        /// Gets or sets the knowledge forum URL
        /// </summary>
        public string ADSKKnowledgeForumUrl { get; set; }

        /// <summary>
        /// Gets or sets the help items.
        /// </summary>
        public List<HelpItem> HelpItems { get; set; }
    }

    /// <summary>
    /// The configuration of Help URLs to display, mapped to an XML file.
    /// </summary>
    public class HelpItem
    {
        /// <summary>
        /// Gets or sets the key.
        /// </summary>
        public string Key { get; set; }

        /// <summary>
        /// Gets or sets the path regular expression to test against application URL.
        /// </summary>
        public string PathRegEx { get; set; }

        /// <summary>
        /// Gets or sets the URL string key to per matching.
        /// </summary>
        public string Url { get; set; }
    }
}
