/*
 * Wraps a Revit database document for a publisher that pulls out categories, worksets, materials,
 * sheet sets, enumerations and unit settings. The constructor fixes the active view first,
 * preferring a view named "{3D}" when the given view is not 3D, and later category and geometry
 * work depends on that view. Categories are produced lazily, and the subcategory and seen-category
 * lists are filled only while the caller enumerates. Caches for workset names, per-category
 * instance ids, part hosts and enum definitions stay in the instance for its lifetime.
 * StartTransaction and EndTransaction bracket publishing in a single transaction group.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Numerics;
using NLog;
using Assemble.Common.Extensions;
using Assemble.Publisher.Common;
using Assemble.Publisher.Common.Models.Publish;
using Assemble.Wcf.Contracts;
using Assemble.Wcf.Contracts.Interfaces;
using Autodesk.Revit.DB;
using DbDocument = Autodesk.Revit.DB.Document;
using Datasource = Assemble.Domain.Entities.Datasource;
using Coordinates = Assemble.Domain.Entities.Coordinates;
using EnumCatalogItem = Assemble.Domain.Entities.EnumCatalogItem;
using IEnumerationMapper = Assemble.Domain.Interfaces.IEnumerationMapper;
namespace Assemble.Publisher.Revit.Wrappers
{
    using System.Threading;
    /// <summary>
    /// One instance per Revit document. A linked document is marked by giving SourceDocumentId a
    /// non-zero value.
    /// </summary>
    public class RevitDocument : IDocument, IConfigurable, ISheetsProvider
    {
        /// <summary>
        /// Passes straight to the underlying document, so a missing id follows Revit's own lookup
        /// behaviour.
        /// </summary>
        public Element GetElement(ElementId elementId)
        {
            return _document.GetElement(elementId);
        }
        public Element GetElement(string uniqueId)
        {
            return _document.GetElement(uniqueId);
        }
        /// <summary>
        /// Deferred query, so format options are read again on every enumeration. Unit types whose
        /// lookup fails with InvalidCastException give null in GetFormatOptions and are dropped
        /// here.
        /// </summary>
        public IEnumerable<IUnitSetting> UnitSettings => from UnitType unitType in Enum.GetValues(typeof(UnitType))
                                                         select GetFormatOptions(unitType: unitType) into formatOptions
                                                         where formatOptions != null
                                                         select new RevitUnitSetting(formatOptions);
        public Datasource Datasource => Datasource.Revit;
        internal View ActiveView { get; private set; }
        /// <summary>
        /// SourceDocumentId defaults to 0, so a document stays the host until a caller assigns an
        /// id.
        /// </summary>
        public bool IsHostDocument => SourceDocumentId == 0;
        /// <summary>
        /// Cache for GetWorksetName. It keeps fallback names as well as resolved ones.
        /// </summary>
        private readonly Dictionary<int, string> _worksetNames = new Dictionary<int, string>();
        /// <summary>
        /// Records every (sourceId, propertyName) registration under its enum handle. One handle
        /// can collect many entries.
        /// </summary>
        private readonly MultiDictionary<string, RevitEnumEntry> enumManifest =
            MultiDictionary<string, RevitEnumEntry>.NewUnsortedWithUniqueValues();
        /// <summary>
        /// Maps an enum handle to its definition. Indexes are given out as Count + 1, so the first
        /// handle gets 1, the second 2, and so on.
        /// </summary>
        private readonly Dictionary<string, RevitEnumDefinition> enumIndex =
            new Dictionary<string, RevitEnumDefinition>();
        public RevitDocument(
            DbDocument document,
            View activeView,
            Predicate<string> categoryNameFilter = null,
            Transform transform = null,
            ProjectPosition projectPosition = null)
        {
            _document = document;
            // ActiveView has to be set before SetDefault3DView runs, because that method keeps it
            // when it is already a 3D view.
            ActiveView = activeView;
            Logger.Debug("RevitDocument({0})", _document.PathName);
            SetDefault3DView();
            if(ActiveView != null)
            {
                // Logs the view chosen after SetDefault3DView, which can differ from the
                // activeView argument.
                Logger.Debug("ActiveView({0})", ActiveView.Name);
            }
            // With no transform, the document is treated as already in publish space.
            DocumentTransform = transform ?? Transform.Identity;
            _categoryNameFilter = categoryNameFilter;
            // The extractor receives this wrapper while construction is still running, so at this
            // point _materials and Coordinates are not yet assigned.
            _geometryExtractor = new RevitGeometryExtractor(this);
            // The material table is built on first use of MaterialNames or GetMaterialByName. When
            // two materials share a name, the later element overwrites the earlier id.
            _materials = new Lazy<Dictionary<string, int>>(() =>
            {
                var result = new Dictionary<string, int>();
                var collector = new FilteredElementCollector(_document);
                collector.WherePasses(new ElementClassFilter(typeof (Material)));
                foreach(var element in collector.ToElements())
                {
                    result[element.Name] = element.Id.IntegerValue;
                }
                return result;
            });
            // Without a project position, Coordinates stays null unless a caller sets it later.
            // The offsets and angle are cast to float without any unit conversion, and the
            // rotation is only about Z.
            if(projectPosition != null)
            {
                Coordinates = new Coordinates
                {
                    Origin = new Vector3(
                        Convert.ToSingle(projectPosition.EastWest),
                        Convert.ToSingle(projectPosition.NorthSouth),
                        Convert.ToSingle(projectPosition.Elevation)),
                    Rotation = new Vector3(0, 0, Convert.ToSingle(projectPosition.Angle))
                };
            }
        }
        public Transform DocumentTransform { get; set; }
        public Coordinates Coordinates { get; set; }
        public Coordinates PublishCoordinates { get; set; }
        public string Name => Path.GetFileNameWithoutExtension(FileName);
        public string FileName => Path.GetFileName(FilePath);
        public string FilePath => _document.PathName;
        public long SourceDocumentId { get; set; }
        public string SourceDocumentUniqueId { get; set; }
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Calling this while a group is already open does nothing, so repeated calls still leave
        /// exactly one group.
        /// </summary>
        public void StartTransaction()
        {
            if(_transactionGroup == null)
            {
                _transactionGroup = new TransactionGroup(_document, "Assemble Publishing");
                _transactionGroup.Start();
            }
        }
        /// <summary>
        /// Does nothing when no group is open. After committing or rolling back, the group is
        /// disposed and cleared, so the next StartTransaction opens a fresh one.
        /// </summary>
        public void EndTransaction(bool rollback)
        {
            if(_transactionGroup == null)
            {
                return;
            }
            if(rollback)
            {
                _transactionGroup.RollBack();
            }
            else
            {
                _transactionGroup.Commit();
            }
            _transactionGroup.Dispose();
            _transactionGroup = null;
        }
        /// <summary>
        /// Only GetUpdatedCategories reads this token. If it is never set, the default token never
        /// signals cancellation.
        /// </summary>
        public void SetCancellationToken(CancellationToken token)
        {
            _cancellation = token;
        }
        public RevitSheetsSelection RevitSheetsSelection
        {
            get
            {
                return _revitSheetsSelection;
            }
            // The assigned value must be non-null, because the setter writes its
            // AvailableSheetSets right away.
            set
            {
                _revitSheetsSelection = value;
                // ToList forces the lazy GetAvailableSheetSets, so its logging happens during this
                // assignment.
                _revitSheetsSelection.AvailableSheetSets = GetAvailableSheetSets().ToList();
            }
        }
        public ISheetsSelection SheetsSelection => RevitSheetsSelection;
        /// <summary>
        /// Iterator: each ViewSheetSet is logged and turned into a SheetSet only as the caller
        /// enumerates. UniqueId serves as the set's Id.
        /// </summary>
        private IEnumerable<SheetSet> GetAvailableSheetSets()
        {
            var collector = new FilteredElementCollector(_document);
            var viewSheetSets = collector.OfClass(typeof(ViewSheetSet)).ToElements();
            Logger.Info("Available Sheet Sets:");
            foreach(var set in viewSheetSets)
            {
                Logger.Info(set.Name + " (" + set.UniqueId + ")");
                yield return new SheetSet { Id = set.UniqueId, Name = set.Name };
            }
        }
        private TransactionGroup _transactionGroup;
        private RevitSheetsSelection _revitSheetsSelection;
        private const string _default3dViewName = "{3D}";
        /// <summary>
        /// Keeps the current view if it is 3D. Otherwise it looks for a view whose name is exactly
        /// "{3D}" (case-sensitive). For example, an active floor plan is replaced by "{3D}" if that
        /// view exists. If not, ActiveView stays as it was, possibly null.
        /// </summary>
        public void SetDefault3DView()
        {
            if (ActiveView != null && ActiveView.ViewType == ViewType.ThreeD)
            {
                return;
            }

            var activeView3d = new FilteredElementCollector(_document)
                .OfCategory(BuiltInCategory.OST_Views)
                .ToElements()
                .ToList()
                .FirstOrDefault(x => x.Name.Equals(_default3dViewName)) as View;

            if (activeView3d != null)
            {
                ActiveView = activeView3d;
            }
        }
        /// <summary>
        /// Clears the shared lists before returning, but refilling happens only as the returned
        /// iterator is enumerated. Reading this property again resets the lists for any earlier
        /// enumeration still in progress.
        /// </summary>
        public IEnumerable<ICategory> Categories
        {
            get
            {
                _allCategories.Clear();
                _subCategories.Clear();
                return GetUpdatedCategories();
            }
        }
        /// <summary>
        /// Yields in a fixed order: sheet attachments, the phase category, worksets, Parts (in
        /// parts-only views), filtered document categories, their gathered subcategories, and
        /// finally cornice categories not yet seen by name.
        /// </summary>
        private IEnumerable<ICategory> GetUpdatedCategories()
        {
            ElementClassFilter viewSheetFilter = new ElementClassFilter(typeof(ViewSheet));
            FilteredElementCollector viewSheetCollector = new FilteredElementCollector(_document);
            viewSheetCollector.WherePasses(viewSheetFilter);
            Logger.Info($"SheetsSelection: {SheetsSelection}");
            // Sheets are published only when a selection exists and its chosen set is not
            // NoSheets.
            if (SheetsSelection != null && SheetsSelection.SelectedSheetSet != SheetSet.NoSheets)
            {
                // SingleOrDefault throws if the configuration has more than one reference category
                // named "Sheet Views". Configuration must be non-null from here on.
                ApplicationCategory sheetssCategory = Configuration.ReferenceCategories
                    .SingleOrDefault(c => c.Name == "Sheet Views");
                if (sheetssCategory != null)
                {
                    yield return new RevitAttachmentCategory(_document, sheetssCategory, ActiveView)
                    {
                        SheetsSelection = SheetsSelection
                    };
                }
            }
            Logger.Info("phasesCategory:");
            // All phases share one category, so the first phase's category stands for all of them.
            // A document with no phases yields nothing here.
            var phasesCategory = _document.Phases.Cast<Phase>().Select(p => p.Category).FirstOrDefault();

            if(phasesCategory != null)
            {
                _allCategories.Add(phasesCategory);

                yield return new RevitCategory(this, phasesCategory, Configuration, _geometryExtractor);
            }

            Logger.Info("Worksets:");
            // The workset category is emitted only when it is configured as a reference category,
            // and it covers user worksets only.
            if (Configuration.ReferenceCategories.Any(c => c.Name == "Worksets"))
            {
                FilteredWorksetCollector collector = new FilteredWorksetCollector(_document);
                collector.OfKind(WorksetKind.UserWorkset);

                yield return new RevitWorksetCategory(collector, this);
            }

            Category partsCategory = null;

            bool processPartsCategory = true;
            // In a parts-only view, Parts is emitted up front without the name filter or
            // ShouldIncludeCategory. The main loop then skips it so it is not yielded twice.
            if (ActiveView != null && ActiveView.PartsVisibility == PartsVisibility.ShowPartsOnly)
            {
                processPartsCategory = false;
                partsCategory = _document.Settings.Categories[BuiltInCategory.OST_Parts];
                if (partsCategory != null)
                {
                    Logger.Info($"Category: {partsCategory.Name}");
                    _allCategories.Add(partsCategory);

                    yield return new RevitCategory(this, partsCategory, Configuration, _geometryExtractor);
                }
            }

            foreach (Category category in _document.Settings.Categories)
            {
                if (!processPartsCategory && partsCategory != null && category.Id == partsCategory.Id)
                {
                    continue;
                }

                // Cancellation ends the sequence quietly, and later groups (subcategories,
                // cornices) are not produced.
                if (_cancellation.IsCancellationRequested)
                {
                    yield break;
                }

                // A null filter accepts every name.
                bool categoryNameSatisfiesFilter = _categoryNameFilter == null || _categoryNameFilter(category.Name);

                if (categoryNameSatisfiesFilter)
                {
                    bool shouldIncludeCategory = ShouldIncludeCategory(category);
                    if (shouldIncludeCategory)
                    {
                        Logger.Info($"Category: {category.Name}");
                        _allCategories.Add(category);

                        // Subcategories are only collected here. They are yielded after the whole
                        // top-level loop, so they always come after all parent categories.
                        GetSubCategories(category);

                        yield return new RevitCategory(this, category, Configuration, _geometryExtractor);
                    }
                }
            }

            if (_cancellation.IsCancellationRequested)
            {
                yield break;
            }

            foreach (Category subCategory in _subCategories)
            {
                if (_cancellation.IsCancellationRequested)
                {
                    yield break;
                }

                // Contains is case-sensitive, so only names with "Tags" in exactly that case are
                // skipped. ShouldIncludeCategory was already applied when collecting, so only the
                // name filter is checked here.
                if (!subCategory.Name.Contains("Tags"))
                {
                    bool categoryNameSatisfiesFilter = _categoryNameFilter == null || _categoryNameFilter(subCategory.Name);
                    if (categoryNameSatisfiesFilter)
                    {
                        Logger.Info($"Category: {subCategory.Name}");
                        yield return new RevitCategory(this, subCategory, Configuration, _geometryExtractor);
                    }
                }
            }

            var cornices = new FilteredElementCollector(_document);
            cornices.WherePasses(new ElementCategoryFilter(BuiltInCategory.OST_Cornices));
            // The Where runs lazily and each yielded category is added to _allCategories before
            // the next check. Many cornice elements sharing one category therefore produce it
            // once.
            foreach (Category category in cornices.ToElements().Select(element => element.Category).Where(cat => _allCategories.All(prev => prev.Name != cat.Name)))
            {
                if (_cancellation.IsCancellationRequested)
                {
                    // This is the last loop, so break ends the iterator just as yield break would.
                    break;
                }

                Logger.Info($"Category: {category.Name}");

                _allCategories.Add(category);
                yield return new RevitCategory(this, category, Configuration, _geometryExtractor);
            }
        }
        private readonly List<Category> _subCategories = new List<Category>();
        private readonly List<Category> _allCategories = new List<Category>();

        /// <summary>
        /// False when no configuration or extraction list exists. A configured entry with an Id
        /// matches by id alone. One without an Id matches by exact name. For example, {Id = null,
        /// Name = "Walls"} matches any category named "Walls".
        /// </summary>
        private bool ShouldIncludeCategory(Category category)
        {
            return Configuration != null && Configuration.CategoriesToExtract != null &&
                   Configuration.CategoriesToExtract.Any(c =>
                                                         {
                                                             if (c.Id.HasValue && category.Id != null)
                                                             {
                                                                 return c.Id.Value == category.Id.IntegerValue;
                                                             }

                                                             return c.Name == category.Name;
                                                         });
        }
        /// <summary>
        /// Built once under a lock with a second null check, then reused, so later category changes
        /// in the document are not reflected. It holds each category followed by its direct
        /// subcategories only, one level deep.
        /// </summary>
        public ICollection<ApplicationCategory> CategoryNames
        {
            get
            {
                if (_categoryNames == null)
                {
                    lock (this)
                    {
                        if (_categoryNames == null)
                        {
                            _categoryNames = new List<ApplicationCategory>();
                            foreach (Category cat in Document.Settings.Categories)
                            {
                                _categoryNames.Add(new ApplicationCategory(cat.Name, cat.Id.IntegerValue));
                                _categoryNames.AddRange(cat.SubCategories.Cast<Category>().Select(sub => new ApplicationCategory(sub.Name, sub.Id.IntegerValue)));
                            }
                        }
                    }
                }
                return _categoryNames;
            }
        }
        private System.Collections.Generic.List<ApplicationCategory> _categoryNames;
        private Lazy<Dictionary<string, int>> _materials;
        /// <summary>
        /// Reading this triggers the lazy material scan.
        /// </summary>
        public IEnumerable<String> MaterialNames => _materials.Value.Keys;

        /// <summary>
        /// Exact-key lookup with the default comparer, so the name is case-sensitive. Returns null
        /// when no material has that name.
        /// </summary>
        public Element GetMaterialByName(string name)
        {
            int id;
            if(_materials.Value.TryGetValue(name, out id))
            {
                return GetElement(new ElementId(id));
            }
            return null;
        }
        /// <summary>
        /// Builds a new flat list on each read, pairing each definition's index with every one of
        /// its values.
        /// </summary>
        public ICollection<EnumCatalogItem> EnumCatalog
        {
            get
            {
                var result = new List<EnumCatalogItem>();

                foreach(var kvp in enumIndex)
                {
                    result.AddRange(kvp.Value.Values.Select(s => new EnumCatalogItem(kvp.Value.Index, s)));
                }

                return result;
            }
        }
        /// <summary>
        /// Never returns null: a missing configuration or list gives an empty list.
        /// </summary>
        public IEnumerable<ApplicationCategory> ReferenceCategories => Configuration == null || Configuration.ReferenceCategories == null
                                                                           ? new List<ApplicationCategory>()
                                                                           : Configuration.ReferenceCategories;

        public IEnumerationMapper EnumerationMapper => Configuration?.EnumerationMapper;

        /// <summary>
        /// Depth-first. The search descends only into subcategories that pass
        /// ShouldIncludeCategory, so children of an excluded subcategory are never visited. The
        /// Contains checks stop a subcategory from being added twice across parents.
        /// </summary>
        private void GetSubCategories(Category category)
        {
            foreach (Category subCategory in category.SubCategories)
            {
                if (ShouldIncludeCategory(subCategory) &&
                    !_allCategories.Contains(subCategory) &&
                    !_subCategories.Contains(subCategory))
                {
                    _subCategories.Add(subCategory);
                    _allCategories.Add(subCategory);

                    GetSubCategories(subCategory);
                }
            }
        }

        public DbDocument Document => _document;
        /// <summary>
        /// Results are cached per integer id. An invalid id, or a workset the table does not
        /// return, falls back to the id as invariant text, so 42 becomes "42", and that fallback is
        /// cached too.
        /// </summary>
        public string GetWorksetName(int worksetIdAsInteger)
        {
            string worksetName;
            if (_worksetNames.TryGetValue(worksetIdAsInteger, out worksetName))
            {
                return worksetName;
            }

            WorksetTable table = _document.GetWorksetTable();
            WorksetId worksetId = new WorksetId(worksetIdAsInteger);
            Workset workset = (WorksetId.InvalidWorksetId == worksetId) ? null : table.GetWorkset(worksetId);
            _worksetNames[worksetIdAsInteger] = workset != null ? workset.Name : worksetIdAsInteger.ToString(CultureInfo.InvariantCulture);

            return _worksetNames[worksetIdAsInteger];
        }
        /// <summary>
        /// The handle is the enum's full type name. The definition is created on the first
        /// registration only, from the enum's names passed through SplitCamelCase. Every call still
        /// adds a manifest entry. For example, registering enum A, then B, then A again returns 1,
        /// 2, 1.
        /// </summary>
        public int RegisterEnum<T>(int sourceId, string propertyName) where T : struct, IConvertible
        {
            RevitEnumDefinition def = null;

            string enumHandle = typeof(T).FullName;

            if(!enumIndex.TryGetValue(enumHandle, out def))
            {
                def = new RevitEnumDefinition(enumIndex.Count + 1, from s in Enum.GetNames(typeof(T))
                                                                   select s.SplitCamelCase());
                enumIndex.Add(enumHandle, def);
            }
            enumManifest.Add(enumHandle, new RevitEnumEntry(sourceId, propertyName));

            return def.Index;
        }
        /// <summary>
        /// Shares enumIndex with the generic overload. The values are used only when the handle is
        /// new, so values passed for an already registered handle are ignored.
        /// </summary>
        public int RegisterEnum(int sourceId, string propertyName, string enumHandle, IEnumerable<string> values)
        {
            RevitEnumDefinition def = null;

            if(!enumIndex.TryGetValue(enumHandle, out def))
            {
                def = new RevitEnumDefinition(enumIndex.Count + 1, values);
                enumIndex.Add(enumHandle, def);
            }
            enumManifest.Add(enumHandle, new RevitEnumEntry(sourceId, propertyName));

            return def.Index;
        }
        public PublisherConfiguration Configuration { get; set; }

        /// <summary>
        /// Built-in parameters never count as custom. Any other definition counts only when the
        /// document binds it through an ElementBinding whose categories include the given category.
        /// </summary>
        public bool IsCustom(Definition definition, Category category)
        {
            if (definition is InternalDefinition)
            {
                if (((InternalDefinition)definition).BuiltInParameter != BuiltInParameter.INVALID)
                {
                    return false;
                }
            }

            if (_document.ParameterBindings.Contains(definition))
            {
                if (_document.ParameterBindings[definition] is ElementBinding elementBinding)
                {
                    return elementBinding.Categories.Contains(category);
                }
            }

            return false;
        }
        private Dictionary<int, Dictionary<string, int>> _categoryInstanceNameIdCache;

        public Dictionary<int, Dictionary<string, int>> CategoryInstanceNameIdCache
        {
            // Created on first read. Setting null makes the next read start a new empty cache.
            get { return _categoryInstanceNameIdCache ?? (_categoryInstanceNameIdCache = new Dictionary<int, Dictionary<string, int>>()); }
            set { _categoryInstanceNameIdCache = value; }
        }

        /// <summary>
        /// A category without an Id uses key 0, and the lookup for a category is built once and
        /// cached. Names match case-insensitively. The Worksets special case maps user workset
        /// names to ids. Other categories map non-type element names to ids, and the first element
        /// seen wins for a repeated name. The method returns -1 when nothing matches.
        /// </summary>
        public int GetReferencedCategoryElementId(ApplicationCategory category, string instanceName)
        {
            int result = -1;

            int categoryIdValue = category.Id.HasValue ? category.Id.Value : 0;
            string categoryName = category.Name;

            if (!CategoryInstanceNameIdCache.ContainsKey(categoryIdValue))
            {
                // Only a category with no Id and the name "worksets" (any case) is resolved
                // against worksets instead of elements.
                if (categoryIdValue == 0 && categoryName.Equals("worksets", StringComparison.InvariantCultureIgnoreCase))
                {
                    FilteredWorksetCollector collector = new FilteredWorksetCollector(_document);
                    collector.OfKind(WorksetKind.UserWorkset);

                    CategoryInstanceNameIdCache[0] = new Dictionary<string, int>(
                        collector.ToDictionary(x => x.Name, x => x.Id.IntegerValue),
                        StringComparer.InvariantCultureIgnoreCase);
                }
                else
                {
                    Dictionary<string, int> nameIdDictionary = new Dictionary<string, int>(StringComparer.InvariantCultureIgnoreCase);

                    var filter = new ElementCategoryFilter(new ElementId(categoryIdValue));
                    foreach (var element in new FilteredElementCollector(_document).WherePasses(filter).WhereElementIsNotElementType())
                    {
                        if (!nameIdDictionary.ContainsKey(element.Name))
                        {
                            nameIdDictionary[element.Name] = element.Id.IntegerValue;
                        }
                    }

                    CategoryInstanceNameIdCache[categoryIdValue] = nameIdDictionary;
                }
            }

            // On a miss TryGetValue sets result to 0, so a miss is set back to -1 here.
            if (!CategoryInstanceNameIdCache[categoryIdValue].TryGetValue(instanceName, out result))
            {
                result = -1;
            }

            return result;
        }

        /// <summary>
        /// Stays null until the first AddPartHostElementId call.
        /// </summary>
        private List<ElementId> _partHostElementIds;

        /// <summary>
        /// Ignores an id that is already present, so each host id is stored once.
        /// </summary>
        public void AddPartHostElementId(ElementId id)
        {
            if (_partHostElementIds == null)
            {
                _partHostElementIds = new List<ElementId>();
            }

            if (!_partHostElementIds.Contains(id))
            {
                _partHostElementIds.Add(id);
            }
        }

        /// <summary>
        /// False when no ids have been added yet, otherwise a membership check.
        /// </summary>
        public bool IsPartHostElementId(ElementId id)
        {
            if (_partHostElementIds == null)
            {
                return false;
            }

            if (_partHostElementIds.Contains(id))
            {
                return true;
            }

            return false;
        }

        private readonly DbDocument _document;
        private readonly Predicate<string> _categoryNameFilter;
        private readonly RevitGeometryExtractor _geometryExtractor;
        /// <summary>
        /// Returns null on InvalidCastException, which UnitSettings uses to skip that unit type.
        /// Other exceptions propagate to the caller.
        /// </summary>
        private FormatOptions GetFormatOptions(UnitType unitType)
        {
            try
            {
                return _document.ProjectUnit.get_FormatOptions(unitType);
            }
            catch (InvalidCastException ice)
            {
                LogManager.GetCurrentClassLogger().Error("GetFormatOptions InvalidCastException: " + ice.Message);
                return null;
            }
        }
        /// <summary>
        /// Defaults to a token that is never cancelled until SetCancellationToken is called.
        /// </summary>
        private CancellationToken _cancellation;
    }
}
