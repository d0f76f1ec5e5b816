/*
 * Project-level audit record for unlinking drive instances. It names the file and holds a count of
 * instances.
 */
using System;
using System.Xml.Serialization;
using Assemble.Common.Dto.Auditing.ObjectResults;

namespace Assemble.Common.Dto.Auditing.ActionResults
{
    [Serializable]
    [XmlRoot("DriveUnlinkInstances")]
    public class DriveUnlinkInstancesDto : BaseProjectObject
    {
        [XmlAttribute]
        public string? Filename { get; set; }

        [XmlAttribute]
        public int NumInstances { get; set; }
    }
}
