// A stand-in for the RevitAPI discipline namespaces (Autodesk.Revit.DB.Mechanical, .Structure, .Architecture), written from the callers in the Revit add-in.
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB.Mechanical
{
    public enum DuctSystemType
    {
    }

    public class MechanicalSystem : MEPSystem
    {
        public DuctSystemType SystemType { get; set; }
    }

    public class MechanicalSystemType : ElementType
    {
        public ElementId MaterialId { get; set; }
        public MEPSystemClassification SystemClassification { get; set; }
    }

    public class Duct : MEPCurve
    {
    }

    public class FlexDuct : MEPCurve
    {
    }

    public class DuctInsulation : Element
    {
        public ElementId HostElementId { get; set; }
    }
}

namespace Autodesk.Revit.DB.Structure
{
    public enum StructuralInstanceUsage
    {
        Undefined,
        Automatic,
        Brace,
        Girder,
        HorizontalBracing,
        Joist,
        KickerBracing,
        Other,
        Purlin,
        TrussChord,
        TrussWeb
    }

    public class Rebar : Element
    {
        private readonly HashSet<ElementId> _solidInViews = new HashSet<ElementId>();
        public GeometryElement FullGeometry { get; set; }
        public bool IsSolidInView(View3D view) => _solidInViews.Contains(view.Id);

        public void SetSolidInView(View3D view, bool solid)
        {
            if (solid) _solidInViews.Add(view.Id);
            else _solidInViews.Remove(view.Id);
        }

        /// <summary>
        /// The view argument is ignored and the stored FullGeometry is returned, unlike Revit,
        /// which computes geometry for the given view.
        /// </summary>
        public GeometryElement GetFullGeometryForView(View view) => FullGeometry;
    }
}

namespace Autodesk.Revit.DB.Architecture
{
    public class Stairs : Element
    {
        public ElementId MultistoryStairsId { get; set; } = ElementId.InvalidElementId;
    }

    public class MultistoryStairs : Element
    {
        public Dictionary<ElementId, Stairs> StairsByLevel { get; } = new Dictionary<ElementId, Stairs>();
        public HashSet<ElementId> PinnedLevels { get; } = new HashSet<ElementId>();
        public ISet<ElementId> GetAllConnectedLevels() => new HashSet<ElementId>(StairsByLevel.Keys);
        public Stairs GetStairsOnLevel(ElementId levelId) => StairsByLevel.TryGetValue(levelId, out var stairs) ? stairs : null;
        public bool IsPinned(Stairs stairs) => StairsByLevel.Any(s => s.Value == stairs && PinnedLevels.Contains(s.Key));

        public Stairs Unpin(ElementId levelId)
        {
            PinnedLevels.Remove(levelId);
            return GetStairsOnLevel(levelId);
        }
    }
}

namespace Autodesk.Revit.ApplicationServices
{
    using Autodesk.Revit.DB;

    public enum ProductType
    {
        Revit
    }

    public class ControlledApplication
    {
        public ProductType Product { get; set; } = ProductType.Revit;
        public string VersionNumber { get; set; }
        public string VersionBuild { get; set; }
    }

    public class Application : ControlledApplication
    {
        public Dictionary<string, Document> Files { get; } = new Dictionary<string, Document>();
        /// <summary>
        /// The options are ignored and the path is looked up in Files, so an unregistered path
        /// throws KeyNotFoundException, unlike Revit, which opens the file from disk.
        /// </summary>
        public Document OpenDocumentFile(ModelPath modelPath, OpenOptions openOptions) => Files[modelPath.Path];
    }
}

namespace Autodesk.Revit.Attributes
{
    public enum TransactionMode
    {
        Manual
    }

    [System.AttributeUsage(System.AttributeTargets.Class)]
    public class TransactionAttribute : System.Attribute
    {
        public TransactionAttribute(TransactionMode mode) => Mode = mode;
        public TransactionMode Mode { get; }
    }
}
