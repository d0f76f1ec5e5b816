/*
 * Represents a constraint that also carries an optional target id, a merge flag and a list of
 * nested Constraint objects, which every constructor starts as an empty list. Equality compares
 * target, exclusion, property, property type, conditions and nested constraints. The hash is built
 * from a joined string of the same parts except the target. Copy moves the fields onto a new Rule,
 * and ToString lists the nested constraints below the base text.
 */
using Assemble.Common.Dto;
using Assemble.Common.Extensions;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Assemble.Domain.BusinessObjects
{

    public class Rule : BaseConstraint
    {
        public Rule(string property, PropertyType propertyType, params Condition[] conditions) : base(property, propertyType, conditions)
        {
            Constraints = new List<Constraint>();
        }

        public Rule() 
        {
            Constraints = new List<Constraint>();
        }


        public Rule(BaseConstraint baseConstraint) : base(baseConstraint.Property, baseConstraint.PropertyType, baseConstraint.Conditions.ToArray())
        {
            Constraints = new List<Constraint>();
        }

        public int? TargetId { get; set; }

        public bool MergeDisabled { get; set; }

        public List<Constraint> Constraints { get; set; }

        /// <summary>
        /// MergeDisabled and Count take no part in equality, and an argument that is not a Rule
        /// falls back to the base comparison.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj is Rule other)
            {
                return other.TargetId == TargetId
                    && other.IsExcluded == IsExcluded
                    && other.Property == Property
                    && other.PropertyType == PropertyType 
                    && ConditionsAreEqual(other.Conditions)
                    && ConstraintsAreEqual(other.Constraints);
            }
            return base.Equals(obj);
        }

        /// <summary>
        /// Order matters: lists [A, B] and [B, A] are unequal. Two null lists are equal, while
        /// exactly one null is not.
        /// </summary>
        protected internal bool ConstraintsAreEqual(List<Constraint> otherConstraints)
        {
            if (otherConstraints == null && Constraints == null)
            {
                return true;
            }
            if (otherConstraints == null || Constraints == null)
            {
                return false;
            }
            if (otherConstraints.Count != Constraints.Count)
            {
                return false;
            }
            for (var i = 0; i < Constraints.Count; i++)
            {
                if (!otherConstraints[i].Equals(Constraints[i]))
                {
                    return false;
                }
            }
            return true;
        }

        public override int GetHashCode()
        {
            // A null list and an empty list both add nothing after the final separator, so they
            // hash alike.
            string constraintsHash = Constraints != null ? string.Join(",", Constraints.Select(c => c.GetHashCode())) : null;
            return (IsExcluded.ToString() + "|" + Property + "|" + PropertyType.ToString() + "|" + string.Join(",", Conditions.Select(c => c.GetHashCode())) + "|" + constraintsHash).GetHashCode();
        }

        /// <summary>
        /// The new rule shares this rule's Constraints list rather than a copy, so editing the list
        /// through one rule changes both.
        /// </summary>
        public Rule Copy()
        {
            return new Rule {
                TargetId = TargetId,
                MergeDisabled = MergeDisabled,
                IsExcluded = IsExcluded,
                Property = Property,
                PropertyType = PropertyType,
                Conditions = Conditions,
                Constraints = Constraints,
                Count = Count
            };
        }

        public Rule Copy(int targetId)
        {
            var rule = Copy();
            rule.TargetId = targetId;
            return rule;
        }

        public override string ToString()
        {
            var sb = new StringBuilder();
            sb.Append(base.ToString());
            // Each nested constraint goes on its own tab-indented line, and the lines are joined
            // with CRLF.
            if (!Constraints.IsNullOrEmpty())
            {
                sb.AppendLine();
                sb.Append(string.Join("\r\n", Constraints.Select(c => "\t" + c.ToString())));
            }
            return sb.ToString();
        }
    }
}
