using Assemble.Domain.Entities.Takeoff;
using System.ComponentModel.DataAnnotations;

namespace Assemble.Domain.Entities.Takeoff
{
    /// <summary>
    /// Takeoff Query type Enumeration 
    /// This is best used in the context of a hiearchical value takeoff
    /// strategy where one chooses which results go in the tree 
    /// or which go in a grid
    /// </summary>
    public enum QueryType
    {
        /// <summary>
        /// Numbering is implicit from GroupBy = 0. Inserting a member renumbers everything after
        /// it; for example, a new entry after Items moves Details from 2 to 3.
        /// </summary>
        GroupBy,
        Items,
        Details,
        Hierarchy,
        TreeHierarchy,
        GroupLevelTakeoffQuantity,
        ItemLevelTakeoffQuantity,
        InstanceLevelTakeoffQuantity,
        Item,
        Group,
        SplitTypeCheck,
        DistinctCategories,
        Update,
        TransferAssembleProperties,
        AssembleObjects,
        Instances,
        InstancesColors,
        Instance,
        AvailableProperties,
        AvailablePropertiesGroup,
        DistinctPropertyValues,
        InstancePropertyValues,
        FilterableProperties,
        MixedEditProperties,
        MixedEditTakeoffQuantity,
        MixedEditAvailableProperties,
        EnumPropertyValues,
        PropertyUpdateBean,
        PropertyUpdateBeanParameters,
        ParametersForSync,
        ParametersForSyncAggregatedByCategory,
        ColumnInfoSourceIds
    }
}
