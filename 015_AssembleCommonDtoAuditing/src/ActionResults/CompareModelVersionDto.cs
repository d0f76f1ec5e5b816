/*
 * Comparison record holding two model versions. It is marked Obsolete, so any reference to it
 * raises a compiler warning.
 */
using Assemble.Common.Dto.Auditing.Interfaces;
using System;
using System.Xml.Serialization;
using Assemble.Common.Dto.Auditing.ObjectResults;

namespace Assemble.Common.Dto.Auditing.ActionResults
{
    [Serializable]
    [XmlRoot("CompareModelVersion")]
    [Obsolete]
    public class CompareModelVersionDto : BaseAuditingObject
    {
        public virtual ModelVersionDto? Model1 { get; set; }
        public virtual ModelVersionDto? Model2 { get; set; }
    }
}
