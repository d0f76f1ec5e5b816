/*
 * Declares read-only queries for property types with metadata and for property type options, each
 * with a Task-returning twin.
 */
using Assemble.Domain.Entities;
using Assemble.Public.Data;
using AssemblePropertyType = Assemble.Public.Data.AssemblePropertyType;

namespace FenleNo.Interfaces;

public interface IPropertyTypeService
{
    IEnumerable<AssemblePropertyType> FindAllWithMetadata();
    Task<IEnumerable<AssemblePropertyType>> FindAllWithMetadataAsync();
    IEnumerable<PropertyTypeOption> GetPropertyTypeOptions();
    Task<IEnumerable<PropertyTypeOption>> GetPropertyTypeOptionsAsync();
}
