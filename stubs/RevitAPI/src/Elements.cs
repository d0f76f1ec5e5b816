// A stand-in for the RevitAPI document and element model (Autodesk.Revit.DB), written from the callers in the Revit add-in:
// an in-memory document holding elements, categories, worksets and phases.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public class APIObject : IDisposable
    {
        public virtual void Dispose()
        {
        }
    }

    public class ElementId : IEquatable<ElementId>
    {
        public ElementId(int id) => Value = id;
        public ElementId(long id) => Value = id;
        public ElementId(BuiltInCategory id) => Value = (long)id;
        public static ElementId InvalidElementId { get; } = new ElementId(-1);
        public long Value { get; }
        public int IntegerValue => (int)Value;
        public bool Equals(ElementId other) => other is not null && other.Value == Value;
        public override bool Equals(object obj) => Equals(obj as ElementId);
        public override int GetHashCode() => Value.GetHashCode();
        public override string ToString() => Value.ToString();
        public static bool operator ==(ElementId a, ElementId b) => a is null ? b is null : a.Equals(b);
        public static bool operator !=(ElementId a, ElementId b) => !(a == b);
    }

    public class Document : APIObject
    {
        private readonly List<Element> _elements = new List<Element>();
        private long _nextId = 1;
        internal int OpenTransactions;

        public Document(string pathName) => PathName = pathName;
        public string PathName { get; set; }
        public bool IsLinked { get; set; }
        public bool IsModelInCloud { get; set; }
        public View ActiveView { get; set; }
        public ProjectLocation ActiveProjectLocation { get; set; }
        public Settings Settings { get; } = new Settings();
        public List<Phase> Phases { get; } = new List<Phase>();
        public BindingMap ParameterBindings { get; } = new BindingMap();
        public bool IsModifiable => OpenTransactions > 0;
        public List<Workset> Worksets { get; } = new List<Workset>();
        internal IEnumerable<Element> Elements => _elements;
        private readonly Units _units = new Units();

        /// <summary>Adds an element to the in-memory document, giving it an id and unique id when it has none.</summary>
        public T Add<T>(T element) where T : Element
        {
            element.Document = this;
            element.Id ??= new ElementId(_nextId++);
            element.UniqueId ??= Guid.NewGuid().ToString();
            _elements.Add(element);
            return element;
        }

        public Element GetElement(ElementId id) => id == null ? null : _elements.FirstOrDefault(e => e.Id == id);
        public Element GetElement(string uniqueId) => _elements.FirstOrDefault(e => e.UniqueId == uniqueId);
        public Units GetUnits() => _units;
        public WorksetTable GetWorksetTable() => new WorksetTable(this);
        /// <summary>
        /// Nothing is closed and true is always returned, whatever saveModified is.
        /// </summary>
        public bool Close(bool saveModified) => true;

        /// <summary>
        /// The options are ignored and a plain text file listing the view names is written, unlike
        /// Revit, which produces a DWFX file.
        /// </summary>
        public bool Export(string folder, string name, ViewSet views, DWFXExportOptions options)
        {
            System.IO.File.WriteAllText(System.IO.Path.Combine(folder, name ?? Guid.NewGuid() + ".dwfx"),
                string.Join("\n", views.Select(v => v.Name)));
            return true;
        }
    }

    public class Settings
    {
        public Categories Categories { get; } = new Categories();
    }

    public class Categories : IEnumerable<Category>
    {
        private readonly List<Category> _categories = new List<Category>();
        public Category this[BuiltInCategory id] => _categories.FirstOrDefault(c => c.Id.Value == (long)id);
        public void Add(Category category) => _categories.Add(category);
        public IEnumerator<Category> GetEnumerator() => _categories.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public enum CategoryType
    {
        Model,
        Annotation,
        AnalyticalModel
    }

    public class Category : APIObject
    {
        public Category(ElementId id, string name, CategoryType categoryType = CategoryType.Model)
        {
            Id = id;
            Name = name;
            CategoryType = categoryType;
        }

        public ElementId Id { get; }
        public string Name { get; }
        public CategoryType CategoryType { get; }
        public Category Parent { get; private set; }
        public Material Material { get; set; }
        public List<Category> SubCategories { get; } = new List<Category>();

        public Category AddSubCategory(Category sub)
        {
            sub.Parent = this;
            SubCategories.Add(sub);
            return sub;
        }

        public bool get_Visible(View view) => !view.GetCategoryHidden(Id);
    }

    public class DesignOption : Element
    {
        public bool IsPrimary { get; set; }
    }

    public class Element : APIObject
    {
        public ElementId Id { get; set; }
        public string UniqueId { get; set; }
        public virtual string Name { get; set; }
        public Category Category { get; set; }
        public Document Document { get; internal set; }
        public DesignOption DesignOption { get; set; }
        public WorksetId WorksetId { get; set; }
        public ElementId TypeId { get; set; }
        public GeometryElement Geometry { get; set; }
        public List<ElementId> DependentElementIds { get; } = new List<ElementId>();
        public ParameterSet Parameters { get; } = new ParameterSet();
        public ParameterMap ParametersMap => new ParameterMap(Parameters);

        public Parameter AddParameter(Parameter parameter)
        {
            parameter.Element = this;
            Parameters.Add(parameter);
            return parameter;
        }

        public ElementId GetTypeId() => TypeId ?? ElementId.InvalidElementId;
        public bool IsHidden(View view) => view.HiddenElementIds.Contains(Id);

        public Parameter get_Parameter(BuiltInParameter parameterId) =>
            Parameters.FirstOrDefault(p => (p.Definition as InternalDefinition)?.BuiltInParameter == parameterId);

        /// <summary>
        /// The options are ignored and the stored Geometry is returned, unlike Revit, which builds
        /// geometry according to the options.
        /// </summary>
        public GeometryElement get_Geometry(Options options) => Geometry;
        /// <summary>
        /// The filter is ignored and every stored dependent id is returned, unlike Revit, which
        /// returns only the dependents that pass the filter.
        /// </summary>
        public IList<ElementId> GetDependentElements(ElementFilter filter) => DependentElementIds;
    }

    public class ElementType : Element
    {
    }

    public class Family : Element
    {
    }

    public class FamilySymbol : ElementType
    {
        public Family Family { get; set; }
    }

    public class Instance : Element
    {
        public Transform Transform { get; set; } = Transform.Identity;
        public Transform GetTransform() => Transform;
    }

    public class FamilyInstance : Instance
    {
        public Element Host { get; set; }
        public FamilySymbol Symbol { get; set; }
        public MEPModel MEPModel { get; set; }
        public Structure.StructuralInstanceUsage StructuralUsage { get; set; }
        public ElementId StructuralMaterialId { get; set; }
    }

    public class MEPModel
    {
        public ConnectorManager ConnectorManager { get; set; }
    }

    public class ConnectorManager
    {
        public List<Connector> Connectors { get; } = new List<Connector>();
    }

    public class Connector
    {
        public MEPSystem MEPSystem { get; set; }
    }

    public class MEPSystem : Element
    {
    }

    public class MEPCurve : Element
    {
        public MEPSystem MEPSystem { get; set; }
    }

    public enum MEPSystemClassification
    {
    }

    public class Phase : Element
    {
    }

    public class Material : Element
    {
        public Color Color { get; set; }
        public int Transparency { get; set; }
    }

    public class Color : APIObject
    {
        public Color(byte red, byte green, byte blue)
        {
            Red = red;
            Green = green;
            Blue = blue;
            IsValid = true;
        }

        private Color()
        {
        }

        internal static Color Invalid => new Color();

        public byte Red { get; }
        public byte Green { get; }
        public byte Blue { get; }
        public bool IsValid { get; }
        public override string ToString() => $"{Red},{Green},{Blue}";
    }

    public class GraphicsStyle : Element
    {
        public Category GraphicsStyleCategory { get; set; }
    }

    public enum WallKind
    {
        Basic,
        Curtain,
        Stacked
    }

    public class WallType : ElementType
    {
        public WallKind Kind { get; set; }
    }

    public class Wall : Element
    {
        public WallType WallType { get; set; }
    }

    public class LinkElementId
    {
        public LinkElementId(ElementId hostElementId) => HostElementId = hostElementId;
        public ElementId HostElementId { get; }
    }

    public class Part : Element
    {
        public List<LinkElementId> SourceElementIds { get; } = new List<LinkElementId>();
        public ICollection<LinkElementId> GetSourceElementIds() => SourceElementIds;
    }

    public static class PartUtils
    {
        public static bool HasAssociatedParts(Document document, ElementId id) =>
            document.Elements.OfType<Part>().Any(p => p.SourceElementIds.Any(s => s.HostElementId == id));
    }

    public enum PartsVisibility
    {
        ShowOriginalOnly,
        ShowPartsOnly
    }

    public class RevitLinkType : ElementType
    {
        public bool Loaded { get; set; } = true;
        public static bool IsLoaded(Document document, ElementId typeId) => (document.GetElement(typeId) as RevitLinkType)?.Loaded == true;
    }

    public class RevitLinkInstance : Instance
    {
        public Document LinkDocument { get; set; }
        public Document GetLinkDocument() => LinkDocument;
    }

    public class ProjectLocation : Element
    {
        public ProjectPosition Position { get; set; } = new ProjectPosition(0, 0, 0, 0);
        /// <summary>
        /// The point is ignored and the same stored Position is returned for any point, unlike
        /// Revit, which gives the position at that point.
        /// </summary>
        public ProjectPosition GetProjectPosition(XYZ point) => Position;
    }

    public class ProjectPosition : APIObject
    {
        public ProjectPosition(double eastWest, double northSouth, double elevation, double angle)
        {
            EastWest = eastWest;
            NorthSouth = northSouth;
            Elevation = elevation;
            Angle = angle;
        }

        public double EastWest { get; }
        public double NorthSouth { get; }
        public double Elevation { get; }
        public double Angle { get; }
    }

    public enum WorksetKind
    {
        UserWorkset
    }

    public class WorksetId : IEquatable<WorksetId>
    {
        public WorksetId(int id) => IntegerValue = id;
        public static WorksetId InvalidWorksetId { get; } = new WorksetId(-1);
        public int IntegerValue { get; }
        public bool Equals(WorksetId other) => other is not null && other.IntegerValue == IntegerValue;
        public override bool Equals(object obj) => Equals(obj as WorksetId);
        public override int GetHashCode() => IntegerValue;
        public static bool operator ==(WorksetId a, WorksetId b) => a is null ? b is null : a.Equals(b);
        public static bool operator !=(WorksetId a, WorksetId b) => !(a == b);
    }

    public class Workset : APIObject
    {
        public Workset(WorksetId id, string name)
        {
            Id = id;
            Name = name;
        }

        public WorksetId Id { get; }
        public string Name { get; }
        public WorksetKind Kind { get; set; } = WorksetKind.UserWorkset;
        public string Owner { get; set; } = string.Empty;
        public bool IsOpen { get; set; } = true;
        public bool IsEditable { get; set; }
        public bool IsDefaultWorkset { get; set; }
        public bool IsVisibleByDefault { get; set; } = true;
        public Guid UniqueId { get; } = Guid.NewGuid();
    }

    public class WorksetTable
    {
        private readonly Document _document;
        internal WorksetTable(Document document) => _document = document;
        public Workset GetWorkset(WorksetId id) => _document.Worksets.FirstOrDefault(w => w.Id == id);
    }

    public class FilteredWorksetCollector : IEnumerable<Workset>
    {
        private IEnumerable<Workset> _worksets;
        public FilteredWorksetCollector(Document document) => _worksets = document.Worksets;

        public FilteredWorksetCollector OfKind(WorksetKind kind)
        {
            _worksets = _worksets.Where(w => w.Kind == kind);
            return this;
        }

        public IEnumerator<Workset> GetEnumerator() => _worksets.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public enum ModelUpdatesStatus
    {
        CurrentWithCentral,
        DeletedInCentral,
        UpdatedInCentral
    }

    public static class WorksharingUtils
    {
        /// <summary>
        /// The ids are returned unchanged without any checkout being made, unlike Revit, which
        /// checks the elements out from central.
        /// </summary>
        public static ICollection<ElementId> CheckoutElements(Document document, ICollection<ElementId> elementsToCheckout) => elementsToCheckout;
        /// <summary>
        /// Every element reports CurrentWithCentral, so callers never see elements that were
        /// updated or deleted in central.
        /// </summary>
        public static ModelUpdatesStatus GetModelUpdatesStatus(Document document, ElementId elementId) => ModelUpdatesStatus.CurrentWithCentral;
    }

    public enum DetachFromCentralOption
    {
        DoNotDetach
    }

    public class OpenOptions
    {
        public bool AllowOpeningLocalByWrongUser { get; set; }
        public DetachFromCentralOption DetachFromCentralOption { get; set; }
    }

    public class ModelPath
    {
        internal ModelPath(string path) => Path = path;
        internal string Path { get; }
    }

    public static class ModelPathUtils
    {
        public static ModelPath ConvertUserVisiblePathToModelPath(string path) => new ModelPath(path);
    }
}
