/*
 * Describes how a property is stored: a type name, a persistence data type and a length, plus that
 * type's names in metadata and in SQL. IsMatch tests a type name against the descriptor.
 */
using Assemble.Domain.BusinessObjects;
using Assemble.Domain.Entities;
using System.ComponentModel.DataAnnotations.Schema;

namespace Assemble.Domain.Interfaces
{
    public interface IProjectAssemblePropertyPersistenceDescriptor
    {
        string TypeName { get; }
        BusinessObjects.ProjectAssembleProperties.PersistenceDataTypes PersistenceDataType { get; }
        int Length { get; }

        bool IsMatch(string typeName);

        string MetadataPersistenceDataTypeName { get; }
        string SqlPersistenceDataTypeName { get; }
    }
}
