/*
 * Names a kind of dimension with its units, and compares instances by Description alone, so
 * different ids or units still compare equal.
 */
using Assemble.Domain.Core;
using System.Collections.Generic;

namespace Assemble.Domain.Entities
{
    public class DimensionType : EntityObject
    {
        public virtual string Description { get; set; }
        public virtual IList<Unit> Units { get; set; }

        public override bool Equals(object obj)
        {
            return obj is DimensionType && Description == (obj as DimensionType).Description;
        }

        public virtual bool Equals(DimensionType other)
        {
            if (other == null)
                return false;
            if (ReferenceEquals(this, other))
                return true;
            return Equals(other.Description, Description);
        }

        /// <summary>
        /// Hashes the Description both Equals methods use; a null Description hashes to 0.
        /// </summary>
        public override int GetHashCode()
        {
            return Description == null ? 0 : Description.GetHashCode();
        }
    }
}
