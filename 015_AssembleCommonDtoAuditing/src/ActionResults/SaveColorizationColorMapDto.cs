/*
 * Colorization record for saving a color map, listing each edited property value with its new
 * color. The file also defines ModelVersionSlim, the compact model-and-version entry that
 * ColorizationToggleDto lists.
 */
using Assemble.Common.Dto.Auditing.Interfaces;
using System.Collections.Generic;
using System.Xml.Serialization;

using Assemble.Common.Dto.Auditing.ObjectResults;

namespace Assemble.Common.Dto.Auditing.ActionResults
{
    [XmlRoot("SaveColorizationColorMap")]
    public class SaveColorizationColorMapDto : ColorizationDto
    {
        [XmlAttribute]
        public List<ColorEdit>? ColorEdit { get; set; }
    }

    /// <summary>
    /// One color-map edit. The value and the color are plain strings, and this type enforces no
    /// format on either.
    /// </summary>
    public class ColorEdit
    {
        [XmlAttribute]
        public string? PropertyValue { get; set; }

        [XmlAttribute]
        public string? NewColor { get; set; }
    }

    public class ModelVersionSlim
    {
        [XmlAttribute]
        public int ModelId { get; set; }

        [XmlAttribute]
        public string? ModelName { get; set; }

        [XmlAttribute]
        public string? DataSource { get; set; }

        [XmlAttribute]
        public int VersionId { get; set; }

        [XmlAttribute]
        public string? VersionName { get; set; }
    }
}
