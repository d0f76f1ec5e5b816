/*
 * Declares the "text" property type, persisted as a string of length 100.
 */
using Assemble.Domain.Interfaces;

namespace Assemble.Domain.BusinessObjects.ProjectAssembleProperties
{
    [PersistenceDescriptor("text", PersistenceDataTypes.String, 100)]
    public class Text : ProjectAssembleProperty
    { }

}
