/*
 * Data shape for a details panel: a title, optional numeric and display identifiers, an optional
 * instance count, an advanced-editing flag, and the list of properties shown.
 */
using System.Collections.Generic;
namespace Assemble.Public.Data.Details
{
    public class Details
    {
        public string Title { get; set; }
        public long? Id { get; set; }
        public string DisplayId { get; set; }
        public string IdLabel { get; set; }
        public int? NumberInstances { get; set; }
        public bool HasAdvancedEditing { get; set; }
        public List<DetailsProperty> Properties { get; set; }
    }
}
