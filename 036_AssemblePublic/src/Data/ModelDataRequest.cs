/*
 * Request for model data: the properties to return and the version ids to read.
 */
using Assemble.Public.Data.Projects;
using System.Collections.Generic;

namespace Assemble.Public.Data
{
    public class ModelDataRequest
    {
        public List<Property> Properties { get; set; }

        public List<int> SelectedVersions { get; set; }
    }
}
