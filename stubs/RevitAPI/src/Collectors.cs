// A stand-in for the RevitAPI element filters and collectors (Autodesk.Revit.DB), written from the callers in the Revit add-in:
// a collector narrows the document's elements in place, as in the host.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public abstract class ElementFilter : APIObject
    {
        internal abstract bool Passes(Element element);
    }

    public class ElementCategoryFilter : ElementFilter
    {
        private readonly ElementId _categoryId;
        public ElementCategoryFilter(ElementId categoryId) => _categoryId = categoryId;
        public ElementCategoryFilter(BuiltInCategory category) => _categoryId = new ElementId(category);
        internal override bool Passes(Element element) => element.Category != null && element.Category.Id == _categoryId;
    }

    public class ElementClassFilter : ElementFilter
    {
        private readonly Type _type;
        public ElementClassFilter(Type type) => _type = type;
        internal override bool Passes(Element element) => _type.IsInstanceOfType(element);
    }

    public class ElementIsElementTypeFilter : ElementFilter
    {
        private readonly bool _inverted;
        public ElementIsElementTypeFilter(bool inverted) => _inverted = inverted;
        internal override bool Passes(Element element) => element is ElementType != _inverted;
    }

    public class FamilyInstanceFilter : ElementFilter
    {
        private readonly ElementId _symbolId;
        /// <summary>
        /// The document argument is ignored and the id is not checked, unlike Revit, which throws
        /// when the id is not a family symbol in that document.
        /// </summary>
        public FamilyInstanceFilter(Document document, ElementId familySymbolId) => _symbolId = familySymbolId;
        internal override bool Passes(Element element) => element is FamilyInstance f && f.Symbol?.Id == _symbolId;
    }

    public class LogicalAndFilter : ElementFilter
    {
        private readonly ElementFilter _a, _b;
        public LogicalAndFilter(ElementFilter a, ElementFilter b) { _a = a; _b = b; }
        internal override bool Passes(Element element) => _a.Passes(element) && _b.Passes(element);
    }

    public class LogicalOrFilter : ElementFilter
    {
        private readonly ElementFilter _a, _b;
        public LogicalOrFilter(ElementFilter a, ElementFilter b) { _a = a; _b = b; }
        internal override bool Passes(Element element) => _a.Passes(element) || _b.Passes(element);
    }

    public class FilteredElementCollector : IEnumerable<Element>
    {
        private IEnumerable<Element> _elements;

        /// <summary>
        /// Enumerating or calling ToElements or ToElementIds before any filter is applied yields
        /// every element in this stub, unlike Revit, which throws until at least one filter is
        /// applied.
        /// </summary>
        public FilteredElementCollector(Document document) => _elements = document.Elements.ToList();

        /// <summary>
        /// An empty id collection gives an empty collector in this stub, unlike Revit, which throws
        /// for an empty collection.
        /// </summary>
        public FilteredElementCollector(Document document, ICollection<ElementId> elementIds) =>
            _elements = document.Elements.Where(e => elementIds.Contains(e.Id)).ToList();

        public FilteredElementCollector WherePasses(ElementFilter filter)
        {
            _elements = _elements.Where(filter.Passes).ToList();
            return this;
        }

        public FilteredElementCollector OfCategory(BuiltInCategory category) => WherePasses(new ElementCategoryFilter(category));
        public FilteredElementCollector OfClass(Type type) => WherePasses(new ElementClassFilter(type));
        public FilteredElementCollector WhereElementIsNotElementType() => WherePasses(new ElementIsElementTypeFilter(true));
        public IList<Element> ToElements() => _elements.ToList();
        public ICollection<ElementId> ToElementIds() => _elements.Select(e => e.Id).ToList();
        public IEnumerator<Element> GetEnumerator() => _elements.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public enum TransactionStatus
    {
        Uninitialized,
        Started,
        RolledBack,
        Committed
    }

    public class Transaction : APIObject
    {
        private readonly Document _document;
        private string _name;
        private TransactionStatus _status;

        public Transaction(Document document) => _document = document;
        public Transaction(Document document, string name) : this(document) => _name = name;

        public TransactionStatus Start() => Start(_name);

        public TransactionStatus Start(string name)
        {
            _name = name;
            _document.OpenTransactions++;
            return _status = TransactionStatus.Started;
        }

        /// <summary>
        /// Commit or RollBack on a transaction that is not started returns the current status
        /// unchanged in this stub, unlike Revit, which throws.
        /// </summary>
        public TransactionStatus Commit() => End(TransactionStatus.Committed);
        public TransactionStatus RollBack() => End(TransactionStatus.RolledBack);
        public string GetName() => _name;
        public TransactionStatus GetStatus() => _status;

        private TransactionStatus End(TransactionStatus status)
        {
            if (_status == TransactionStatus.Started)
            {
                _document.OpenTransactions--;
                _status = status;
            }

            return _status;
        }

        public override void Dispose() => RollBack();
    }

    /// <summary>
    /// Starting a group counts as an open transaction here, so Document.IsModifiable turns true,
    /// unlike Revit, where only a Transaction inside the group makes the document modifiable.
    /// </summary>
    public class TransactionGroup : Transaction
    {
        public TransactionGroup(Document document, string name) : base(document, name)
        {
        }

        public TransactionStatus Assimilate() => Commit();
    }

    public enum ViewType
    {
        Undefined,
        ThreeD,
        DrawingSheet
    }

    public enum ViewDetailLevel
    {
        Coarse,
        Medium,
        Fine
    }

    public enum WorksetVisibility
    {
        Hidden,
        UseGlobalSetting
    }

    public class OverrideGraphicSettings : APIObject
    {
        public Color ProjectionLineColor { get; set; }
        public int Transparency { get; set; }
    }

    public class View : Element
    {
        private readonly Dictionary<ElementId, OverrideGraphicSettings> _overrides = new Dictionary<ElementId, OverrideGraphicSettings>();
        private readonly Dictionary<WorksetId, WorksetVisibility> _worksets = new Dictionary<WorksetId, WorksetVisibility>();
        public ViewType ViewType { get; set; }
        public bool CanBePrinted { get; set; } = true;
        public PartsVisibility PartsVisibility { get; set; }
        public bool AreModelCategoriesHidden { get; set; }
        public bool AreAnnotationCategoriesHidden { get; set; }
        public bool AreAnalyticalModelCategoriesHidden { get; set; }
        public HashSet<ElementId> HiddenCategoryIds { get; } = new HashSet<ElementId>();
        public HashSet<ElementId> HiddenElementIds { get; } = new HashSet<ElementId>();
        public bool GetCategoryHidden(ElementId categoryId) => HiddenCategoryIds.Contains(categoryId);
        /// <summary>
        /// Every category counts as overridable in this stub, unlike Revit, which returns false for
        /// categories that cannot be overridden.
        /// </summary>
        public bool IsCategoryOverridable(ElementId categoryId) => true;
        public OverrideGraphicSettings GetCategoryOverrides(ElementId categoryId) =>
            _overrides.TryGetValue(categoryId, out var settings) ? settings : new OverrideGraphicSettings { ProjectionLineColor = Color.Invalid };
        public void SetCategoryOverrides(ElementId categoryId, OverrideGraphicSettings settings) => _overrides[categoryId] = settings;
        public WorksetVisibility GetWorksetVisibility(WorksetId worksetId) =>
            _worksets.TryGetValue(worksetId, out var visibility) ? visibility : WorksetVisibility.UseGlobalSetting;
        public void SetWorksetVisibility(WorksetId worksetId, WorksetVisibility visibility) => _worksets[worksetId] = visibility;
    }

    public class View3D : View
    {
    }

    public class ViewSheet : View
    {
    }

    public class ViewSet : List<View>
    {
        /// <summary>
        /// The view is appended even when it is already present, and true is always returned.
        /// </summary>
        public bool Insert(View view)
        {
            Add(view);
            return true;
        }
    }

    public class ViewSheetSet : Element
    {
        public ViewSet Views { get; } = new ViewSet();
    }

    public enum DWFImageFormat
    {
        Lossless
    }

    public enum DWFImageQuality
    {
        Max
    }

    public enum ExportPaperFormat
    {
        Default
    }

    public class DWFXExportOptions
    {
        public DWFImageFormat ImageFormat { get; set; }
        public DWFImageQuality ImageQuality { get; set; }
        public ExportPaperFormat PaperFormat { get; set; }
        public bool ExportObjectData { get; set; }
        public bool StopOnError { get; set; }
        public bool MergedViews { get; set; }
        public bool ExportingAreas { get; set; }
    }

    public class ElementSet : List<Element>
    {
    }
}
