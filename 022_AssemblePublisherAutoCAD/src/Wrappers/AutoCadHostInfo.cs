/*
 * Labels the running AutoCAD variant and version from the application's caption; both start as
 * "Unknown" and any failure leaves what was set so far.
 */
using System.Text.RegularExpressions;

namespace Assemble.Publisher.AutoCAD.Wrappers;

public class AutoCadHostInfo
{
    public AutoCadHostInfo()
    {
        try
        {
            AutoCadFlavor = "Unknown";
            AutoCadVersion = "Unknown";
            dynamic acadApp = Autodesk.AutoCAD.ApplicationServices.Application.AcadApplication;
            string appString = acadApp.Caption;
            if (appString.Split(new[] { ' ' }).Length > 1)
            {
                AutoCadFlavor = appString.Split(new[] { ' ' })[1];
            }
            // Greedy match captures from the last "AutoCAD" up to a trailing number: "Autodesk
            // AutoCAD X 2024" gives "AutoCAD X", trimmed to "X"; "Autodesk AutoCAD 2024" keeps
            // "AutoCAD".
            Regex nonVanilla = new Regex(@".*(AutoCAD.*) \d+");
            Match match = nonVanilla.Match(appString);
            if (match.Success)
            {
                AutoCadFlavor = match.Groups[1].Value.Trim();
                if (AutoCadFlavor != "AutoCAD")
                {
                    AutoCadFlavor = AutoCadFlavor.Replace("AutoCAD", "").Trim();
                }
            }
            AutoCadVersion = acadApp.Version;
        }
        catch { /* ignored */ }
    }

    public string AutoCadFlavor { get; }
    public string AutoCadVersion { get; }
}
