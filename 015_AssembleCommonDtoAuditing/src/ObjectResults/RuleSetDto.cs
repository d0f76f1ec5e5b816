/*
 * Audit record for a rule set, holding its RuleDto entries in a list that may be null.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace Assemble.Common.Dto.Auditing.ObjectResults
{
    [Serializable]
    [XmlRoot("RuleSet")]
    public class RuleSetDto : BaseAuditingObject
    {
        [XmlAttribute]
        public virtual List<RuleDto>? Rules { get; set; }
    }
}
