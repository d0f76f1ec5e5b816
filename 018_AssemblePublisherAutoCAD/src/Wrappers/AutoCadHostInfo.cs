/*
 * Reads the host AutoCAD application's caption and version through late-bound calls to fill
 * AutoCadFlavor and AutoCadVersion, which start as "Unknown".
 */
using System.Text.RegularExpressions;
using Autodesk.AutoCAD.ApplicationServices;

namespace Assemble.Publisher.AutoCAD.Wrappers
{
    public class AutoCadHostInfo
    {
        public AutoCadHostInfo()
        {
            try
            {
                AutoCadFlavor = "Unknown";
                AutoCadVersion = "Unknown";
                dynamic acadCore = Autodesk.AutoCAD.ApplicationServices.Application.AcadApplication;
                string caption = acadCore.Caption;

                // First guess is the caption's second word.
                if (caption.Split(' ').Length > 1)
                {
                    AutoCadFlavor = caption.Split(' ')[1];
                }

                // Example: for "Autodesk AutoCAD Plant 3D 12", group 1 is "AutoCAD Plant 3D", and
                // trimming the product word leaves "Plant 3D".
                Regex autoCadMatch = new Regex(".*(AutoCAD.*) \\d+");
                var match = autoCadMatch.Match(caption);
                if (match.Success)
                {
                    AutoCadFlavor = match.Groups[1].Value.Trim();
                    if (AutoCadFlavor != "AutoCAD")
                    {
                        AutoCadFlavor = AutoCadFlavor.Replace("AutoCAD", "").Trim();
                    }
                }

                // Set last, so an earlier exception leaves the version "Unknown" even when the
                // flavor was already found.
                AutoCadVersion = acadCore.Version;
            }
            catch
            {
                // Ignore - exposed properties left unchanged
            }
        }

        public string AutoCadFlavor { get; }
        public string AutoCadVersion { get; }
    }
}
