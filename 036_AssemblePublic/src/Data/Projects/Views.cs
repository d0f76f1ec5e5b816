using Assemble.Public.Data.Variance;
using System.Collections.Generic;

namespace Assemble.Public.Data.Projects
{
    /// <summary>
    /// Class for requesting imports of views from other environments.
    /// </summary>
    public class ImportViewsRequest : PublicDataObject
    {
        /// <summary>
        /// Gets or sets the ids of the Federated Views to import.
        /// </summary>
        public IEnumerable<int> ViewIds { get; set; }

        /// <summary>
        /// Gets or sets the map of source Model ids to destination Model ids.
        /// </summary>
        public IReadOnlyDictionary<int, int> ModelMap { get; set; }
    }

    /// <summary>
    /// Class for importing a Federated View.
    /// </summary>
    public class ImportViewsResponse : PublicObject
    {
        /// <summary>
        /// Gets or sets the imported views.
        /// </summary>
        public List<FederatedView> Views { get; set; }

        /// <summary>
        /// Gets or sets the views from the source project which expected models could not be mapped in the import request
        /// </summary>
        public List<FederatedView> WarningViews { get; set; }

        /// <summary>
        /// Gets or sets the warnings.
        /// </summary>
        public List<string> Warnings { get; set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="ImportViewsResponse"/> class.
        /// </summary>
        public ImportViewsResponse()
        {
            // All three lists start empty, so a response with nothing imported still serializes as
            // empty arrays, not null.
            Views = new List<FederatedView>();
            WarningViews = new List<FederatedView>();
            Warnings = new List<string>();
        }
    }
}
