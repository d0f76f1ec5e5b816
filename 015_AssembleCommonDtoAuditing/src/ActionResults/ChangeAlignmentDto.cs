/*
 * Audit record for an alignment change in a project. It lists one ChangeModelAlignmentDto per
 * affected model, each with its before and after alignment.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using Assemble.Common.Dto.Auditing.Interfaces;
using Assemble.Common.Dto.Auditing.ObjectResults;


namespace Assemble.Common.Dto.Auditing.ActionResults
{
    [Serializable]
    [XmlRoot("ChangeAlignment")]
    public class ChangeAlignmentDto : BaseProjectObject
    {
        [XmlAttribute]
        public virtual IEnumerable<ChangeModelAlignmentDto> ModelAlignments { get; set; }
    }
}
