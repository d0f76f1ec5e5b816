using Assemble.Domain.Entities;

namespace Assemble.Domain.BusinessObjects
{
    /// <summary>
    /// The kind of data in <see cref="IPropertyCollectionValue.AssemblePropertySource"/>
    /// used to provide more nuanced information regarding the <see cref="Property"/> instance.
    /// </summary>
    public enum PropertySource
    {
        /// <summary>
        /// Model is 0, so an unset source reads as Model rather than as either Assemble kind.
        /// </summary>
        Model,

        AssembleStatic,

        AssembleCustom,
        Computed,
        Type,
        Calculated,
        Assemble,
        MaterialTakOffDimensions,
        AssemblePropertySet,
        AssembleModelDerived,
        Revit,
        Takeoff,
        Element,
        Cortex,
        Metadata
    }
}
