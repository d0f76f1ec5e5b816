/*
 * Declares the "takeoffQuantity" property type, persisted as a string of length 100.
 */
using Assemble.Domain.Interfaces;

namespace Assemble.Domain.BusinessObjects.ProjectAssembleProperties
{
    [PersistenceDescriptor("takeoffQuantity", PersistenceDataTypes.String, 100)]
    public class TakeoffQuantity : ProjectAssembleProperty
    { }
}
