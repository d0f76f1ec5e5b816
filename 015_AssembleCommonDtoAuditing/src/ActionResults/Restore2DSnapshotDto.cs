/*
 * Viewer-tool record for restoring a 2D snapshot, with an integer count of redlines.
 */
using System;
using System.Xml.Serialization;

namespace Assemble.Common.Dto.Auditing.ActionResults
{
    [Serializable]
    [XmlRoot("Restore2DSnapshot")]
    public class Restore2DSnapshotDto : EnableViewerToolDto
    {
        [XmlAttribute]
        public virtual int RedlineCount { get; set; }
    }
}
