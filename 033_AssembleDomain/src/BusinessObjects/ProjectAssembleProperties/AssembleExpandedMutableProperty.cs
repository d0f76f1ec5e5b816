/*
 * Adapts an IProjectAssembleProperty to the ExpandedMutableProperty shape by reading every value
 * from the wrapped property. Only the Label setter writes through, to Property.Display; the other
 * setters are empty, so assignments to them are discarded.
 */
using Assemble.Domain.Entities.Takeoff;
using Assemble.Domain.Interfaces;

namespace Assemble.Domain.BusinessObjects.ProjectAssembleProperties
{
    public class AssembleExpandedMutableProperty : ExpandedMutableProperty
    {
        public IProjectAssembleProperty Property { get; private set; }

        public AssembleExpandedMutableProperty(IProjectAssembleProperty property)
        {
            Property = property;
        }

        public override int Id { get => Property.Id; set { } }

        public override string Name { get => Property.ColumnName; set { } }

        public override string ParameterGroup { get => Property.DisplayGroup; set { } }

        public override string Label { get => Property.Display; set { Property.Display = value; } }

        /// <summary>
        /// Comes from the PersistenceDescriptor attribute on the wrapped property's class.
        /// </summary>
        public override string DataType { get => Property.PersistenceDescriptor.MetadataPersistenceDataTypeName; set { } }

        public override EditContext EditContext => EditContext.Instance;

        /// <summary>
        /// Always the string form of the shared EditContext.Instance.
        /// </summary>
        public override string Context { get => EditContext.ToString(); set { } }

        /// <summary>
        /// Returns fixed text, not a value taken from the property.
        /// </summary>
        public override string EditType { get => "see Property.PersistenceDescriptor.TypeName property"; set { } }
    }
}
