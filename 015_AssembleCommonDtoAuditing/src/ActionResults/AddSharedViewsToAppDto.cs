/*
 * Audit record for adding a batch of shared views to a client app. It adds a ClientId and one
 * AddSharedViewDto per view to the project fields from BaseProjectObject.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using Assemble.Common.Dto.Auditing.Interfaces;
using Assemble.Common.Dto.Auditing.ObjectResults;


namespace Assemble.Common.Dto.Auditing.ActionResults
{
    [Serializable]
    [XmlRoot("AddSharedViewsToApp")]
    public class AddSharedViewsToAppDto : BaseProjectObject
    {
        [XmlAttribute]
        public string? ClientId { get; set; }

        [XmlAttribute]
        public virtual IEnumerable<AddSharedViewDto> SharedViews { get; set; }
    }
}
