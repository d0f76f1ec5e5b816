/*
 * Drawing context that always reports the current working database. The three flags are getters
 * that are never assigned, so they stay false.
 */
using Autodesk.AutoCAD.ApplicationServices;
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
