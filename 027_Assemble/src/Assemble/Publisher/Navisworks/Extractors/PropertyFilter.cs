using System.Collections.Generic;

namespace Assemble.Publisher.Navisworks.Extractors
{
    /// <summary>
    /// Determines how properties are extracted from various files. SourceFile -> properties. 
    /// </summary>
    public class PropertyFilter
    {

        public string Category { get; set; }

        /// <summary>
        /// Matched against property display names; null excludes nothing.
        /// </summary>
        public IEnumerable<string> PropertiesToExclude { get; set; }

        /// <summary>
        /// Defaults to true, so a filter built only to exclude properties still keeps its category.
        /// </summary>
        public bool IncludeCategory { get; set; } = true;

        /// <summary>
        /// Excludes an entire category from extraction.
        /// </summary>
        public static PropertyFilter ExludeCategory(string categoryName)
        {
            var filter = new PropertyFilter
            {
                Category = categoryName,
                IncludeCategory = false
            };
            return filter;
        }


    }
}
