/*
 * Declares the "currency" property type, persisted as a float with length 0.
 */
namespace Assemble.Domain.BusinessObjects.ProjectAssembleProperties
{
    [PersistenceDescriptor("currency", PersistenceDataTypes.Float, 0)]
    public class Currency : ProjectAssembleProperty
    { }
}
