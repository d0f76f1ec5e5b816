/*
 * Base for project properties. Each subclass's persistence details come from its
 * PersistenceDescriptor attribute, so Type and PersistenceDescriptor are recomputed by reflection
 * on each read.
 */
using Assemble.Domain.Entities;
using Assemble.Domain.Interfaces;
using System;

namespace Assemble.Domain.BusinessObjects.ProjectAssembleProperties
{
    /// <summary>
    /// Base class for all model updater properties which are stored
    /// in columns of a table belonging to the same project - there is a
    /// one to one relationship between a property instances and a
    /// column defintion
    /// </summary>
    public abstract class ProjectAssembleProperty : IProjectAssembleProperty
    {
        /// <summary>
        /// Throws when the concrete class has no PersistenceDescriptor attribute.
        /// </summary>
        public string Type => GetPropertyType(this);

        public int Id { get; set; }

        public string Display { get; set; }

        public string ColumnName { get; set; }

        public int DisplayOrder { get; set; }

        public string DisplayGroup { get; set; }

        public bool IsHidden { get; set; }

        public int? DataTreeId { get; set; }

        public int? ParentId { get; set; }

        public ColumnDefinitionType ColumnDefinitionType { get; set; }

        public string ColumnDefinition { get; set; }

        public bool ShowInEditPanel { get; set; }

        public int ProjectId { get; set; }

        public string Format { get; set; }

        public string Alignment { get; set; }

        public Unit Unit { get; set; }

        public Unit SourceUnit { get; set; }

        public virtual string DataType { get; set; }

        /// <summary>
        /// Null when the class does not carry exactly one descriptor.
        /// </summary>
        public IProjectAssemblePropertyPersistenceDescriptor PersistenceDescriptor => GetPeristenceDescriptor(this);
        public PropertySource Source { get; set; }

        /// <summary>
        /// False unless a subclass overrides it; of the subclasses here only TextList returns true.
        /// </summary>
        public virtual bool HasLookupValues => false;

        public static bool IsPropertyTypeMatch(System.Type classType, string typeName)
        {
            var persistenceDescriptor = GetPeristenceDescriptor(classType);
            // False when the class lacks a descriptor or typeName is null, so no exception is
            // thrown.
            return persistenceDescriptor != null && typeName != null && persistenceDescriptor.IsMatch(typeName);
        }

        public static string GetPropertyType(System.Type classType)
        {
            var attribute = GetPeristenceDescriptor(classType);

            if (attribute != null)
            {
                return attribute.TypeName;
            }

            throw new Exception("Must decorate class with ProjectAssemblePropertyType");
        }

        public static string GetPropertyType(IProjectAssembleProperty property)
        {
            var type = property.GetType();
            return GetPropertyType(type);
        }

        public static PersistenceDescriptorAttribute GetPeristenceDescriptor(IProjectAssembleProperty property)
        {
            return GetPeristenceDescriptor(property.GetType());
        }

        public static PersistenceDescriptorAttribute GetPeristenceDescriptor(System.Type classType)
        {
            // Inherited attributes are included. Zero or several matches give null rather than
            // picking one.
            var descriptors = classType.GetCustomAttributes(typeof(PersistenceDescriptorAttribute), true);

            if (descriptors.Length == 1)
            {
                return (PersistenceDescriptorAttribute)descriptors[0];
            }

            return null;
        }
    }
}
