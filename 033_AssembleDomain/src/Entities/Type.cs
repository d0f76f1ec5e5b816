/*
 * Entity for a type within an inventory. It holds its category, family, name, mark and Uniformat
 * code, plus a unit cost, a daily production rate, a confirmation flag and notes.
 */
using Assemble.Domain.Core;

namespace Assemble.Domain.Entities
{
    public class Type : EntityObject
    {
        /// <summary>
        /// Only this class or a subclass can assign TypeId.
        /// </summary>
        public virtual long TypeId { get; protected set; }
        public virtual Inventory Inventory { get; set; }
        public virtual Category Category { get; set; }
        public virtual string Family { get; set; }
        public virtual string Name { get; set; }
        public virtual string Mark { get; set; }
        public virtual string UniformatCode { get; set; }
        
        public virtual decimal UnitCost { get; set; }
        public virtual float UnitProductionRatePerDay { get; set; }

        public virtual bool IsConfirmed { get; set; }
        public virtual string Notes { get; set; }
    }
}
