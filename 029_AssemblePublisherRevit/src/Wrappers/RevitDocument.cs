/*
 * Wraps a Revit Document for publishing. It exposes the document's categories, materials,
 * worksets, unit formats, sheet sets and parameter bindings through the publisher interfaces, and
 * hands each category to a RevitCategory along with the shared configuration and geometry
 * extractor. The constructor fixes the view used for extraction, falling back to the view named
 * "{3D}" when the given view is not 3D, and records the transform and project coordinates.
 * Configuration, and RevitSheetsSelection where sheets are wanted, should be set before Categories
 * is enumerated, because the category sequence reads both while it runs. Workset names, materials,
 * category names, instance name ids, registered enums and part host ids are cached for the
 * object's lifetime and filled on first use.
 */
using Assemble.Common.Extensions;
using Assemble.Domain.Entities;
using Assemble.Domain.Interfaces;
using Assemble.Dto.Contracts;
using Assemble.Dto.Contracts.Interfaces;
using Assemble.Publisher.Common;
using Assemble.Publisher.Common.Models.Publish;
using Autodesk.Revit.DB;
using NLog;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Threading;
using Category = Autodesk.Revit.DB.Category;

namespace Assemble.Publisher.Revit.Wrappers
{
    public class RevitDocument : IDocument, IConfigurable, ISheetsProvider
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
        private readonly Document _document;
        /// <summary>
        /// Cache from integer workset id to the name GetWorksetName returned, including the numeric
        /// fallback text for ids with no workset, so each id reaches the workset table at most
        /// once.
        /// </summary>
        private readonly Dictionary<int, string> _worksetNames = new Dictionary<int, string>();
        /// <summary>
        /// Optional name test applied to top-level and sub categories during enumeration; a
        /// category is kept only when it returns true, and null means no name filtering.
        /// </summary>
        private readonly Predicate<string> _categoryNameFilter;
        /// <summary>
        /// Records, per enum key, the (source id, property name) pairs registered against it; the
        /// key is either an enum type's full name or a caller-supplied handle.
        /// </summary>
        private readonly MultiDictionary<string, RevitEnumEntry> enumManifest = MultiDictionary<string, RevitEnumEntry>.NewUnsortedWithUniqueValues();
        /// <summary>
        /// Maps the same keys to their definitions; a definition's Index is one more than the count
        /// at creation, so indexes run 1, 2, 3 in order of first registration across both
        /// RegisterEnum overloads.
        /// </summary>
        private readonly Dictionary<string, RevitEnumDefinition> enumIndex = new Dictionary<string, RevitEnumDefinition>();
        private readonly RevitGeometryExtractor _geometryExtractor;
        /// <summary>
        /// Subcategories queued by GetSubCategories while top-level categories are enumerated; they
        /// are yielded only after all top-level categories.
        /// </summary>
        private readonly List<Category> _subCategories = new List<Category>();
        /// <summary>
        /// Every category yielded or queued so far in the current enumeration; used to skip repeats
        /// and, by name, to drop link categories already seen. Both lists are cleared by the
        /// Categories getter.
        /// </summary>
        private readonly List<Category> _allCategories = new List<Category>();
        private List<ApplicationCategory> _categoryNames;
        /// <summary>
        /// Material name to integer element id, built on first access through MaterialNames or
        /// GetMaterialByName and never refreshed afterward.
        /// </summary>
        private Lazy<Dictionary<string, int>> _materials;
        private CancellationToken _cancellation;
        /// <summary>
        /// Per-category name lookup tables keyed by integer category id; filled by
        /// GetReferencedCategoryElementId.
        /// </summary>
        private Dictionary<int, Dictionary<string, int>> _categoryInstanceNameIdCache;
        private const string _default3dViewName = "{3D}";
        /// <summary>
        /// Created on the first AddPartHostElementId; null means no ids were added yet.
        /// </summary>
        private List<ElementId> _partHostElementIds;
        /// <summary>
        /// Non-null only between StartTransaction and EndTransaction on a non-linked document.
        /// </summary>
        private TransactionGroup _transactionGroup;
        private RevitSheetsSelection _revitSheetsSelection;

        public Element GetElement(ElementId elementId)
        {
            return this._document.GetElement(elementId);
        }

        public Datasource Datasource { get; } = Datasource.Autodesk_Revit;

        public Element GetElement(string uniqueId)
        {
            return this._document.GetElement(uniqueId);
        }

        public IEnumerable<IUnitSetting> UnitSettings
        {
            get
            {
                return UnitUtils.GetAllMeasurableSpecs().Select((unitType) =>
                {
                    // Each read of this property walks all measurable specs again and reads the
                    // document units lazily as the result is enumerated, so specs whose format
                    // options throw are dropped and the result can be shorter than the spec list.
                    try
                    {
                        return new
                        {
                            unitType,
                            FormattingOptions = this._document.GetUnits().GetFormatOptions(unitType)
                        };
                    }
                    catch
                    {
                        // givea dummy record to be filtered in the next query step, can't return null
                        return null;
                    }
                }).Where(unitData =>
                {
                    // filter out invalid settings
                    return unitData != null;
                }).Select(unitData =>
                {
                    // return valid settings
                    return new RevitUnitSetting(unitData.FormattingOptions, unitData.unitType);
                });
            }
        }

        /// <summary>
        /// Set by the constructor and by SetDefault3DView; passed to the sheet attachment category
        /// and consulted for parts visibility during category enumeration.
        /// </summary>
        internal View ActiveView { get; private set; }

        /// <summary>
        /// SourceDocumentId defaults to 0, so a document counts as the host until a caller assigns
        /// a nonzero source id.
        /// </summary>
        public bool IsHostDocument
        {
            get
            {
                return this.SourceDocumentId == 0;
            }
        }

        /// <summary>
        /// Create a new RevitDocument
        /// </summary>
        /// <param name="document">The Document containing the data to extract</param>
        /// <param name="activeView">The active view from the document</param>
        /// <param name="categoryNameFilter">A predicate to exclude categories from being exported.</param>
        /// <param name="transform">Load element data using the specified transformation.</param>
        /// <param name="projectPosition">The project position</param>
        public RevitDocument(Document document, View activeView, Predicate<string> categoryNameFilter = null, Transform transform = null, ProjectPosition projectPosition = null)
        {
            this._document = document;
            this.ActiveView = activeView;
            Logger.Debug("RevitDocument({0})", this._document.PathName);
            // Runs after ActiveView is assigned because it inspects it: a 3D view is kept, while
            // any other view or null is replaced by the view named "{3D}" when the document has
            // one and left as given otherwise.
            this.SetDefault3DView();

            // ActiveView can still be null here when no view was passed and no "{3D}" view exists;
            // it is logged only when present.
            if (this.ActiveView != null)
            {
                Logger.Debug("ActiveView({0})", this.ActiveView.Name);
            }

            // A null transform falls back to Transform.Identity, which leaves element coordinates
            // unchanged.
            this.DocumentTransform = transform ?? Transform.Identity;

            this._categoryNameFilter = categoryNameFilter;
            this._geometryExtractor = new RevitGeometryExtractor(this);
            // Deferred so the material scan runs only if materials are asked for; two materials
            // with the same name keep the id of the one collected last, since the indexer
            // overwrites.
            this._materials = new Lazy<Dictionary<string, int>>(() =>
            {
                var dictionary = new Dictionary<string, int>();

                var materialsCollection = new FilteredElementCollector(this._document);
                materialsCollection.WherePasses(new ElementClassFilter(typeof(Material)));

                foreach (var item in materialsCollection.ToElements())
                {
                    dictionary[item.Name] = item.Id.IntegerValue;
                }

                return dictionary;
            });
            // Without a project position Coordinates stays null. With one, the east-west,
            // north-south and elevation offsets become the origin's X, Y and Z and the angle
            // becomes a rotation about Z, each narrowed to float; e.g. EastWest 10.5, NorthSouth
            // -3, Elevation 0, Angle 0.25 give origin (10.5, -3, 0) and rotation (0, 0, 0.25).
            if (projectPosition != null)
            {
                this.Coordinates = new Coordinates()
                {
                    Origin = new Vector3(Convert.ToSingle(projectPosition.EastWest), Convert.ToSingle(projectPosition.NorthSouth), Convert.ToSingle(projectPosition.Elevation)),
                    Rotation = new Vector3(0f, 0f, Convert.ToSingle(projectPosition.Angle))
                };
            }
        }

        /// <summary>
        /// Set by the constructor to the given transform or to the identity transform.
        /// </summary>
        public Transform DocumentTransform { get; set; }

        public Coordinates Coordinates { get; set; }
        /// <summary>
        /// Not assigned in this class; Coordinates holds the value derived from the project
        /// position.
        /// </summary>
        public Coordinates PublishCoordinates { get; set; }

        /// <summary>
        /// Derived from the document path in two steps, e.g. a path ending in Tower.rvt gives
        /// FileName "Tower.rvt" and Name "Tower".
        /// </summary>
        public String Name
        {
            get
            {
                return Path.GetFileNameWithoutExtension(FileName);
            }
        }

        public String FileName
        {
            get
            {
                return Path.GetFileName(FilePath);
            }
        }

        public String FilePath
        {
            get
            {
                return this._document.PathName;
            }
        }

        /// <summary>
        /// 0 marks the host document; see IsHostDocument.
        /// </summary>
        public long SourceDocumentId { get; set; }
        public string SourceDocumentUniqueId { get; set; }

        /// <summary>
        /// Linked documents get no transaction group, which makes the later EndTransaction a no-op.
        /// A call while a group is already open reuses that group rather than starting a second
        /// one.
        /// </summary>
        public void StartTransaction()
        {
            if (this._document.IsLinked)
            {
                return;
            }

            if (this._transactionGroup == null)
            {
                this._transactionGroup = new TransactionGroup(this._document, "Assemble Publishing");
                this._transactionGroup.Start();
            }
        }

        /// <summary>
        /// Returns at once when no group is open, as for a linked document or a repeated end call.
        /// Otherwise the group is committed or rolled back, disposed, and the field cleared so a
        /// later StartTransaction opens a new group.
        /// </summary>
        public void EndTransaction(bool rollback)
        {
            if (this._transactionGroup == null)
            {
                return;
            }

            if (rollback)
            {
                this._transactionGroup.RollBack();
            }
            else
            {
                this._transactionGroup.Commit();
            }

            this._transactionGroup.Dispose();
            this._transactionGroup = null;
        }

        /// <summary>
        /// In this class the token is checked only while Categories is being enumerated; a cancel
        /// ends that sequence early instead of throwing.
        /// </summary>
        public void SetCancellationToken(CancellationToken token)
        {
            this._cancellation = token;
        }

        public RevitSheetsSelection RevitSheetsSelection
        {
            get
            {
                return this._revitSheetsSelection;
            }

            set
            {
                // Assigning a selection immediately scans the document for sheet sets and stores
                // them on the assigned object; ToList forces the deferred GetAvailableSheetSets to
                // run now, logging each set.
                this._revitSheetsSelection = value;
                this._revitSheetsSelection.AvailableSheetSets = GetAvailableSheetSets().ToList();
            }
        }

        /// <summary>
        /// Exposes the same object through ISheetsProvider; null until RevitSheetsSelection is set.
        /// </summary>
        public ISheetsSelection SheetsSelection
        {
            get
            {
                return this.RevitSheetsSelection;
            }
        }

        /// <summary>
        /// Iterator: nothing is collected or logged until the caller enumerates it, and each
        /// enumeration collects again. Sheet sets are identified by UniqueId rather than by element
        /// id.
        /// </summary>
        private IEnumerable<SheetSet> GetAvailableSheetSets()
        {
            var collector = new FilteredElementCollector(this._document);
            var sheetSetCollector = collector.OfClass(typeof(ViewSheetSet));
            var result = sheetSetCollector.ToElements();
            Logger.Info("Available Sheet Sets:");
            foreach (var sheetSet in result)
            {
                Logger.Info(sheetSet.Name + " (" + sheetSet.UniqueId + ")");
                yield return new SheetSet()
                {
                    Id = sheetSet.UniqueId,
                    Name = sheetSet.Name
                };
            }
        }

        /// <summary>
        /// Public so callers can run it again; it never replaces a 3D active view, and leaves
        /// ActiveView unchanged when no view is named exactly "{3D}", since Equals here is
        /// case-sensitive.
        /// </summary>
        public void SetDefault3DView()
        {
            if (this.ActiveView != null && this.ActiveView.ViewType == ViewType.ThreeD)
            {
                return;
            }

            var collection = new FilteredElementCollector(this._document);
            collection = collection.OfCategory(BuiltInCategory.OST_Views);
            var viewElements = collection.ToElements().ToList();

            // Takes the first element of the views category with that name; the cast yields null
            // if that element is not a View.
            var view3d = viewElements.FirstOrDefault(x => x.Name.Equals(_default3dViewName)) as View;
            if (view3d != null)
            {
                this.ActiveView = view3d;
            }
        }

        public IEnumerable<ICategory> Categories
        {
            get
            {
                // The two lists are reset when the property is read but filled only as the
                // returned sequence is enumerated, so they reflect just the part consumed so far.
                this._allCategories.Clear();
                this._subCategories.Clear();
                return this.GetUpdatedCategories();

            }
        }

        /// <summary>
        /// Yields categories in a fixed order: the sheet attachment category, the phases category,
        /// the worksets category, the parts category when the view shows only parts, filtered
        /// top-level categories, their queued subcategories, and finally categories of link
        /// elements not already seen. Configuration is read unconditionally at the worksets step.
        /// </summary>
        private IEnumerable<ICategory> GetUpdatedCategories()
        {
            var sheetCollection = new FilteredElementCollector(this._document);
            sheetCollection.WherePasses(new ElementClassFilter(typeof(ViewSheet)));
            Logger.Info(string.Format("SheetsSelection: {0}", SheetsSelection));

            // The attachment category is produced only when a sheet set other than NoSheets is
            // selected and the configuration has a reference category named "Sheet Views";
            // SingleOrDefault throws if more than one has that name.
            if (this.SheetsSelection != null && this.SheetsSelection.SelectedSheetSet != SheetSet.NoSheets)
            {
                var attachmentCategoty = this.Configuration.ReferenceCategories.SingleOrDefault(c => c.Name == "Sheet Views");
                if (attachmentCategoty != null)
                {
                    yield return new RevitAttachmentCategory(this._document, attachmentCategoty, this.ActiveView)
                    {
                        SheetsSelection = this.SheetsSelection
                    };
                }
            }

            Logger.Info("phasesCategory:");
            // Takes the category of the first phase only; it bypasses the name filter and
            // ShouldIncludeCategory and is added to _allCategories so the link step cannot repeat
            // it by name.
            var phasesCategory = this._document.Phases.Cast<Phase>().Select(phase => phase.Category).FirstOrDefault();
            if (phasesCategory != null)
            {
                this._allCategories.Add(phasesCategory);
                yield return new RevitCategory(this, phasesCategory, this.Configuration, this._geometryExtractor);
            }

            Logger.Info("Worksets:");
            // Yielded whenever the configuration lists a reference category named "Worksets";
            // unlike the others it is not added to _allCategories.
            if (this.Configuration.ReferenceCategories.Any(c => c.Name == "Worksets"))
            {
                var worksetsCollection = (new FilteredWorksetCollector(this._document)).OfKind(WorksetKind.UserWorkset);
                yield return new RevitWorksetCategory(worksetsCollection, this);
            }

            Category partsCategory = null;
            var processPartsCategory = true;
            // When the active view shows only parts, the parts category is yielded up front
            // without the name filter or the configuration check, and the main loop skips it by id
            // so it is not yielded twice. In any other case parts go through the normal filters.
            if (this.ActiveView != null && this.ActiveView.PartsVisibility == PartsVisibility.ShowPartsOnly)
            {
                processPartsCategory = false;
                partsCategory = this._document.Settings.Categories[BuiltInCategory.OST_Parts];
                if (partsCategory != null)
                {
                    Logger.Info("Category: " + partsCategory.Name);
                    this._allCategories.Add(partsCategory);
                    yield return new RevitCategory(this, partsCategory, this.Configuration, this._geometryExtractor);
                }
            }

            // build a list of main categories that aren't subcategories
            foreach (Category category in this._document.Settings.Categories)
            {
                // Parts category needs to be excluded
                if (processPartsCategory == false && partsCategory != null && category.Id == partsCategory.Id)
                {
                    continue;
                }

                // Checked per category so a cancel request ends the sequence between items;
                // categories already yielded stay with the caller.
                if (this._cancellation != null && this._cancellation.IsCancellationRequested)
                {
                    yield break;
                }

                // Checks run in this order: parts exclusion, cancellation, the caller's name
                // predicate, then the configuration's extract list.
                if (this._categoryNameFilter != null && !this._categoryNameFilter(category.Name))
                {
                    continue;
                }

                if (!this.ShouldIncludeCategory(category))
                {
                    continue;
                }

                Logger.Info("Category: " + category.Name);
                this._allCategories.Add(category);
                // Queues matching subcategories recursively before this category is yielded; they
                // come out only after every top-level category.
                this.GetSubCategories(category);
                yield return new RevitCategory(this, category, this.Configuration, this._geometryExtractor);
            }

            // Catches a cancel raised after the last top-level category, before the subcategory
            // phase starts.
            if (this._cancellation != null && this._cancellation.IsCancellationRequested)
            {
                yield break;
            }

            // Sub categories have been added to _subCategories in the block above
            // iterate over sub categories keeping ones where the name does not
            // contain "Tags"
            foreach (var subCategory in this._subCategories)
            {
                if (this._cancellation != null && this._cancellation.IsCancellationRequested)
                {
                    yield break;
                }

                // ShouldIncludeCategory is not repeated here because GetSubCategories already
                // applied it. The Contains test is case-sensitive, so a name with "Tags" is
                // dropped while one with lower-case "tags" is kept.
                if (subCategory.Name.Contains("Tags"))
                {
                    continue;
                }

                if (this._categoryNameFilter != null && !this._categoryNameFilter(subCategory.Name))
                {
                    continue;
                }

                Logger.Info("Category: " + subCategory.Name);
                yield return new RevitCategory(this, subCategory, this.Configuration, this._geometryExtractor);
            }

            // special named categories that aren't exposed by Document.Settings.Categories
            var specialCategories = new FilteredElementCollector(this._document);
            specialCategories.WherePasses(new ElementCategoryFilter(BuiltInCategory.OST_RvtLinks));
            // Uniqueness is by name against _allCategories. Because the query is lazy and the loop
            // adds each category it yields, many link elements sharing one category produce it
            // once: the first passes and is added, and later elements with the same category name
            // fail the All test.
            var uniqueCategories = specialCategories.ToElements().Select(element => element.Category).Where(cat => this._allCategories.All(prev => prev.Name != cat.Name));
            foreach (var category in uniqueCategories)
            {
                if (this._cancellation != null && this._cancellation.IsCancellationRequested)
                {
                    yield break;
                }

                Logger.Info("Category: " + category.Name);
                this._allCategories.Add(category);
                yield return new RevitCategory(this, category, this.Configuration, this._geometryExtractor);
            }

        }

        private bool ShouldIncludeCategory(Category category)
        {
            // False when there is no configuration or no extract list. An entry with an Id is
            // matched by integer id when the category also has one, otherwise by exact name; e.g.
            // an entry with Id 42 matches a category whose id is 42 whatever its name, and an
            // entry with only the name "Doors" matches by name.
            return this.Configuration is {CategoriesToExtract: { }} && this.Configuration.CategoriesToExtract.Any(c => c.Id.HasValue && category.Id != null ? c.Id.Value == category.Id.IntegerValue : c.Name == category.Name);
        }

        /// <summary>
        /// Gets the category names in the document.
        /// </summary>
        public ICollection<ApplicationCategory> CategoryNames
        {
            get
            {
                // The unlocked check returns the cached list; the second check inside the lock
                // stops a thread that waited on the lock from building the list again.
                if (this._categoryNames != null)
                {
                    return this._categoryNames;
                }

                lock (this)
                {
                    if (this._categoryNames != null)
                    {
                        return this._categoryNames;
                    }

                    this._categoryNames = new List<ApplicationCategory>();

                    // Unlike GetSubCategories this goes one level deep: each top-level category
                    // followed by its direct subcategories, unfiltered, and the list is never
                    // rebuilt.
                    foreach (Category cat in this.Document.Settings.Categories)
                    {
                        this._categoryNames.Add(new ApplicationCategory(cat.Name, cat.Id.IntegerValue));
                        this._categoryNames.AddRange(cat.SubCategories.Cast<Category>().Select(sub => new ApplicationCategory(sub.Name, sub.Id.IntegerValue)));
                    }

                    return this._categoryNames;
                }
            }
        }

        public IEnumerable<string> MaterialNames
        {
            get
            {
                // Reading this forces the lazy material scan on first use.
                return this._materials.Value.Keys;
            }
        }

        public Element GetMaterialByName(string name)
        {
            // Exact, case-sensitive name lookup; unknown names give null.
            if (this._materials.Value.TryGetValue(name, out int id))
            {
                return this.GetElement(new ElementId(id));
            }

            return null;
        }

        public ICollection<EnumCatalogItem> EnumCatalog
        {
            get
            {
                // Built fresh on every read: one item per value of every registered definition,
                // each tagged with its definition's index, so a definition with three values
                // yields three items.
                var collection = new List<EnumCatalogItem>();

                foreach (KeyValuePair<string, RevitEnumDefinition> kvp in this.enumIndex)
                {
                    collection.AddRange(kvp.Value.Values.Select(s => new EnumCatalogItem(kvp.Value.Index, s)));
                }

                return collection;
            }
        }

        public IEnumerable<ApplicationCategory> ReferenceCategories
        {
            get
            {
                // An empty list instead of null lets callers enumerate without a null check.
                if (this.Configuration == null || this.Configuration.ReferenceCategories == null)
                {
                    return new List<ApplicationCategory>();
                }

                return this.Configuration.ReferenceCategories;
            }
        }

        public IEnumerationMapper EnumerationMapper
        {
            get
            {
                // Null when no configuration is set.
                return this.Configuration?.EnumerationMapper;
            }
        }

        /// <summary>
        /// Depth-first walk that adds each included subcategory to both lists before visiting its
        /// children. A subcategory failing ShouldIncludeCategory is skipped together with its
        /// descendants, and one already in either list is neither added nor walked again.
        /// </summary>
        private void GetSubCategories(Category category)
        {
            foreach (Category subCategory in category.SubCategories)
            {
                if (!this.ShouldIncludeCategory(subCategory))
                {
                    continue;
                }

                if (this._allCategories.Contains(subCategory))
                {
                    continue;
                }

                if (this._subCategories.Contains(subCategory))
                {
                    continue;
                }

                this._subCategories.Add(subCategory);
                this._allCategories.Add(subCategory);

                this.GetSubCategories(subCategory);
            }
        }

        /// <summary>
        /// CategoryNames reads the document through this property.
        /// </summary>
        public Document Document
        {
            get
            {
                return this._document;
            }
        }

        /// <summary>
        /// Results, fallbacks included, are cached per id so later calls skip the workset table.
        /// </summary>
        public string GetWorksetName(int worksetIdAsInteger)
        {
            if (this._worksetNames.TryGetValue(worksetIdAsInteger, out string worksetName))
            {
                return worksetName;
            }

            var worksetTable = this._document.GetWorksetTable();

            // The invalid id is never looked up; it and any id the table does not resolve get
            // their number as invariant text, e.g. 57 becomes "57".
            var workset = WorksetId.InvalidWorksetId == new WorksetId(worksetIdAsInteger)
                ? null
                : worksetTable.GetWorkset(new WorksetId(worksetIdAsInteger));

            this._worksetNames[worksetIdAsInteger] = workset != null
                ? workset.Name
                : worksetIdAsInteger.ToString(CultureInfo.InvariantCulture);

            return this._worksetNames[worksetIdAsInteger];
        }

        /// <summary>
        /// Registers a property as using the enum type T. The first registration of a type creates
        /// its definition with the next index and the enum's member names passed through
        /// SplitCamelCase; later registrations of the same type reuse it. Each call records the
        /// property in the manifest and returns the definition's index, so two properties
        /// registered against one enum get the same number.
        /// </summary>
        public int RegisterEnum<T>(int sourceId, string propertyName) where T : struct, IConvertible
        {
            RevitEnumDefinition definition = null;
            string templateName = typeof(T).FullName;
            if (!this.enumIndex.TryGetValue(templateName, out definition))
            {
                definition = new RevitEnumDefinition(this.enumIndex.Count + 1, typeof(T).GetEnumNames().Select(s => s.SplitCamelCase()));
                this.enumIndex.Add(templateName, definition);
            }

            this.enumManifest.Add(templateName, new RevitEnumEntry(sourceId, propertyName));

            return definition.Index;
        }

        /// <summary>
        /// Same scheme keyed by enumHandle with caller-supplied values. The values are used only on
        /// the first registration of a handle; a later call with different values keeps the
        /// original list. Handles and type names share one index table, so indexes stay distinct
        /// across both overloads.
        /// </summary>
        public int RegisterEnum(int sourceId, string propertyName, string enumHandle, IEnumerable<string> values)
        {
            RevitEnumDefinition definition = null;
            if (!this.enumIndex.TryGetValue(enumHandle, out definition))
            {
                definition = new RevitEnumDefinition(this.enumIndex.Count + 1, values);
                this.enumIndex.Add(enumHandle, definition);
            }

            this.enumManifest.Add(enumHandle, new RevitEnumEntry(sourceId, propertyName));

            return definition.Index;
        }

        public PublisherConfiguration Configuration { get; set; }

        /// <summary>
        /// Built-in parameters are never custom. Any other definition counts as custom for a
        /// category only when the document binds it through an element binding that includes that
        /// category; unbound definitions give false.
        /// </summary>
        public bool IsCustom(Definition definition, Category category)
        {
            var md = definition as InternalDefinition;
            if (md != null && md.BuiltInParameter != BuiltInParameter.INVALID)
            {
                return false;
            }

            if (this._document.ParameterBindings.Contains(definition))
            {
                var binding = this._document.ParameterBindings[definition] as ElementBinding;
                if (binding != null)
                {
                    return binding.Categories.Contains(category);
                }
            }

            return false;
        }

        /// <summary>
        /// Created empty on first read; assigning replaces the shared cache, and assigning null
        /// makes the next read start a new one.
        /// </summary>
        public Dictionary<int, Dictionary<string, int>> CategoryInstanceNameIdCache
        {
            get
            {
                return this._categoryInstanceNameIdCache ?? (this._categoryInstanceNameIdCache = new Dictionary<int, Dictionary<string, int>>());
            }

            set
            {
                this._categoryInstanceNameIdCache = value;
            }
        }

        /// <summary>
        /// Looks up an element id by instance name within a category, building that category's name
        /// table on first request and reusing it afterward. A category without an Id uses key 0.
        /// Returns -1 when the name is not found.
        /// </summary>
        public int GetReferencedCategoryElementId(ApplicationCategory category, string instanceName)
        {
            var id = -1;
            var categoryId = category.Id.HasValue ? category.Id.Value : 0;
            var categoryName = category.Name;
            if (this.CategoryInstanceNameIdCache.ContainsKey(categoryId) == false)
            {
                // Key 0 together with the name worksets in any letter case switches to user
                // worksets, mapping workset names to workset ids instead of element ids.
                if (categoryId == 0 && categoryName.Equals("worksets", StringComparison.InvariantCultureIgnoreCase))
                {
                    var collection = (new FilteredWorksetCollector(this._document)).OfKind(WorksetKind.UserWorkset);
                    this.CategoryInstanceNameIdCache[0] = new Dictionary<string, int>(collection.ToDictionary(x => x.Name, y => y.Id.IntegerValue), StringComparer.InvariantCultureIgnoreCase);
                }
                else
                {
                    // Other categories collect instance elements only, excluding element types;
                    // names compare case-insensitively and the first element found keeps a name,
                    // so "Door 1" and "DOOR 1" resolve to the same id.
                    var dictionary = new Dictionary<string, int>(StringComparer.InvariantCultureIgnoreCase);
                    ElementFilter filter = new ElementCategoryFilter(new ElementId(categoryId));
                    var collector = new FilteredElementCollector(this._document);
                    var collection = collector.WherePasses(filter).WhereElementIsNotElementType();
                    foreach (var element in collection)
                    {
                        if (dictionary.ContainsKey(element.Name) == false)
                        {
                            dictionary[element.Name] = element.Id.IntegerValue;
                        }
                    }
                    this.CategoryInstanceNameIdCache[categoryId] = dictionary;
                }
            }

            // TryGetValue writes 0 to id when the name is missing, so a miss is set back to -1
            // here.
            if (!this.CategoryInstanceNameIdCache[categoryId].TryGetValue(instanceName, out id))
            {
                id = -1;
            }

            return id;
        }

        /// <summary>
        /// Keeps each id once; the list is created on demand and searched linearly.
        /// </summary>
        public void AddPartHostElementId(ElementId id)
        {
            if (this._partHostElementIds == null)
            {
                this._partHostElementIds = new List<ElementId>();
            }

            if (this._partHostElementIds.Contains(id) == false)
            {
                this._partHostElementIds.Add(id);
            }
        }

        /// <summary>
        /// False before any id was added.
        /// </summary>
        public bool IsPartHostElementId(ElementId id)
        {
            if (this._partHostElementIds == null)
            {
                return false;
            }

            return this._partHostElementIds.Contains(id) ? true : false;
        }

        /// <summary>
        /// Label table from Revit spec type ids to parameter type names. Labels mostly echo the
        /// spec name, some with a discipline prefix (AirFlow becomes "HVACAirflow", Current becomes
        /// "ElectricalCurrent") and a few renamed (WireDiameter becomes "WireSize"). A spec not
        /// listed has no entry. The field is public, mutable and filled per instance.
        /// </summary>
        public Dictionary<ForgeTypeId, string> ParameterTypes = new Dictionary<ForgeTypeId, string>()
        {
            { SpecTypeId.String.Text, "Text" },
            { SpecTypeId.Int.Integer, "Integer" },
            { SpecTypeId.Number, "Number" },
            { SpecTypeId.Length, "Length" },
            { SpecTypeId.Area, "Area" },
            { SpecTypeId.Volume, "Volume" },
            { SpecTypeId.Angle, "Angle" },
            { SpecTypeId.String.Url, "URL" },
            { SpecTypeId.Reference.Material, "Material" },
            { SpecTypeId.Boolean.YesNo, "YesNo" },
            { SpecTypeId.Force, "Force" },
            { SpecTypeId.LinearForce, "LinearForce" },
            { SpecTypeId.AreaForce, "AreaForce" },
            { SpecTypeId.Moment, "Moment" },
            { SpecTypeId.Int.NumberOfPoles, "NumberOfPoles" },
            { SpecTypeId.Reference.LoadClassification, "LoadClassification" },
            { SpecTypeId.String.MultilineText, "MultilineText" },
            { SpecTypeId.Custom, "Custom" },
            { SpecTypeId.HvacDensity, "HVACDensity" },
            { SpecTypeId.HvacEnergy, "HVACEnergy" },
            { SpecTypeId.HvacFriction, "HVACFriction" },
            { SpecTypeId.HvacPower, "HVACPower" },
            { SpecTypeId.HvacPowerDensity, "HVACPowerDensity" },
            { SpecTypeId.HvacPressure, "HVACPressure" },
            { SpecTypeId.HvacTemperature, "HVACTemperature" },
            { SpecTypeId.HvacVelocity, "HVACVelocity" },
            { SpecTypeId.AirFlow, "HVACAirflow" },
            { SpecTypeId.DuctSize, "HVACDuctSize" },
            { SpecTypeId.CrossSection, "HVACCrossSection" },
            { SpecTypeId.HeatGain, "HVACHeatGain" },
            { SpecTypeId.Current, "ElectricalCurrent" },
            { SpecTypeId.ElectricalPotential, "ElectricalPotential" },
            { SpecTypeId.ElectricalFrequency, "ElectricalFrequency" },
            { SpecTypeId.Illuminance, "ElectricalIlluminance" },
            { SpecTypeId.LuminousFlux, "ElectricalLuminousFlux" },
            { SpecTypeId.ElectricalPower, "ElectricalPower" },
            { SpecTypeId.HvacRoughness, "HVACRoughness" },
            { SpecTypeId.ApparentPower, "ElectricalApparentPower" },
            { SpecTypeId.ElectricalPowerDensity, "ElectricalPowerDensity" },
            { SpecTypeId.PipingDensity, "PipingDensity" },
            { SpecTypeId.Flow, "PipingFlow" },
            { SpecTypeId.PipingFriction, "PipingFriction" },
            { SpecTypeId.PipingPressure, "PipingPressure" },
            { SpecTypeId.PipingTemperature, "PipingTemperature" },
            { SpecTypeId.PipingVelocity, "PipingVelocity" },
            { SpecTypeId.PipingViscosity, "PipingViscosity" },
            { SpecTypeId.PipeSize, "PipeSize" },
            { SpecTypeId.PipingRoughness, "PipingRoughness" },
            { SpecTypeId.Stress, "Stress" },
            { SpecTypeId.UnitWeight, "UnitWeight" },
            { SpecTypeId.ThermalExpansionCoefficient, "ThermalExpansion" },
            { SpecTypeId.LinearMoment, "LinearMoment" },
            { SpecTypeId.PipingVolume, "PipingVolume" },
            { SpecTypeId.HvacViscosity, "HVACViscosity" },
            { SpecTypeId.HeatTransferCoefficient, "HVACCoefficientOfHeatTransfer" },
            { SpecTypeId.AirFlowDensity, "HVACAirflowDensity" },
            { SpecTypeId.Slope, "Slope" },
            { SpecTypeId.CoolingLoad, "HVACCoolingLoad" },
            { SpecTypeId.CoolingLoadDividedByArea, "HVACCoolingLoadDividedByArea" },
            { SpecTypeId.CoolingLoadDividedByVolume, "HVACCoolingLoadDividedByVolume" },
            { SpecTypeId.HeatingLoad, "HVACHeatingLoad" },
            { SpecTypeId.HeatingLoadDividedByArea, "HVACHeatingLoadDividedByArea" },
            { SpecTypeId.HeatingLoadDividedByVolume, "HVACHeatingLoadDividedByVolume" },
            { SpecTypeId.AirFlowDividedByVolume, "HVACAirflowDividedByVolume" },
            { SpecTypeId.AirFlowDividedByCoolingLoad, "HVACAirflowDividedByCoolingLoad" },
            { SpecTypeId.AreaDividedByCoolingLoad, "HVACAreaDividedByCoolingLoad" },
            { SpecTypeId.WireDiameter, "WireSize" },
            { SpecTypeId.HvacSlope, "HVACSlope" },
            { SpecTypeId.PipingSlope, "PipingSlope" },
            { SpecTypeId.Currency, "Currency" },
            { SpecTypeId.Efficacy, "ElectricalEfficacy" },
            { SpecTypeId.Wattage, "ElectricalWattage" },
            { SpecTypeId.ColorTemperature, "ColorTemperature" },
            { SpecTypeId.LuminousIntensity, "ElectricalLuminousIntensity" },
            { SpecTypeId.Luminance, "ElectricalLuminance" },
            { SpecTypeId.AreaDividedByHeatingLoad, "HVACAreaDividedByHeatingLoad" },
            { SpecTypeId.Factor, "HVACFactor" },
            { SpecTypeId.ElectricalTemperature, "ElectricalTemperature" },
            { SpecTypeId.CableTraySize, "ElectricalCableTraySize" },
            { SpecTypeId.ConduitSize, "ElectricalConduitSize" },
            { SpecTypeId.ReinforcementVolume, "ReinforcementVolume" },
            { SpecTypeId.ReinforcementLength, "ReinforcementLength" },
            { SpecTypeId.DemandFactor, "ElectricalDemandFactor" },
            { SpecTypeId.DuctInsulationThickness, "HVACDuctInsulationThickness" },
            { SpecTypeId.DuctLiningThickness, "HVACDuctLiningThickness" },
            { SpecTypeId.PipeInsulationThickness, "PipeInsulationThickness" },
            { SpecTypeId.ThermalResistance, "HVACThermalResistance" },
            { SpecTypeId.ThermalMass, "HVACThermalMass" },
            { SpecTypeId.Acceleration, "Acceleration" },
            { SpecTypeId.BarDiameter, "BarDiameter" },
            { SpecTypeId.CrackWidth, "CrackWidth" },
            { SpecTypeId.Displacement, "DisplacementDeflection" },
            { SpecTypeId.Energy, "Energy" },
            { SpecTypeId.StructuralFrequency, "StructuralFrequency" },
            { SpecTypeId.Mass, "Mass" },
            { SpecTypeId.MassPerUnitLength, "MassPerUnitLength" },
            { SpecTypeId.MomentOfInertia, "MomentOfInertia" },
            { SpecTypeId.SurfaceAreaPerUnitLength, "SurfaceArea" },
            { SpecTypeId.Period, "Period" },
            { SpecTypeId.Pulsation, "Pulsation" },
            { SpecTypeId.ReinforcementArea, "ReinforcementArea" },
            { SpecTypeId.ReinforcementAreaPerUnitLength, "ReinforcementAreaPerUnitLength" },
            { SpecTypeId.ReinforcementCover, "ReinforcementCover" },
            { SpecTypeId.ReinforcementSpacing, "ReinforcementSpacing" },
            { SpecTypeId.Rotation, "Rotation" },
            { SpecTypeId.SectionArea, "SectionArea" },
            { SpecTypeId.SectionDimension, "SectionDimension" },
            { SpecTypeId.SectionModulus, "SectionModulus" },
            { SpecTypeId.SectionProperty, "SectionProperty" },
            { SpecTypeId.StructuralVelocity, "StructuralVelocity" },
            { SpecTypeId.WarpingConstant, "WarpingConstant" },
            { SpecTypeId.Weight, "Weight" },
            { SpecTypeId.WeightPerUnitLength, "WeightPerUnitLength" },
            { SpecTypeId.ThermalConductivity, "HVACThermalConductivity" },
            { SpecTypeId.SpecificHeat, "HVACSpecificHeat" },
            { SpecTypeId.SpecificHeatOfVaporization, "HVACSpecificHeatOfVaporization" },
            { SpecTypeId.Permeability, "HVACPermeability" },
            { SpecTypeId.ElectricalResistivity, "ElectricalResistivity" },
            { SpecTypeId.MassDensity, "MassDensity" },
            { SpecTypeId.MassPerUnitArea, "MassPerUnitArea" },
            { SpecTypeId.PipeDimension, "PipeDimension" },
            { SpecTypeId.PipingMass, "PipeMass" },
            { SpecTypeId.PipeMassPerUnitLength, "PipeMassPerUnitLength" },
            { SpecTypeId.HvacTemperatureDifference, "HVACTemperatureDifference" },
            { SpecTypeId.PipingTemperatureDifference, "PipingTemperatureDifference" },
            { SpecTypeId.ElectricalTemperatureDifference, "ElectricalTemperatureDifference" },
            { SpecTypeId.Time, "TimeInterval" },
            { SpecTypeId.Speed, "Speed" },
            { SpecTypeId.Stationing, "Stationing" },
            { SpecTypeId.Reference.Image, "Image" }
        };
    }
}
