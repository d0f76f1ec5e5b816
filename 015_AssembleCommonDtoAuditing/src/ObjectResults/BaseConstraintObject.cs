/*
 * Abstract base for constraint records such as RuleDto. It holds a property, its type, an
 * exclusion flag and a list of operator/value conditions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;
using Assemble.Common.Dto.Auditing.Interfaces;

namespace Assemble.Common.Dto.Auditing.ObjectResults
{
    public abstract class BaseConstraintObject
    {
        /// <summary>
        /// The params array is copied into a new list, so later changes to the array do not reach
        /// Conditions. Passing no conditions gives an empty list, while the parameterless
        /// constructor leaves Conditions null.
        /// </summary>
        protected BaseConstraintObject(string? property, params ConditionDto[] conditions)
        {
            Property = property;
            Conditions = conditions.ToList();
        }

        protected BaseConstraintObject()
        {
        }

        public string? Property { get; set; }

        public string? PropertyType { get; set; }

        public bool IsExcluded { get; set; }

        public List<ConditionDto>? Conditions { get; set; }
    }

    [Serializable]
    [XmlRoot("Condition")]
    public class ConditionDto
    {
        public string? Operator { get; set; }

        public object? Value { get; set; }
    }
}
