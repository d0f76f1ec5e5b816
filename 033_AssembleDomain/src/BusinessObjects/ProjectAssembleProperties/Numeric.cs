using Assemble.Domain.Interfaces;

namespace Assemble.Domain.BusinessObjects.ProjectAssembleProperties
{
    /// <summary>
    /// Float column with no lookup values offered.
    /// </summary>
    [PersistenceDescriptor("numeric", PersistenceDataTypes.Float, 100)]
    public class Numeric : ProjectAssembleProperty
    {
        public override bool HasLookupValues => false;
    }
}
