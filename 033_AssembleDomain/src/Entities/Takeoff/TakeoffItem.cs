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
            // Joins whichever of category, family and type are added, for example "Walls : Basic
            // Wall : Generic 200".
            get 
            {
                var propertyNames = new List<string>();
                AddPropertyToList("CategoryName", propertyNames);
                AddPropertyToList("FamilyName", propertyNames);
                AddPropertyToList("TypeName", propertyNames);

                return string.Join(" : ", propertyNames);
            }
        }

        public bool IsExpanded { get; set; }
        
        public string ChildSourceIds { get; set; }

    }
}
