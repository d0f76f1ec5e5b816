using Assemble.Domain.Entities.Takeoff;
using System.Collections.Generic;

namespace Assemble.Domain.Entities.Takeoff
{
    /// <summary>
    /// Summary description takeoff base
    /// </summary>
    public interface ITakeoff : ITreeNodeGetInfo
    {
        /// <summary>
        /// Display assemble object takeoff property
        /// </summary>
        string TakeoffProperty { get; }

        /// <summary>
        /// Display assemble object takeoff quantity
        /// </summary>
        decimal? TakeoffQuantity { get; }

        /// <summary>
        /// Display assemble object takeoff quantity property
        /// </summary>
        TakeoffQuantity TakeoffQuantityProperty { get; }

        /// <summary>
        /// Display assemble object takeoff unit
        /// </summary>
        Unit TakeoffUnit { get; }

        /// <summary>
        /// Index operator
        /// </summary>
        Property this[string key] { get; set; }

        /// <summary>
        /// Combined name and unit abbreviation
        /// </summary>
        string TakeoffUnitNameAndAbbreviation { get; }

        /// <summary>
        /// Unit abbreviation
        /// </summary>
        string TakeoffUnitAbbreviation { get; }

        /// <summary>
        /// Children of takeoff base object
        /// </summary>
        IEnumerable<TakeoffBase> Children { get; }

        /// <summary>
        /// There are child nodes
        /// </summary>
        bool HasChildren { get; }

        /// <summary>
        /// Is Group value
        /// </summary>
        bool IsGroup { get; }

        /// <summary>
        /// Is Instance Value
        /// </summary>
        bool IsInstance { get; }

        /// <summary>
        /// Is Item Value
        /// </summary>
        bool IsItem { get; }

        /// <summary>
        /// Category family and type for this object
        /// </summary>
        string CategoryFamilyType { get; }

        /// <summary>
        /// Id used by model source
        /// </summary>
        string SourceSpecificDisplayId { get; set; }

        /// <summary>
        /// An id of the current node used to recognize it in the tree, created for synchronization with Revit only
        /// </summary>
        string TreeNodePath { get; set; }

        /// <summary>
        /// Get the name of the node
        /// </summary>
        string GetNodeName();
    }
}
