/*
 * Colour values for an item identified by Id, optionally scoped to a VersionId. Every
 * parameterized constructor chains to the parameterless one, which sets all four channels to 255.
 * As a result, an omitted or null alpha stays at 255.
 */
using System;

namespace Assemble.Domain.Entities.Visualization
{
    public class ColorOverride
    {
        public ColorOverride()
        {
            const byte defaultValue = 255;
            Red = Green = Blue = Alpha = defaultValue;
        }

        public ColorOverride(long id, byte red, byte green, byte blue, byte? alpha = null)
            : this()
        {
            Id = id;
            Red = red;
            Green = green;
            Blue = blue;
            if (alpha != null)
            {
                Alpha = alpha.Value;
            }
        }

        /// <summary>
        /// colors must hold at least three bytes, read as red, green and blue. A fourth byte sets
        /// alpha, and any further bytes are ignored. For example, {10, 20, 30} gives alpha 255.
        /// </summary>
        public ColorOverride(long id, byte[] colors)
            : this()
        {
            Id = id;
            Red = colors[0];
            Green = colors[1];
            Blue = colors[2];
            if (colors.Length > 3)
            {
                Alpha = colors[3];
            }
        }

        /// <summary>
        /// Same byte layout as the previous constructor, with a version id added.
        /// </summary>
        public ColorOverride(int versionid, long id, byte[] colors)
            : this()
        {
            VersionId = versionid;
            Id = id;
            Red = colors[0];
            Green = colors[1];
            Blue = colors[2];
            if (colors.Length > 3)
            {
                Alpha = colors[3];
            }
        }

        public int VersionId { get; set; }
        public Int64 Id { get; set; }
        public byte Red { get; set; }
        public byte Green { get; set; }
        public byte Blue { get; set; }
        public byte Alpha { get; set; }
    }
}
