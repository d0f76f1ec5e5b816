/*
 * Pairs a project property with the list of its lookup values.
 */
using Assemble.Domain.Interfaces;
using System.Collections.Generic;

namespace Assemble.Domain.BusinessObjects.ProjectAssembleProperties
{
    public class ProjectAssemblePropertyLookupValues
    {
        public IProjectAssembleProperty Property { get; set; }
        public List<object> Values { get; set; }
    }
}
