/*
 * Viewer-tool record for restoring a 3D snapshot, with an integer count of annotations.
 */
using System;
using System.Xml.Serialization;

namespace Assemble.Common.Dto.Auditing.ActionResults
{
    [Serializable]
    [XmlRoot("Restore3DSnapshot")]
    public class Restore3DSnapshotDto : EnableViewerToolDto
    {
        [XmlAttribute]
        public virtual int AnnotationCount { get; set; }
    }
}
