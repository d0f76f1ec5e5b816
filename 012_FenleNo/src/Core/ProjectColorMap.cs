/*
 * Assigns display colors to property values and records each assignment in the wrapped ColorMap. A
 * value already in ValuesMap keeps its stored color, a new non-empty value takes the next entry of
 * a fixed palette, and empty or blank values get one not-assigned color. The constructor sets the
 * palette position from how many values the map already holds, and GetColor advances it and sets
 * IsColorMapUpdated when it adds an entry. When the map's property is ColorOverrides, values are
 * instead parsed as comma-separated color components and nothing is stored.
 */
using Assemble.Public.Data.Projects;
using FenleNo.Interfaces;

namespace FenleNo.Core
{
    public class ProjectColorMap
    {
        /// <summary>
        /// Returned for empty or blank values and for an empty ColorOverrides value; it is not
        /// taken from the palette.
        /// </summary>
        private static readonly Assemble.Public.Data.Projects.RgbColor DefaultNotAssignedColor = new Assemble.Public.Data.Projects.RgbColor(255, 255, 255, 255);
        /// <summary>
        /// Palette of 60 colors handed out in order to new values, starting again at the first
        /// after the last.
        /// </summary>
        private static readonly Assemble.Public.Data.Projects.RgbColor[] DefaultColors =
        {
            new Assemble.Public.Data.Projects.RgbColor(152,  0,   0, 255),
            new Assemble.Public.Data.Projects.RgbColor(255,  0,   0, 255),
            new Assemble.Public.Data.Projects.RgbColor(255, 153,  0, 255),
            new Assemble.Public.Data.Projects.RgbColor(255, 255,  0, 255),
            new Assemble.Public.Data.Projects.RgbColor(  0, 255,  0, 255),
            new Assemble.Public.Data.Projects.RgbColor(  0, 255, 255, 255),
            new Assemble.Public.Data.Projects.RgbColor( 74, 134, 232, 255),
            new Assemble.Public.Data.Projects.RgbColor(  0,   0, 255, 255),
            new Assemble.Public.Data.Projects.RgbColor(153,   0, 255, 255),
            new Assemble.Public.Data.Projects.RgbColor(255,   0, 255, 255),
            new Assemble.Public.Data.Projects.RgbColor(230, 184, 175, 255),
            new Assemble.Public.Data.Projects.RgbColor(244, 204, 204, 255),
            new Assemble.Public.Data.Projects.RgbColor(252, 229, 205, 255),
            new Assemble.Public.Data.Projects.RgbColor(255, 242, 204, 255),
            new Assemble.Public.Data.Projects.RgbColor(217, 234, 211, 255),
            new Assemble.Public.Data.Projects.RgbColor(208, 224, 227, 255),
            new Assemble.Public.Data.Projects.RgbColor(201, 218, 248, 255),
            new Assemble.Public.Data.Projects.RgbColor(207, 226, 243, 255),
            new Assemble.Public.Data.Projects.RgbColor(217, 210, 233, 255),
            new Assemble.Public.Data.Projects.RgbColor(234, 209, 220, 255),
            new Assemble.Public.Data.Projects.RgbColor(221, 126, 107, 255),
            new Assemble.Public.Data.Projects.RgbColor(234, 153, 153, 255),
            new Assemble.Public.Data.Projects.RgbColor(249, 203, 156, 255),
            new Assemble.Public.Data.Projects.RgbColor(255, 229, 153, 255),
            new Assemble.Public.Data.Projects.RgbColor(182, 215, 168, 255),
            new Assemble.Public.Data.Projects.RgbColor(162, 196, 201, 255),
            new Assemble.Public.Data.Projects.RgbColor(164, 194, 244, 255),
            new Assemble.Public.Data.Projects.RgbColor(159, 197, 232, 255),
            new Assemble.Public.Data.Projects.RgbColor(180, 167, 214, 255),
            new Assemble.Public.Data.Projects.RgbColor(213, 166, 189, 255),
            new Assemble.Public.Data.Projects.RgbColor(204,  65,  37, 255),
            new Assemble.Public.Data.Projects.RgbColor(224, 102, 102, 255),
            new Assemble.Public.Data.Projects.RgbColor(246, 178, 107, 255),
            new Assemble.Public.Data.Projects.RgbColor(255, 217, 102, 255),
            new Assemble.Public.Data.Projects.RgbColor(147, 196, 125, 255),
            new Assemble.Public.Data.Projects.RgbColor(118, 165, 175, 255),
            new Assemble.Public.Data.Projects.RgbColor(109, 158, 235, 255),
            new Assemble.Public.Data.Projects.RgbColor(111, 168, 220, 255),
            new Assemble.Public.Data.Projects.RgbColor(142, 124, 195, 255),
            new Assemble.Public.Data.Projects.RgbColor(194, 123, 160, 255),
            new Assemble.Public.Data.Projects.RgbColor(166,  28,   0, 255),
            new Assemble.Public.Data.Projects.RgbColor(204,   0,   0, 255),
            new Assemble.Public.Data.Projects.RgbColor(230, 145,  56, 255),
            new Assemble.Public.Data.Projects.RgbColor(241, 194,  50, 255),
            new Assemble.Public.Data.Projects.RgbColor(106, 168,  79, 255),
            new Assemble.Public.Data.Projects.RgbColor( 69, 129, 142, 255),
            new Assemble.Public.Data.Projects.RgbColor( 60, 120, 216, 255),
            new Assemble.Public.Data.Projects.RgbColor( 61, 133, 198, 255),
            new Assemble.Public.Data.Projects.RgbColor(103,  78, 167, 255),
            new Assemble.Public.Data.Projects.RgbColor(166,  77, 121, 255),
            new Assemble.Public.Data.Projects.RgbColor( 91,  15,   0, 255),
            new Assemble.Public.Data.Projects.RgbColor(102,   0,   0, 255),
            new Assemble.Public.Data.Projects.RgbColor(120,  63,   4, 255),
            new Assemble.Public.Data.Projects.RgbColor(127,  96,   0, 255),
            new Assemble.Public.Data.Projects.RgbColor( 39,  78,  19, 255),
            new Assemble.Public.Data.Projects.RgbColor( 12,  52,  61, 255),
            new Assemble.Public.Data.Projects.RgbColor( 28,  69, 135, 255),
            new Assemble.Public.Data.Projects.RgbColor(  7,  55,  99, 255),
            new Assemble.Public.Data.Projects.RgbColor( 32,  18,  77, 255),
            new Assemble.Public.Data.Projects.RgbColor( 76,  17,  48, 255)
        };

        /// <summary>
        /// Index of the palette entry the next new value receives; GetNextDefaultColor wraps it
        /// back to 0 once it reaches the palette length.
        /// </summary>
        private int _currentDefaultColorIndex;

        public Assemble.Public.Data.Projects.ColorMap Colors { get; }

        public ProjectColorMap(Assemble.Public.Data.Projects.ColorMap colors)
        {
            Colors = colors;
            // Counts stored values as palette entries already used, leaving out the empty key
            // because it holds the not-assigned color.
            _currentDefaultColorIndex = Colors.ValuesMap.Count;
            if (Colors.ValuesMap.ContainsKey(""))
            {
                _currentDefaultColorIndex--;
            }
            // Keeps the start inside the palette: 62 entries including the empty key give 61, and
            // 61 % 60 = 1, so the next new value gets the second palette color.
            _currentDefaultColorIndex %= DefaultColors.Length;
        }

        public Assemble.Public.Data.Projects.RgbColor GetColor(string propertyValue = null)
        {
            // Null and whitespace-only values become the empty key, so they all share one map
            // entry.
            if (string.IsNullOrWhiteSpace(propertyValue))
            {
                propertyValue = "";
            }

            var result = DefaultNotAssignedColor;
            // Here the value itself encodes the color, so the map is neither read nor changed and
            // IsColorMapUpdated stays as it was; text that cannot be parsed yields null.
            if (Colors.PropertyName == "ColorOverrides")
            {
                if (!string.IsNullOrEmpty(propertyValue))
                {
                    result = ToRgb(propertyValue);
                }
            }
            else
            {
                // Values that differ only in surrounding spaces share one entry.
                propertyValue = propertyValue.Trim();
                if (!Colors.ValuesMap.TryGetValue(propertyValue, out result))
                {
                    // Only non-empty values use up a palette color, matching the constructor
                    // leaving the empty key out of its count.
                    result = string.IsNullOrEmpty(propertyValue) ? DefaultNotAssignedColor : GetNextDefaultColor();
                    // Storing the result makes later calls with the same value return the same
                    // color without advancing the palette.
                    Colors.ValuesMap[propertyValue] = result;
                    IsColorMapUpdated = true;
                }
            }
            return result;
        }

        /// <summary>
        /// Becomes true once GetColor adds an entry and is never reset, so callers can tell the map
        /// changed since construction.
        /// </summary>
        public bool IsColorMapUpdated { get; private set; }

        /// <summary>
        /// Parses "R,G,B" or "R,G,B,A" text with alpha defaulting to 255; for example "10,20,30"
        /// gives 10, 20, 30, 255. Parts after the fourth are ignored.
        /// </summary>
        private static Assemble.Public.Data.Projects.RgbColor ToRgb(string colorString)
        {
            try
            {
                var parts = colorString.Split(',');
                if (parts.Length >= 3)
                {
                    return new Assemble.Public.Data.Projects.RgbColor
                    {
                        R = byte.Parse(parts[0]),
                        G = byte.Parse(parts[1]),
                        B = byte.Parse(parts[2]),
                        A = parts.Length >= 4 ? byte.Parse(parts[3]) : byte.MaxValue
                    };
                }
            }
            catch
            {
                // Don't care
            }
            // Reached when there are fewer than three parts or any part fails byte.Parse;
            // "300,0,0", for example, overflows a byte.
            return null;
        }

        private Assemble.Public.Data.Projects.RgbColor GetNextDefaultColor()
        {
            // The 61st new value finds the index at 60, resets it, and reuses the first color.
            if (_currentDefaultColorIndex >= DefaultColors.Length)
            {
                _currentDefaultColorIndex = 0;
            }
            return DefaultColors[_currentDefaultColorIndex++];
        }
    }
}
