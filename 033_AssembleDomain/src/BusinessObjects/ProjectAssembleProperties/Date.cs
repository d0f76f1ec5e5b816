using Assemble.Domain.Interfaces;

namespace Assemble.Domain.BusinessObjects.ProjectAssembleProperties
{
    /// <summary>
    /// Length 100 is declared for a date type; no lookup values are offered.
    /// </summary>
    [PersistenceDescriptor("date", PersistenceDataTypes.Date, 100)]
    public class Date : ProjectAssembleProperty
    {
        public override bool HasLookupValues => false;
    }

}
