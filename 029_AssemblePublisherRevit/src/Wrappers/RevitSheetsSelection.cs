/*
 * Holds the chosen sheet set and the sets that can be picked. ToString returns the chosen set's
 * name, or an empty string when none is selected.
 */
using System.Collections.Generic;
using Assemble.Publisher.Common.Models.Publish;

namespace Assemble.Publisher.Revit.Wrappers
{
    public class RevitSheetsSelection : ISheetsSelection
    {
        public SheetSet SelectedSheetSet { get; set; }
        public IEnumerable<SheetSet> AvailableSheetSets { get; set; }

        public override string ToString()
        {
            if (SelectedSheetSet != null)
            {
                return SelectedSheetSet.Name;
            }

            return "";
        }
    }
}
