// A stand-in for the AutoCAD application and ribbon services (AcMgd), written from the callers in the AutoCAD plug-in. The
// COM application object exposes the caption and version the plug-in reads late-bound.
using System;
using Autodesk.Windows;

namespace Autodesk.AutoCAD.ApplicationServices
{
    public sealed class AcadApplication
    {
        public string Caption { get; set; } = "Autodesk AutoCAD 2025";
        public string Version { get; set; } = "25.0s (LMS Tech)";
    }

    public static class Application
    {
        public static object AcadApplication { get; } = new AcadApplication();
        public static DocumentCollection DocumentManager => Core.Application.DocumentManager;
    }
}

namespace Autodesk.AutoCAD.Windows
{
    public class PaletteSet
    {
        public string Name { get; set; }
    }
}

namespace Autodesk.AutoCAD.Ribbon
{
    public class RibbonPaletteSet : Windows.PaletteSet
    {
        public RibbonControl RibbonControl { get; } = new RibbonControl();
    }

    public static class RibbonServices
    {
        public static RibbonPaletteSet RibbonPaletteSet { get; private set; }
        public static event EventHandler RibbonPaletteSetCreated;

        public static RibbonPaletteSet CreateRibbonPaletteSet()
        {
            RibbonPaletteSet = new RibbonPaletteSet();
            RibbonPaletteSetCreated?.Invoke(null, EventArgs.Empty);
            return RibbonPaletteSet;
        }
    }
}
