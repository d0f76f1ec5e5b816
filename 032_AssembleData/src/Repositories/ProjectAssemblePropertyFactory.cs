/*
 * Turns stored property records into typed project property objects and derives column and filter
 * descriptions from them. Each factory holds an ordered list of candidate property types;
 * BuildProperty picks the first type that matches a record's Type, creates an instance through a
 * cached constructor delegate and copies the record's fields onto it. BuildMetadata and
 * GetAvailableFilter wrap that result, while BuildColumnInformation maps a property to the SQL
 * column that stores or computes it.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using Assemble.Data.Interfaces;
using Assemble.Domain.BusinessObjects;
using Assemble.Domain.BusinessObjects.ProjectAssembleProperties;
using Assemble.Domain.Entities;
using Assemble.Domain.Entities.Takeoff;
using Assemble.Domain.Interfaces;
using Assemble.Domain.Persistence;
using Type = System.Type;
using DataTree = Assemble.Domain.BusinessObjects.ProjectAssembleProperties.DataTree;

namespace Assemble.Data.Repositories
{
    public class ProjectAssemblePropertyFactory : IProjectAssemblePropertyFactory
    {
        /// <summary>
        /// Display group given to a record that has none.
        /// </summary>
        public const string DEFAULT_GROUP = "General";

        /// <summary>
        /// Built-in types used by the parameterless constructor, or by the other constructor when
        /// includeDefaults is set.
        /// </summary>
        private static readonly List<Type> _defaultTypes = new List<Type>
        {
            typeof(TextList),
            typeof(ShortText),
            typeof(Text),
            typeof(Numeric),
            typeof(Date),
            typeof(DataTree)
        };

        /// <summary>
        /// Static, so compiled creators are shared by all factory instances; under a race GetOrAdd
        /// may build a creator twice, but only one is kept per type.
        /// </summary>
        private static readonly ConcurrentDictionary<Type, CreateProjectAssembleProperty> _createPropertyFunctions =
            new ConcurrentDictionary<Type, CreateProjectAssembleProperty>();

        private delegate IProjectAssembleProperty CreateProjectAssembleProperty();

        private readonly List<Type> _types = new List<Type>();

        /// <summary>
        /// Compiles a parameterless construction into a delegate once per type, so later creations
        /// skip reflection. A type without a public parameterless constructor falls back to
        /// Activator.CreateInstance on each call.
        /// </summary>
        private static CreateProjectAssembleProperty BuildCreateProjectAssemblePropertyFunction(Type type)
        {
            var defaultConstructor = type.GetConstructor(Type.EmptyTypes);

            if (defaultConstructor is null || !defaultConstructor.IsPublic)
            {
                // fall back to reflection
                return () => (IProjectAssembleProperty) Activator.CreateInstance(type);
            }

            var newType = Expression.New(defaultConstructor);
            var lambda = Expression.Lambda(typeof(CreateProjectAssembleProperty), newType);

            return (CreateProjectAssembleProperty) lambda.Compile();
        }

        public ProjectAssemblePropertyFactory()
        {
            _types.AddRange(_defaultTypes);
        }

        /// <summary>
        /// Supplied types are added before the defaults, so when both match a record type,
        /// BuildProperty picks the supplied one.
        /// </summary>
        public ProjectAssemblePropertyFactory(IEnumerable<Type> factoryTypes, bool includeDefaults)
        {
            _types.AddRange(factoryTypes);

            if (includeDefaults)
            {
                _types.AddRange(_defaultTypes);
            }
        }

        /// <summary>
        /// Returns null instead of metadata when no type matches the record.
        /// </summary>
        public AssemblePropertyMetadata BuildMetadata(ProjectAssemblePropertyDataObject projectAssemblePropertyData)
        {
            var assembleProperty = BuildProperty(projectAssemblePropertyData);
            return assembleProperty is null ? null : new AssemblePropertyMetadata(assembleProperty);
        }

        /// <summary>
        /// Returns null when no listed type matches. Otherwise every field is copied from the
        /// record, except Source, which is set to AssemblePropertySet, and a null DisplayGroup,
        /// which becomes General.
        /// </summary>
        public IProjectAssembleProperty BuildProperty(ProjectAssemblePropertyDataObject projectAssemblePropertyData)
        {
            var type = _types.FirstOrDefault(t =>
                ProjectAssembleProperty.IsPropertyTypeMatch(t, projectAssemblePropertyData.Type));

            if (type is null)
            {
                return null;
            }

            var createPropertyFunction = _createPropertyFunctions.GetOrAdd(type, BuildCreateProjectAssemblePropertyFunction);

            var assembleProperty = createPropertyFunction();

            assembleProperty.Display = projectAssemblePropertyData.Display;
            assembleProperty.ColumnName = projectAssemblePropertyData.ColumnName;
            assembleProperty.ProjectId = projectAssemblePropertyData.ProjectId;
            assembleProperty.IsHidden = projectAssemblePropertyData.IsHidden;
            assembleProperty.DataTreeId = projectAssemblePropertyData.DataTreeId;
            assembleProperty.DisplayGroup = projectAssemblePropertyData.DisplayGroup ?? DEFAULT_GROUP;
            assembleProperty.DisplayOrder = projectAssemblePropertyData.DisplayOrder;
            assembleProperty.Id = projectAssemblePropertyData.Id;
            assembleProperty.ParentId = projectAssemblePropertyData.ParentId;
            assembleProperty.ColumnDefinitionType = projectAssemblePropertyData.ColumnDefinitionType;
            assembleProperty.ColumnDefinition = projectAssemblePropertyData.ColumnDefinition;
            assembleProperty.ShowInEditPanel = projectAssemblePropertyData.ShowInEditPanel;
            assembleProperty.Source = PropertySource.AssemblePropertySet;
            assembleProperty.Unit = projectAssemblePropertyData.Unit;
            assembleProperty.SourceUnit = projectAssemblePropertyData.SourceUnit;
            assembleProperty.DataType = projectAssemblePropertyData.DataType;
            assembleProperty.Format = projectAssemblePropertyData.Format;
            assembleProperty.Alignment = projectAssemblePropertyData.Alignment;

            return assembleProperty;
        }

        public SqlColumnInformation BuildColumnInformation(IProjectAssembleProperty property)
        {
            var persistenceDescriptor = ProjectAssembleProperty.GetPeristenceDescriptor(property);
            // Calculation and Code properties are virtual columns computed from ColumnDefinition:
            // a definition of [A] * [B] gives SqlDataType "as [A] * [B]" and a non-sparse column.
            // Other properties take the descriptor's SQL type and are sparse.
            var isVirtual = property.ColumnDefinitionType == ColumnDefinitionType.Calculation ||
                            property.ColumnDefinitionType == ColumnDefinitionType.Code;

            return new SqlColumnInformation
            {
                Name = property.ColumnName,
                PropertyName = property.ColumnName,
                SqlDataType = isVirtual ? "as " + property.ColumnDefinition : persistenceDescriptor.SqlPersistenceDataTypeName,
                IsSparse = !isVirtual,
                IsQuantity = false,
                IsVirtual = isVirtual
            };
        }

        public ExpandedMutableProperty GetMutableProperty(IProjectAssembleProperty property)
        {
            return new AssembleExpandedMutableProperty(property);
        }

        public AssembleAvailableFilterProperty GetAvailableFilter(ProjectAssemblePropertyDataObject projectAssemblePropertyData)
        {
            var assembleProperty = BuildProperty(projectAssemblePropertyData);

            return new AssembleAvailableFilterProperty(assembleProperty);
        }
    }
}
