/*
 * Pairs property values with colors. PropertyValueColor gives one value's color and a
 * VersionInstances dictionary from long keys to lists of longs. ColorMap maps each value of a
 * named property to a color, and the subclass adds a display name.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

namespace Assemble.Public.Data.Projects
{
    public class PropertyValueColor
    {
        public virtual string Value { get; set; }
        public virtual RgbColor? Color { get; set; }

        public virtual IDictionary<long, List<long>>? VersionInstances { get; set; }
    }

    public class ColorMap
    {
        public virtual string? PropertyName { get; set; }
        public virtual IDictionary<string, RgbColor>? ValuesMap { get; set; }
    }

    public class ColorMapWithDisplayName : ColorMap
    {
        public string?PropertyDisplayName { get; set; }
    }
}
