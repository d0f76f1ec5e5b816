/*
 * Rule tagged with the version id of its dimension value. The copy constructor rebuilds the rule
 * from another rule's property, type and conditions, then copies its count, constraints and target
 * and sets the version.
 */
using System.Linq;

namespace Assemble.Domain.BusinessObjects
{
    public class VersionedRule: Rule
    {
        /// <summary>
        /// The version of the dimension value.
        /// </summary>
        public int VersionId { get; set; }
        public VersionedRule()
        {

        }
        public VersionedRule(string property, PropertyType propertyType, params Condition[] conditions)
            : base(property, propertyType, conditions)
        {

        }
        public VersionedRule(Rule rule, int versionId)
            : this(rule.Property, rule.PropertyType, rule.Conditions.ToArray())
        {
            Count = rule.Count;
            Constraints = rule.Constraints;
            TargetId = rule.TargetId;
            VersionId = versionId;
        }
    }
}
