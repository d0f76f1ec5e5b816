/*
 * Describes a project-level property definition. It covers identity and display settings, project,
 * data tree and parent links, a column definition and its type, formatting, source and display
 * units, and a data type.
 */
using Assemble.Domain.BusinessObjects;
using Assemble.Domain.Entities;
using System.ComponentModel.DataAnnotations.Schema;

namespace Assemble.Domain.Interfaces
{
    public interface IProjectAssembleProperty
    {
        int Id { get; set; }
        string Display { get; set; }
        string ColumnName { get; set; }
        int DisplayOrder { get; set; }
        string DisplayGroup { get; set; }
        bool IsHidden { get; set; }
        
        int ProjectId { get; set; }
        int? DataTreeId { get; set; }
        /// <summary>
        /// DataTreeId and ParentId are nullable, so a property can lack either link.
        /// </summary>
        int? ParentId { get; set; }
        ColumnDefinitionType ColumnDefinitionType { get; set; }
        string ColumnDefinition { get; set; }
        bool ShowInEditPanel { get; set; }
        /// <summary>
        /// PersistenceDescriptor and HasLookupValues are the only get-only members.
        /// </summary>
        IProjectAssemblePropertyPersistenceDescriptor PersistenceDescriptor { get; }
        PropertySource Source { get; set; }

        bool HasLookupValues { get; }

        string Format { get; set; }
        string Alignment { get; set; }
        Unit Unit { get; set; }
        Unit SourceUnit { get; set; }
        string DataType { get; set; }
    }
}
