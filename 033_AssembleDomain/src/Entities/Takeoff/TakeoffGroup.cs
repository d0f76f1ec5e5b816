/*
 * A group node in the takeoff tree whose Children may be any TakeoffBase nodes. Its name falls
 * back to "Not Assigned" while unset.
 */
using System.Collections.Generic;

namespace Assemble.Domain.Entities.Takeoff
{
    public class TakeoffGroup:TakeoffBase
    {
        private string _name;

        public TakeoffGroup()
        {
            Children = new List<TakeoffBase>();
        }

        public override TakeoffType TakeoffType => TakeoffType.Group;

        public override string AssembleName
        {
            get => _name ?? "Not Assigned";
            set => _name = value;
        }

        public bool IsExpanded { get; set; }

    }
}
