/*
 * View audit record that adds a description and the list of selected models to the base view
 * fields. The list may be null.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace Assemble.Common.Dto.Auditing.ObjectResults
{
    [Serializable]
    [XmlRoot("View")]
    public class ViewDto : BaseViewObject
    {
        [XmlAttribute]
        public virtual string? Description { get; set; }

        [XmlAttribute]
        public virtual List<SelectedModelDto>? SelectedModels { get; set; }
    }
}
