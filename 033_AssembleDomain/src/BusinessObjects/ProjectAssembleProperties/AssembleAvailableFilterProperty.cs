/*
 * Presents an IProjectAssembleProperty as an AvailableFilter, reading Id, Name and Type from the
 * wrapped property on every get.
 */
using Assemble.Public;
using General = Assemble.Public.General;
using System;
using Assemble.Domain.Interfaces;

namespace Assemble.Domain.BusinessObjects.ProjectAssembleProperties
{
    public class AssembleAvailableFilterProperty : AvailableFilter
    {
        public IProjectAssembleProperty Property { get; private set; }

        public AssembleAvailableFilterProperty(IProjectAssembleProperty property)
        {
            Property = property;
        }

        /// <summary>
        /// The empty setters ignore assignments, so these values always follow the wrapped
        /// property; Unit is always null.
        /// </summary>
        public override string Id { get => Property.ColumnName; set {} }

        public override string Name { get => Property.Display; set {} }

        public override string Type { get => Property.PersistenceDescriptor.MetadataPersistenceDataTypeName; set {} }

        public override string Unit { get => null; set {} }
    }
}
