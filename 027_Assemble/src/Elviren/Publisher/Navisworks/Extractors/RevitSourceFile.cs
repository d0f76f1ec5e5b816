/*
 * Turns a Navisworks model tree built from Revit or IFC data into category objects for publishing.
 * GetCategories first walks the tree from the root (for IFC, from the node
 * GetRevitLayerNodeFromIfc picks), dispatching on each node's class name through
 * GetCategoryModelItems, GetInstanceCategories, GetCollectionCategories and GetCategoryItems to
 * collect the items that carry a category. Those items are grouped by the name GetCategoryName
 * resolves, and each group, in name order, becomes one RevitCategory. The walk also sets
 * _xrefsDefined, which is read when categories are built, so collection must finish before any
 * category is created.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Elviren.Publisher.Common.ViewModels.Transfer.Publish;
using Elviren.Wcf.Contracts.Interfaces;
using Autodesk.Navisworks.Api;

namespace Elviren.Publisher.Navisworks.Extractors
{
    //this is essentially the super set of SourceFiles
    internal class RevitSourceFile : BaseSourceFile, ICanSkipDetailItems
    {
        /// <summary>
        /// Set when any top level instance references an external file
        /// </summary>
        private bool _xrefsDefined;

        /// <summary>
        /// Sequence used to track the revit geometry object
        /// </summary>
        private readonly IdGenerator _geometryIdGenerator = new IdGenerator();

        /// <summary>
        /// Constructor used when source model doesnt cohesively reference the source file anymore
        /// </summary>
        public RevitSourceFile(ModelItem rootNode, Units units, string filename, string name, double offsetX, double offsetY, double offsetZ)
            : base(rootNode, units, filename, name, offsetX, offsetY, offsetZ, Public.Data.Projects.Datasource.Revit)
        {
        }

        /// <summary>
        /// Default constructor
        /// </summary>
        public RevitSourceFile(Model model, double offsetX, double offsetY, double offsetZ)
            : this(model.RootItem, model.Units, model.SourceFileName, model.SourceFileName, offsetX, offsetY, offsetZ)
        {
        }

        /// <summary>
        /// This is passed from parent - allows dramatically faster gathering of Revit ObjectIds
        /// </summary>
        public bool SkipDetailItems { get; set; }

        /// <summary>
        /// This basically does two passes to gather categories the first pass gathers unique
        /// category Model Items to prepare the second pass where those unique category items
        /// are paired with their geometry
        /// </summary>
        public override IEnumerable<ICategory> GetCategories()
        {
            // get the unique category model items
            var uniqueCategories = GetUniqueCategoryModelItems();

            // iterate the unique category model items
            var orderedUniqueCategories = uniqueCategories.Select(c => c.Key).OrderBy(name => name);

            // Ordering uses the default string comparer, so a null key (items whose category could
            // not be resolved) sorts first and is dropped by the next check; every other key is
            // visited once, in ascending order.
            foreach (var categoryName in orderedUniqueCategories)
            {
                // exclude uncategorised items, dwg references and center lines
                if (categoryName == null)
                    continue;
                // The DWG test ignores case, but the centre-line and "Lines" tests below are exact
                // matches, so for example "center line" or "LINES" would still produce a category.
                if (categoryName.ToLowerInvariant().Contains(".dwg"))
                    continue;
                if (categoryName == "Center line")
                    continue;
                if (categoryName == "Center Line")
                    continue;
                if (categoryName == "Lines")
                    continue;
                
                    // Each category receives every item grouped under its name plus the two id
                    // generators shared by all categories of this file; because this is an
                    // iterator, the lookup and _xrefsDefined are fully settled before the first
                    // category is yielded.
                    yield return new RevitCategory(categoryName, uniqueCategories[categoryName], PropertyFactory, this, ObjectIdGenerator, _geometryIdGenerator,isIFC, _xrefsDefined)
                    {
                        SourceDocumentId = SourceDocumentId,
                        SourceFileName = Path.GetFileName(Name),
                        GeometryExtractor = GeometryExtractor,
                        ModelTransform = ModelTransform,
                        OffsetX = OffsetX,
                        OffsetY = OffsetY,
                        OffsetZ = OffsetZ,
                        Scale = Scale
                    };

            }
        }

        /// <summary>
        /// This is the first pass that gets the unique category name model items into a collection.
        /// They are an overload of the underlying object categories. These unique items are used
        /// later to pair geometry with them.
        /// </summary>
        private ILookup<string, ModelItem> GetUniqueCategoryModelItems()
        {
            // The list is fully built before ToLookup runs, and the grouping key is resolved with
            // descendant search enabled, so an item with no category of its own is filed under the
            // first category found beneath it.
            var categoryItems = GetCategoryModelItems();
            //collect unique categories
            return categoryItems.ToLookup(SortCategoryName, mi => mi);
        }


        /// <summary>
        /// Finds the node under which IFC category items hang by following only the first child at
        /// each level. Descent stops at a first child that is an IFC building storey (that child is
        /// returned) or a LcRevitLayer/LcRevitGroup (the node holding it is returned). On reaching
        /// a leaf, its grandparent is returned, or failing that its parent or itself. Example: root
        /// → file → LcRevitLayer returns the file node.
        /// </summary>
        private ModelItem GetRevitLayerNodeFromIfc(ModelItem modelItem)
        {
            var child = modelItem.Children.First;
            if (child == null)
            {
                //if the child is null then we are at a leaf node
                if (modelItem.Parent != null && modelItem.Parent.Parent != null)
                {
                    return modelItem.Parent.Parent;
                }

                if (modelItem.Parent != null)
                {
                    return modelItem.Parent;
                }
                return modelItem;
            }
            else
            {
                // These class-name comparisons are case-sensitive, unlike the ignore-case checks
                // in the rest of this class.
                if (child.ClassName.Equals("LcRevitLayer") || child.ClassName.Equals("LcRevitGroup"))
                {

                    var anode = child.GetPropertyValueString("LcOaNode", "LcOaSceneBaseClassUserName");
                    if (!string.IsNullOrEmpty(anode))
                    {
                        // The property value is compared ignoring case, and a storey node is
                        // itself taken as the container of the categories.
                        if (anode.ToLowerInvariant().Equals("ifcbuildingstorey"))
                        {
                            return child;
                        }
                    }
                    return child.Parent;
                }
                else
                {
                    var anode = child.GetPropertyValueString("LcOaNode", "LcOaSceneBaseClassUserName");
                    if (!string.IsNullOrEmpty(anode))
                    {
                        if (anode.ToLowerInvariant().Equals("ifcbuildingstorey"))
                        {
                            return child;
                        }
                    }

                    // Other siblings are never inspected; the search continues only through this
                    // first child.
                    return GetRevitLayerNodeFromIfc(child);
                }
            }

        }

        /// <summary>
        /// Gets the actual AEC category from an Revit Instance or collection
        /// </summary>
        private List<ModelItem> GetInstanceCategories(ModelItem instance)
        {
            //only get legit Revit categories
            var instanceCategories = new List<ModelItem>();
            // Hidden children are filtered out here, as at every level of the walk, so nothing
            // under a hidden node is collected.
            var children = instance.Children.Where(c => !c.IsHidden);
            foreach (var child in children)
            {
                // When SkipDetailItems is set, a child rejected by SkipByIgnoreString is dropped
                // together with its whole subtree.
                if (SkipDetailItems && SkipByIgnoreString(child.DisplayName))
                    continue;

                // Instances and groups recurse into this method while collections hand off to
                // GetCollectionCategories; class names are compared ignoring case.
                if (child.ClassName.Equals("lcrevitinstance", System.StringComparison.OrdinalIgnoreCase))
                {
                    var cats = GetInstanceCategories(child);
                    instanceCategories.AddRange(cats);
                }
                else if (child.ClassName.Equals("lcrevitcollection", System.StringComparison.OrdinalIgnoreCase))
                {
                    var cats = GetCollectionCategories(child);
                    instanceCategories.AddRange(cats);
                }
                else if (child.ClassName.Equals("lcrevitcomposite", System.StringComparison.OrdinalIgnoreCase))
                {
                    // A composite whose category resolves, possibly from a descendant because
                    // findName is on, is collected itself.
                    var categoryExists = GetCategoryName(child);
                    if (categoryExists != null)
                    {
                        instanceCategories.Add(child);

                        // A "Parts" composite also contributes its parent when that parent has a
                        // category, so the element the parts belong to is collected with them; the
                        // Contains check keeps that parent from being added twice within this
                        // call.
                        if (categoryExists.Equals("Parts", System.StringComparison.OrdinalIgnoreCase))
                        {
                            var parent = child.Parent;
                            categoryExists = GetCategoryName(parent);
                            if (categoryExists != null && !instanceCategories.Contains(parent))
                            {

                                instanceCategories.Add(parent);
                            }
                        }
                    }
                    else
                    {
                        // A composite without a category is represented by its parent, added
                        // only once.
                        var parent = child.Parent;
                        categoryExists = GetCategoryName(parent);
                        if (categoryExists != null && !instanceCategories.Contains(parent))
                        {
                            instanceCategories.Add(parent);
                        }
                    }
                }
                else if (child.ClassName.Equals("lcrevitgroup", System.StringComparison.OrdinalIgnoreCase))
                {
                    var cats = GetInstanceCategories(child);
                    instanceCategories.AddRange(cats);
                }
                else if (child.ClassName.Equals("lcrevitlayer", System.StringComparison.OrdinalIgnoreCase) || isIFC)
                {
                    // This branch takes layers and, in IFC models, any child class not matched
                    // above; only its direct non-hidden children with a category are kept, without
                    // descending further.
                    var actChildren = child.Children.Where(c => !c.IsHidden);
                    foreach (var actChild in actChildren)
                    {
                        if (SkipDetailItems && SkipByIgnoreString(actChild.DisplayName))
                            continue;

                        var categoryExists = GetCategoryName(actChild);
                        if (categoryExists != null)
                        {
                            instanceCategories.Add(actChild);
                        }
                    }
                }
            }
            return instanceCategories;
        }

        /// <summary>
        /// Gets the actual AEC category from an Revit Instance or collection
        /// </summary>
        private List<ModelItem> GetCollectionCategories(ModelItem instance)
        {
            //only get legit Revit categories
            var instanceCategories = new List<ModelItem>();
            var children = instance.Children.Where(c => !c.IsHidden);
            foreach (var child in children)
            {
                if (SkipDetailItems && SkipByIgnoreString(child.DisplayName))
                    continue;

                if (child.ClassName.Equals("lcrevitinstance", System.StringComparison.OrdinalIgnoreCase))
                {
                    var cats = GetInstanceCategories(child);
                    instanceCategories.AddRange(cats);
                }
                else if (child.ClassName.Equals("lcrevitcollection", System.StringComparison.OrdinalIgnoreCase))
                {
                    // Unlike in GetInstanceCategories, a nested collection with a category is
                    // taken as one unit and its contents are only walked when it has none.
                    var categoryExists = GetCategoryName(child);
                    if (categoryExists != null)
                    {
                        instanceCategories.Add(child);
                    }
                    else
                    {
                        var cats = GetCollectionCategories(child);
                        instanceCategories.AddRange(cats);
                    }
                }
                else if (child.ClassName.Equals("lcrevitcomposite", System.StringComparison.OrdinalIgnoreCase))
                {

                    // Composites here get no special "Parts" handling; one without a category is
                    // replaced by its parent, added at most once in this call.
                    if (GetCategoryName(child) != null)
                    {
                        instanceCategories.Add(child);
                    }
                    else
                    {
                        var parent = child.Parent;
                        if (GetCategoryName(parent) != null && !instanceCategories.Contains(parent))
                        {
                            instanceCategories.Add(parent);
                        }
                    }
                }
                else if (child.ClassName.Equals("lcrevitgroup", System.StringComparison.OrdinalIgnoreCase))
                {
                    // Groups found under a collection are walked with the instance rules.
                    var cats = GetInstanceCategories(child);
                    instanceCategories.AddRange(cats);
                }
                else if (child.ClassName.Equals("lcrevitlayer", System.StringComparison.OrdinalIgnoreCase) || isIFC)
                {
                    var actChildren = child.Children.Where(c => !c.IsHidden);
                    foreach (var actChild in actChildren)
                    {
                        if (SkipDetailItems && SkipByIgnoreString(actChild.DisplayName))
                            continue;

                        var categoryExists = GetCategoryName(actChild);
                        if (categoryExists != null)
                        {
                            instanceCategories.Add(actChild);
                        }
                    }
                }

            }

            return instanceCategories;
        }

        /// <summary>
        /// Gets the model items that represent the unique category model items.
        /// In Revit the unique categories hang immediately underneath the instance
        /// In IFC there is an extra LcRevitLayer node between those items
        /// </summary>
        private IEnumerable<ModelItem> GetCategoryModelItems()
        {
            var instances = new List<ModelItem>();
            var modelCategoryItems = RootNode;
            // For IFC the walk starts below the root, at the node GetRevitLayerNodeFromIfc
            // chooses, so the intermediate IFC nodes are skipped.
            if (isIFC)
            {
                modelCategoryItems = GetRevitLayerNodeFromIfc(RootNode);
            }
            var children = modelCategoryItems.Children.Where(c => !c.IsHidden);
            foreach (var child in children)
            {
                if (SkipDetailItems && SkipByIgnoreString(child.DisplayName))
                    continue;

                if (child.ClassName.Equals("lcrevitinstance", System.StringComparison.OrdinalIgnoreCase))
                {
                    // Any top-level instance with a non-empty XRef path sets the flag; nothing
                    // clears it, so it stays true for later calls on this object.
                    var xrefValue = child.GetPropertyValueString("LcOaXRefAttribute", "LcOaXRefAttributePath");
                    if (!string.IsNullOrEmpty(xrefValue))
                    {
                        _xrefsDefined = true;
                    }
                    var cats = GetInstanceCategories(child);
                    instances.AddRange(cats);
                }
                else if (child.ClassName.Equals("lcrevitcollection", System.StringComparison.OrdinalIgnoreCase))
                {
                    // A top-level collection with a category is taken as a unit; otherwise its
                    // contents are walked with the collection rules.
                    var categoryExists = GetCategoryName(child);
                    if (categoryExists != null)
                    {
                        instances.Add(child);
                    }
                    else
                    {
                        var cats = GetCollectionCategories(child);
                        instances.AddRange(cats);
                    }
                }
                else if (child.ClassName.Equals("lcrevitgroup", System.StringComparison.OrdinalIgnoreCase))
                {
                    // At the top level a group is walked with the collection rules, whereas nested
                    // groups use the instance rules.
                    var cats = GetCollectionCategories(child);
                    instances.AddRange(cats);
                }
                else if (isIFC && RevitNavisworksExtensions.IsIfcRevitItem(child))
                {
                    // GetCategoryName can return null here, in which case the item is kept.
                    var category =  GetCategoryName(child);
                    // Only an exact, case-sensitive "IFCMECHANICALFASTENER" category is dropped,
                    // and only when SkipDetailItems is set. This branch is tested before the layer
                    // branch, so an item IsIfcRevitItem accepts is kept whole even if its class is
                    // a layer.
                    if (SkipDetailItems && category != null && category.Equals("IFCMECHANICALFASTENER"))
                        continue;
                    else
                        instances.Add(child);
                }
                else if (child.ClassName.Equals("lcrevitlayer", System.StringComparison.OrdinalIgnoreCase))
                {
                    var actChildren = child.Children.Where(c => !c.IsHidden);
                    foreach (var actChild in actChildren)
                    {
                        if (SkipDetailItems && SkipByIgnoreString(actChild.DisplayName))
                            continue;

                        var categoryExists = GetCategoryName(actChild);
                        if (categoryExists != null)
                        {
                            // In IFC models the categorised layer child is not kept itself; its
                            // children are walked with the instance rules instead, while for Revit
                            // the child is the category item.
                            if (isIFC)
                            {
                                var cats = GetInstanceCategories(actChild);
                                instances.AddRange(cats);
                            }
                            else
                            {
                                instances.Add(actChild);
                            }
                        }
                    }

                }
                else if (child.ClassName.Equals("lcopdwglayer", System.StringComparison.OrdinalIgnoreCase))
                {
                    // The DWG layer items are appended to everything gathered so far.
                    instances.AddRange(GetCategoryItems(child));
                }
            }
            return instances;
        }

        /// <summary>
        /// Recursively gathers the child items that carry a category
        /// </summary>
        /// <param name="modelItem"></param>
        /// <returns></returns>
        private List<ModelItem> GetCategoryItems(ModelItem modelItem)
        {
            var instances = new List<ModelItem>();
            var actChildren = modelItem.Children.Where(c => !c.IsHidden);
            foreach (var actChild in actChildren)
            {
                if (SkipDetailItems && SkipByIgnoreString(actChild.DisplayName))
                    continue;

                // Descendant search is turned off so an item counts only by its own category; with
                // it on, an uncategorised group would borrow a descendant's name and be collected
                // whole instead of being descended into. Example: layer → group with no category →
                // line item with a category collects the line item.
                var categoryExists = GetCategoryName(actChild,false);
                if (categoryExists != null)
                {
                    instances.Add(actChild);
                }
                else
                {
                    var children = GetCategoryItems(actChild);
                    instances.AddRange(children);
                }
            }
            return instances;
        }

        /// <summary>
        /// Pulls the Category name from a unique category name model item
        /// </summary>
        private string SortCategoryName(ModelItem modelItem)
        {
            // Uses the default findName, so the grouping key may come from a descendant when the
            // item has none of its own.
            return GetCategoryName(modelItem);
        }

        /// <summary>
        /// Helper to get the category run
        /// </summary>
        private string GetCategoryName(ModelItem modelItem,bool findName = true)
        {
            // Lookups run in this order: a category node's own name, three Revit element
            // properties, the IFC item type, a composite's class name, then a descendant search;
            // the first non-null result wins.
            if (modelItem.ClassName.Equals("LcRevitPropertyElementCategory") || modelItem.ClassDisplayName.Equals("Category"))
            {
                return modelItem.DisplayName;
            }

            var categoryName = modelItem.GetPropertyValueString("LcRevitData_Element", "LcRevitPropertyElementCategory");
            if (categoryName == null)
            {
                categoryName = modelItem.GetPropertyValueString("Element", "LcRevitPropertyElementCategory");
                if(categoryName == null)
                {
                    categoryName = modelItem.GetPropertyValueString("Element", "Category");
                }
            }
            if (categoryName == null && isIFC)
            {
                categoryName = modelItem.GetPropertyValueString("Item", "Type");
            }

            // Only reached when no property gave a name; because of the && order, geometry is
            // enumerated only for composites, and only those with at least one geometry item
            // qualify.
            if (categoryName == null 
                && modelItem.ClassName.Equals("lcrevitcomposite",System.StringComparison.OrdinalIgnoreCase) 
                && modelItem.GetGeometry3D().ToList().Any())
            {
                categoryName = modelItem.ClassDisplayName;
                if (categoryName.Contains(":"))
                {
                    // Keeps the text before the first colon, so a class display name "Walls:
                    // Basic" becomes "Walls".
                    categoryName = modelItem.ClassDisplayName.Split(':')[0];
                }
            }

            // Callers passing false get null here instead of a name borrowed from descendants.
            if(categoryName == null && findName)
            {
                categoryName = FindCategoryName(modelItem);
            }
            return categoryName;
        }

        /// <summary>
        /// Depth-first, pre-order search of non-hidden descendants that returns the first category
        /// any of them resolves, or null when none does. Example: item → A (no category) → A1
        /// "Doors", then sibling B "Walls" returns "Doors", because A's subtree is searched before
        /// B.
        /// </summary>
        private string FindCategoryName(ModelItem modelItem)
        {
            string finalCategory = null;

            foreach (var child in modelItem.Children.Where(c => !c.IsHidden))
            {
                finalCategory = GetCategoryName(child);
                if(finalCategory == null)
                {
                    finalCategory = FindCategoryName(child);
                }
                if (finalCategory != null)
                    return finalCategory;
            }

            return finalCategory;
        }

    }
}
