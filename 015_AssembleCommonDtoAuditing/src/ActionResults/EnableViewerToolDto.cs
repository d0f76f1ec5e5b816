/*
 * Base record for viewer-tool actions. It adds the tool name, an on/off flag and a free-text
 * action to the view fields, and the measure, sectioning, render-style, snapshot, explode, ghost
 * and redline records build on it.
 */
using System;
using System.Xml.Serialization;
using Assemble.Common.Dto.Auditing.ObjectResults;

namespace Assemble.Common.Dto.Auditing.ActionResults
{
    [Serializable]
    [XmlRoot("EnableViewerTool")]
    public class EnableViewerToolDto : BaseViewObject
    {
        [XmlAttribute]
        public virtual string? ViewerToolName { get; set; }

        [XmlAttribute]
        public virtual bool ToggledOn { get; set; }

        [XmlAttribute]
        public virtual string? Action { get; set; }
    }
}
