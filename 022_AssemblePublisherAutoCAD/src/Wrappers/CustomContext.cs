/*
 * Graphics context whose database is AutoCAD's working database at each read; the three flags are
 * get-only and stay false.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.GraphicsInterface;

namespace Assemble.Publisher.AutoCAD.Wrappers
{
    internal class CustomContext : Context
    {
        public override Database Database => HostApplicationServices.WorkingDatabase;
        public override bool IsBoundaryClipping { get; }
        public override bool IsPlotGeneration { get; }
        public override bool IsPostScriptOut { get; }
    }
}
