/*
 * Records a change to a project's shared-views filter. It implements IAuditProject directly with
 * its own project id and name instead of inheriting BaseProjectObject, and keeps the chosen filter
 * as a string.
 */
using System;
using System.Xml.Serialization;
using Assemble.Common.Dto.Auditing.Interfaces;
using Assemble.Common.Dto.Auditing.ObjectResults;


namespace Assemble.Common.Dto.Auditing.ActionResults
{
    [Serializable]
    [XmlRoot("ChangeShowSharedViewsFilter")]
    public class ChangeShowSharedViewsFilterDto : IAuditProject
    {
        [XmlAttribute]
        public virtual int ProjectId { get; set; }

        [XmlAttribute]
        public virtual string? ProjectName { get; set; }

        [XmlAttribute]
        public string? Selection { get; set; }
    }
}
