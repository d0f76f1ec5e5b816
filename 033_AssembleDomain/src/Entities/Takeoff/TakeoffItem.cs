/*
 * An item node in the takeoff tree whose Children are TakeoffInstance objects. Its Properties
 * follow whichever Type row is assigned, and its display name is built from three named
 * properties.
 */
using System.Collections.Generic;
using System.Linq;

namespace Assemble.Domain.Entities.Takeoff
{
    public class TakeoffItem : TakeoffBase
    {
        public TakeoffItem()
        {
            Children = new List<TakeoffInstance>();
        }

        public override TakeoffType TakeoffType => TakeoffType.Item;

        public override string AssembleName
        {
            get 
            {
                // The list collects whatever AddPropertyToList adds for CategoryName, FamilyName
                // and TypeName, in that order. The entries are joined with " : ", and if nothing
                // is added the name is an empty string.
                var propertyNames = new List<string>();
                AddPropertyToList("CategoryName", propertyNames);
                AddPropertyToList("FamilyName", propertyNames);
                AddPropertyToList("TypeName", propertyNames);

                return string.Join(" : ", propertyNames);
            }
        }

        public bool IsExpanded { get; set; }
        
        public string ChildSourceIds { get; set; }

        private DynamicPropertiesObject _type;

        /// <summary>
        /// The type row the item is built from; the item takes on its properties.
        /// </summary>
        public DynamicPropertiesObject Type
        {
            get => _type;
            // Assigning Type also replaces Properties with the new type's collection. A null Type
            // leaves an empty PropertyCollection instead of the previous type's properties.
            set { _type = value; Properties = value?.Properties ?? new PropertyCollection(); }
        }

        public IEnumerable<DynamicPropertiesObject> ActualChildren { get; set; }

        public DynamicPropertiesObject ActualParent { get; set; }

        public string Category { get; set; }

        public long ModelVersionId { get; set; }

        public PathStringList PathStringList { get; set; }

        public Query Query { get; set; }

        public bool ShouldRemove { get; set; }

        public string GroupName { get; set; }

        public bool ExpandingType { get; set; }

    }
}
