/*
 * Holds one color and display value per takeoff tree row, keyed by the row id a takeoff derives
 * from its parent's row id. CalculateTakeoffColor walks a takeoff tree depth first. It looks up
 * each leaf's property value in the project color map. It gives each parent the color and value
 * its children share, or a multiple-values marker for whichever of the two differs. Callers must
 * run it on a root before reading parent rows through GetColor.
 */
using Assemble.Domain.Entities.Takeoff;
using Assemble.Domain.Interfaces;
using FenleNo.Core;
using Assemble.Public.Data.Projects;
using System.Collections.Generic;
using System.Linq;

namespace FenleNo
{
    public class TakeoffColors
    {
        public readonly ProjectColorMap _colorMap;
        private readonly Dictionary<string, TakeOffColor> _takeoffColors = new Dictionary<string, TakeOffColor>();

        public TakeoffColors(ProjectColorMap colorMap, string displayName)
        {
            _colorMap = colorMap;
            ProjectNameDisplay = displayName;
        }

        public string ProjectNameDisplay { get; }

        /// <summary>
        /// A row that was never set returns the default struct, whose Color and Value are both
        /// null.
        /// </summary>
        public TakeOffColor GetColor(string rowId)
        {
            _takeoffColors.TryGetValue(rowId, out var color);
            return color;
        }

        public TakeOffColor GetColor(ITakeoff takeoff, string parentId)
        {
            return GetColor(takeoff.RowId(parentId));
        }

        public void SetColor(ITakeoff takeoff, string parentId, string color, string value)
        {
            _takeoffColors[takeoff.RowId(parentId)] = new TakeOffColor { Color = color, Value = value };
        }

        public void CalculateTakeoffColor(string propertyName, ITakeoff item, string parentId = null)
        {
            if (item.HasChildren)
            {
                var itemRowId = item.RowId(parentId);
                foreach (var child in item.Children)
                {
                    // Children are filled in first because the parent's result below is read from
                    // their stored entries.
                    CalculateTakeoffColor(propertyName, child, itemRowId);
                }

                var propColor = GetColor(item.Children.First(), itemRowId);

                // For example, child colors red, red, blue differ from the first child's red, so
                // the parent gets the marker.
                var color = item.Children.Any(child => GetColor(child, itemRowId).Color != propColor.Color) 
                    ? "<MultipleValues>" 
                    : propColor.Color;

                var value = item.Children.Any(child => GetColor(child, itemRowId).Value != propColor.Value)
                    ? "<MultipleValues>"
                    : propColor.Value ?? "Not Assigned";

                SetColor(item, parentId, color, value);
            }
            else
            {
                var prop = item[propertyName];
                var value = prop?.Value as string;
                var color = "<NO_COLOR>";

                // A Not Applicable value keeps the no-color marker and is stored unchanged.
                if (value != "Not Applicable")
                {
                    var propColor = _colorMap.GetColor(value);
                    if (propColor != null)
                    {
                        color = propColor.ToString();
                    }

                    if (string.IsNullOrWhiteSpace(value))
                    {
                        value = "Not Assigned";
                    }
                }

                SetColor(item, parentId, color, value);
            }
        }

        public struct TakeOffColor
        {
            public string Color { get; set; }

            public string Value { get; set; }
        }
    }
}
