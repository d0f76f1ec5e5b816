/*
 * Declares the "DataTreeDescription" property type, a 50-length string with no lookup values.
 */
using Assemble.Domain.Interfaces;

namespace Assemble.Domain.BusinessObjects.ProjectAssembleProperties
{
    [PersistenceDescriptor("DataTreeDescription", PersistenceDataTypes.String, 50)]
    public class DataTreeDescription : ProjectAssembleProperty
    {
        public override bool HasLookupValues => false;
    }
}
