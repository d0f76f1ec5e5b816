// A stand-in for the AutoCAD runtime types (AcDbMgd, Autodesk.AutoCAD.Runtime), written from the callers in the AutoCAD plug-in.
using System;
using System.Collections.Generic;

namespace Autodesk.AutoCAD.Runtime
{
    public enum ErrorStatus { OK = 0 }

    public class RXClass
    {
        internal RXClass(string name, string dxfName) { Name = name; DxfName = dxfName; }
        public string Name { get; }
        public string DxfName { get; }
    }

    public abstract class RXObject : IDisposable
    {
        private static readonly Dictionary<string, string> DxfNames = new Dictionary<string, string>
        {
            ["Solid3d"] = "3DSOLID", ["BlockReference"] = "INSERT", ["DBText"] = "TEXT", ["DBPoint"] = "POINT", ["BlockTableRecord"] = "BLOCK_RECORD",
        };

        public RXClass GetRXClass()
        {
            var name = GetType().Name;
            return new RXClass("AcDb" + name, DxfNames.TryGetValue(name, out var dxf) ? dxf : name.ToUpperInvariant());
        }

        public virtual void Dispose() { }
    }

    public class DynamicLinker
    {
        /// <summary>
        /// Returns a fixed pair of names here, unlike AutoCAD, which lists the modules actually
        /// loaded in the session.
        /// </summary>
        public string[] GetLoadedModules() => new[] { "acdb25.dll", "AcDbMgd.dll" };
    }

    public static class SystemObjects
    {
        public static DynamicLinker DynamicLinker { get; } = new DynamicLinker();
    }
}
