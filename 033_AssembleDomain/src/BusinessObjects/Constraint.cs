/*
 * A concrete constraint with value equality: two constraints are equal when exclusion, property,
 * property type and the ordered conditions all match, and the hash combines those same parts.
 */
using System.Linq;

namespace Assemble.Domain.BusinessObjects
{
    public class Constraint : BaseConstraint
    {
        public Constraint(string property, PropertyType propertyType, bool IsExcluded = false, params Condition[] conditions)
            : base(property, propertyType, conditions)
        {
            // The parameter shares the property's name, so this. is needed to assign the property
            // rather than the parameter.
            this.IsExcluded = IsExcluded;
        }

        protected Constraint()
        {

        }

        public override bool Equals(object obj)
        {
            return obj is Constraint constraint && constraint.IsExcluded == IsExcluded &&
                   constraint.Property == Property && constraint.PropertyType == PropertyType &&
                   ConditionsAreEqual(constraint.Conditions);
        }

        public override int GetHashCode()
        {
            // Condition hashes are joined in list order, matching the order-sensitive equality.
            return (IsExcluded + "|" + Property + "|" + PropertyType + "|" + string.Join(",", Conditions.Select(c => c.GetHashCode()))).GetHashCode();
        }
    }
}
