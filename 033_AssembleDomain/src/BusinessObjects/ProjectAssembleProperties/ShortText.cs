/*
 * Declares the "shortText" property type, persisted as a string of length 50.
 */
using Assemble.Domain.Interfaces;

namespace Assemble.Domain.BusinessObjects.ProjectAssembleProperties
{
    [PersistenceDescriptor("shortText", PersistenceDataTypes.String, 50)]
    public class ShortText : ProjectAssembleProperty
    { }
}
