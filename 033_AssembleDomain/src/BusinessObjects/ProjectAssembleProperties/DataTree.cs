/*
 * Declares the "DataTree" property type, a 50-length string with no lookup values.
 */
using Assemble.Domain.Interfaces;

namespace Assemble.Domain.BusinessObjects.ProjectAssembleProperties
{
    [PersistenceDescriptor("DataTree", PersistenceDataTypes.String, 50)]
    public class DataTree : ProjectAssembleProperty
    {
        public override bool HasLookupValues => false;
    }
}
