/*
 * Constraint record for one rule, adding a model name and a target id. RuleSetDto lists these.
 */
using System;
using System.Xml.Serialization;

namespace Assemble.Common.Dto.Auditing.ObjectResults
{
    [Serializable]
    [XmlRoot("Rule")]
    public class RuleDto : BaseConstraintObject
    {
        /// <summary>
        /// The nullable int lets a rule exist with no target.
        /// </summary>
        [XmlAttribute]
        public virtual int? TargetId { get; set; }

        [XmlAttribute]
        public virtual string? ModelName { get; set; }
    }
}
