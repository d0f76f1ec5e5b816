/*
 * A rule that selects instances by a guid reference, fixed to the numeric "SourceId" property.
 * Every constructor chains to the parameterless one so Property and PropertyType are always set.
 * Further constructors add a guid condition, count and exclusion, or copy the conditions from an
 * existing rule or constraint.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Assemble.Domain.BusinessObjects
{
    public class InstanceRule : VersionedRule
    {
        public static string InstanceSetProperty = "SourceId";

        public InstanceRule()
        {
            Property = InstanceSetProperty;
            PropertyType = PropertyType.Numeric;
        }

        public InstanceRule(Guid instanceSetGuid) : this()
        {
            Conditions = new List<Condition> { new Condition(Operator.Equals, instanceSetGuid) };
        }

        public InstanceRule(Guid instanceSetGuid, int count) : this(instanceSetGuid)
        {
            Count = count;
        }

        public InstanceRule(Guid instanceSetGuid, int count, bool isExcluded) : this(instanceSetGuid, count)
        {
            IsExcluded = isExcluded;
        }

        /// <summary>
        /// Rule and VersionedRule are passed as BaseConstraint, copying Conditions, IsExcluded and
        /// Count before TargetId and Constraints are set.
        /// </summary>
        public InstanceRule(Rule rule) : this(rule, rule.TargetId)
        {
            Constraints = rule.Constraints;
        }

        public InstanceRule(VersionedRule rule) : this(rule, rule.TargetId)
        {
            Constraints = rule.Constraints;
            VersionId = rule.VersionId;
        }

        public InstanceRule(BaseConstraint constraint, int? targetId) : this()
        {
            Conditions = constraint.Conditions;
            IsExcluded = constraint.IsExcluded;
            Count = constraint.Count;
            TargetId = targetId;
        }

        /// <summary>
        /// Reads the first guid-reference condition; when none exists the result is Guid.Empty. A
        /// value that is not already a Guid is converted with the Guid constructor.
        /// </summary>
        public Guid Guid
        {
            get
            {
                var condition = Conditions.FirstOrDefault(c => c.IsGuidReference());
                if (condition == null)
                {
                    return Guid.Empty;
                }

                dynamic value = condition.Value;
                return value is Guid ? value : new Guid(value);
            }
        }

        /// <summary>
        /// Converts back to a plain numeric SourceId constraint with the same count, exclusion and
        /// conditions.
        /// </summary>
        public Constraint AsConstraint() => new Constraint(InstanceSetProperty, PropertyType.Numeric, IsExcluded)
        {
            Count = Count,
            Conditions = Conditions
        };
    }
}
