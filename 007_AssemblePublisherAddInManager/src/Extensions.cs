/*
 * Turns a RevitVersion into its year digits, e.g. Revit2025 becomes "2025".
 */
using Autodesk.RevitAddIns;

namespace Assemble.Publisher.AddInManager
{
    public static class Extensions
    {
        public static string Number(this RevitVersion version)
        {
            return version.ToString().Replace("Revit", "");
        }
    }
}
