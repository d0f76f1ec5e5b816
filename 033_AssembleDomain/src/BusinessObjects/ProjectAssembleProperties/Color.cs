/*
 * Declares the "color" property type, persisted as a string of length 50.
 */
using Assemble.Domain.Interfaces;

namespace Assemble.Domain.BusinessObjects.ProjectAssembleProperties
{
    [PersistenceDescriptor("color", PersistenceDataTypes.String, 50)]
    public class Color : ProjectAssembleProperty
    { }

}
