/*
 * Turns a Navisworks tree loaded from a Revit or IFC file into a sorted sequence of category
 * objects for publishing. GetCategories builds a lookup through GetUniqueCategoryModelItems:
 * GetCategoryModelItems walks the tree with the recursive helpers GetInstanceCategories,
 * GetCollectionCategories and GetCategoryItems, and each collected item is then keyed by the name
 * GetCategoryName resolves. For IFC input the walk starts from the node GetRevitLayerNodeFromIfc
 * picks instead of the root. The walk also sets _xrefsDefined, and the lookup is built before the
 * first yield, so each RevitCategory sees that flag after the walk has run. SkipDetailItems must
 * be set before enumeration, because the walk reads it at each level.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Assemble.Dto.Contracts.Interfaces;
using Assemble.Public.Data.Projects;
using Assemble.Publisher.Common.ViewModels.Transfer.Publish;
using Autodesk.Navisworks.Api;
using Model = Autodesk.Navisworks.Api.Model;
using NLog;

namespace Assemble.Publisher.Navisworks.Extractors
{
    /// <summary>
    /// Navisworks Extraction for Revit or IFC
    /// </summary>
    internal class RevitSourceFile : BaseSourceFile, ICanSkipDetailItems
    {
        /// <summary>
        /// Set to true by GetCategoryModelItems when a top-level lcrevitinstance has a non-blank
        /// xref path. Nothing here sets it back to false, so once set it stays true for later
        /// GetCategories calls on the same object. Its value is passed to each RevitCategory.
        /// </summary>
        private bool _xrefsDefined;
        /// <summary>
        /// A single generator is handed to every RevitCategory this object yields. This class never
        /// resets it between GetCategories calls.
        /// </summary>
        private readonly IdGenerator _geometryIdGenerator = new IdGenerator();
        /// <summary>
        /// public constructor
        /// </summary>
        /// <param name="rootNode">Navisworks parent node</param>
        /// <param name="units">model units</param>
        /// <param name="filename">file name</param>
        /// <param name="name">file name</param>
        /// <param name="offsetX">X Offset</param>
        /// <param name="offsetY">Y offset</param>
        /// <param name="offsetZ">Z offset</param>
        public RevitSourceFile(ModelItem rootNode, Units units, string filename, string name, double offsetX, double offsetY, double offsetZ ) : base(rootNode, units,
            filename, name, offsetX, offsetY, offsetZ, Datasource.Revit)
        {
        }

        /// <summary>
        /// public constructor
        /// </summary>
        /// <param name="model">Navisworks model</param>
        /// <param name="offsetX">model X Offset</param>
        /// <param name="offsetY">model Y offset</param>
        /// <param name="offsetZ">model Z offset</param>
        public RevitSourceFile(Model model, double offsetX, double offsetY, double offsetZ) : this(model.RootItem, model.Units, model.SourceFileName, model.SourceFileName, offsetX, offsetY, offsetZ)
        {
        }

        /// <summary>
        /// When true, every level of the walk drops children whose DisplayName SkipByIgnoreString
        /// matches, along with their whole subtrees. At the top IFC level it also drops items named
        /// IFCMECHANICALFASTENER.
        /// </summary>
        public bool SkipDetailItems { get; set; }

        /// <summary>
        /// This is a lazy iterator, so nothing runs until it is enumerated. Each new enumeration
        /// walks the tree again and rebuilds the lookup.
        /// </summary>
        public override IEnumerable<ICategory> GetCategories()
        {
            ILookup<string, ModelItem> uniqueCategories = GetUniqueCategoryModelItems();

            // Lookup keys are already distinct, so each category name is yielded at most once.
            // They are sorted with the default string comparer, which is culture-sensitive.
            IEnumerable<string> value =
                from c in uniqueCategories
                select c.Key into name
                orderby name
                select name;

            foreach (string key in value)
            {
                // Items whose name could not be resolved sit under a null key, which ToLookup
                // allows, and are dropped here. Names containing .dwg in any letter case are also
                // dropped, so both "Site.DWG" and "site.dwg" are skipped.
                if (key == null || key.ToLowerInvariant().Contains(".dwg")) continue;
                // These three checks are exact and case-sensitive, which is why both spellings of
                // the centre-line name are listed; "lines" or "CENTER LINE" would still be
                // yielded.
                if (key == "Center line") continue;
                if (key == "Center Line") continue;
                if (key == "Lines") continue;
                // uniqueCategories[key] holds every collected item for that name, including
                // repeats if the walk collected the same item twice. The initializer copies this
                // source file's placement and extraction settings onto the category.
                yield return new RevitCategory(key, uniqueCategories[key], PropertyFactory, this, ObjectIdGenerator, _geometryIdGenerator, isIFC, _xrefsDefined)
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
        /// Each item's key is computed again by GetCategoryName with the descendant search turned
        /// on. An item can therefore be grouped under a name found in one of its children, and
        /// ToLookup keeps duplicate items rather than merging them.
        /// </summary>
        private ILookup<string, ModelItem> GetUniqueCategoryModelItems()
        {
            return GetCategoryModelItems().ToLookup(SortCategoryName, mi => mi);
        }

        /// <summary>
        /// Follows only first children downward, looking for the node whose children list the
        /// model's top-level layers. It stops at a first child whose class user name is
        /// ifcbuildingstorey or ifcbuilding, in any case. If the first child is LcRevitLayer or
        /// LcRevitGroup, it returns the current node instead. For example, root → A → B with B
        /// marked IfcBuilding returns B, while root → A → LcRevitLayer returns A.
        /// </summary>
        private ModelItem GetRevitLayerNodeFromIfc(ModelItem modelItem)
        {
            // Check if we are at the top level
            var layerNode = modelItem.Children.First;
            // A leaf was reached without finding a building or storey node. In that case the
            // method climbs up to two levels so the caller still lists the children of an
            // ancestor, falling back to the node itself at the top.
            if (layerNode == null)
            {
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

            // These class names are compared with ordinal, case-sensitive Equals, unlike the
            // OrdinalIgnoreCase class checks used elsewhere in the walk.
            if (layerNode.ClassName.Equals("LcRevitLayer") || layerNode.ClassName.Equals("LcRevitGroup"))
            {
                // read name of item
                var name = layerNode.GetPropertyValueString("LcOaNode", "LcOaSceneBaseClassUserName");
                if (!string.IsNullOrWhiteSpace(name))
                {
                    if (name.ToLowerInvariant().Equals("ifcbuildingstorey") || name.ToLowerInvariant().Equals("ifcbuilding"))
                    {
                        return layerNode;
                    }
                }
                // layerNode.Parent is modelItem itself, so the node being inspected becomes the
                // starting point.
                return layerNode.Parent;
            }

            // read name of item
            var classUserName = layerNode.GetPropertyValueString("LcOaNode", "LcOaSceneBaseClassUserName");
            if (!string.IsNullOrWhiteSpace(classUserName))
            {
                if (classUserName.ToLowerInvariant().Equals("ifcbuildingstorey") || classUserName.ToLowerInvariant().Equals("ifcbuilding"))
                {
                    return layerNode;
                }
            }
            // Only the first child is followed; sibling subtrees are never searched.
            return GetRevitLayerNodeFromIfc(layerNode);
        }

        /// <summary>
        /// Collects categorised items below an instance or group by dispatching on each visible
        /// child's class. Nested instances and groups recurse into this method, collections go to
        /// GetCollectionCategories, and composites are added directly. With isIFC set, any other
        /// class falls into the last branch. The Contains checks only look at this call's list, so
        /// the same item can reach the caller twice through different paths.
        /// </summary>
        private List<ModelItem> GetInstanceCategories(ModelItem instance)
        {
            List<ModelItem> items = new List<ModelItem>(); 

            var validInstanceItems = instance.Children.Where(c => !c.IsHidden);

            foreach (var instanceItem in validInstanceItems)
            {
                // The skip test comes before the class dispatch, so a matching child's whole
                // subtree is excluded.
                if (SkipDetailItems && SkipByIgnoreString(instanceItem.DisplayName)) continue;

                if (instanceItem.ClassName.Equals("lcrevitinstance", System.StringComparison.OrdinalIgnoreCase))
                {
                    // Process Nested lcrevitinstance
                    
                    var categoryModelItems = GetInstanceCategories(instanceItem);
                    items.AddRange(categoryModelItems);
                }
                else if (instanceItem.ClassName.Equals("lcrevitcollection", System.StringComparison.OrdinalIgnoreCase))
                {
                    // Process Nested lcrevitcollection
                    var categoryModelItems = GetCollectionCategories(instanceItem);
                    items.AddRange(categoryModelItems);
                } 
                else if (instanceItem.ClassName.Equals("lcrevitcomposite", System.StringComparison.OrdinalIgnoreCase))
                {
                    // Get assembly or component
                    var categoryName = GetCategoryName(instanceItem);
                    if (categoryName != null)
                    {
                        items.Add(instanceItem);
                        // For Parts, both the composite and its parent are kept. Because grouping
                        // is by name, they land under their own categories.
                        if (categoryName.Equals("Parts", System.StringComparison.OrdinalIgnoreCase))
                        {
                            // Need to return PartAssembly instead if parts
                            var partitionItem = instanceItem.Parent;
                            categoryName = GetCategoryName(partitionItem);
                            // If the parent has no category of its own, GetCategoryName searches
                            // its visible children in order, and that search can return a child's
                            // name, including this composite's "Parts".
                            if (categoryName != null && !items.Contains(partitionItem))
                            {
                                items.Add(partitionItem);
                            }
                        }
                    }
                    else
                    {
                        // A composite without its own category falls back to its parent; this path
                        // adds that parent only once.
                        var partitionItem = instanceItem.Parent;
                        categoryName = GetCategoryName(partitionItem);
                        // This composite resolved to no name even with the descendant search, so
                        // the parent is kept only if it resolves to one.
                        if (categoryName != null && !items.Contains(partitionItem))
                        {
                            items.Add(partitionItem);
                        }

                    }
                }
                else if (instanceItem.ClassName.Equals("lcrevitgroup", System.StringComparison.OrdinalIgnoreCase))
                {
                    // Process Groups, which have a hierarchy like this: lcrevitinstance => lcrevitgroup => lcrevitcomposite
                    var categoryModelItems = GetInstanceCategories(instanceItem);
                    items.AddRange(categoryModelItems);
                }
                else if (instanceItem.ClassName.Equals("lcrevitlayer", System.StringComparison.OrdinalIgnoreCase) || isIFC)
                {
                    foreach (var layerItem in instanceItem.Children.Where(c => !c.IsHidden))
                    {
                        if (SkipDetailItems && SkipByIgnoreString(layerItem.DisplayName)) continue;

                        // Get assembly or component
                        var categoryName = GetCategoryName(layerItem);
                        if (categoryName != null)
                        {
                            items.Add(layerItem);
                        }
                    }
                }
            }
            return items;
        }

        /// <summary>
        /// Mirrors GetInstanceCategories with two differences. A nested collection that has a name
        /// is added whole instead of being descended into. Composites named Parts get no special
        /// treatment here.
        /// </summary>
        private List<ModelItem> GetCollectionCategories(ModelItem instance)
        {
            List<ModelItem> items = new List<ModelItem>();
            var validInstanceItems = instance.Children.Where(c => !c.IsHidden);

            foreach (var instanceItem in validInstanceItems)
            {
                if (SkipDetailItems && SkipByIgnoreString(instanceItem.DisplayName)) continue;

                // Process Nested lcrevitinstance
                if (instanceItem.ClassName.Equals("lcrevitinstance", System.StringComparison.OrdinalIgnoreCase))
                {
                    var categoryModelItems = GetInstanceCategories(instanceItem);
                    items.AddRange(categoryModelItems);
                }
                // Process Nested lcrevitcollection
                else if (instanceItem.ClassName.Equals("lcrevitcollection", System.StringComparison.OrdinalIgnoreCase))
                {
                    var categoryName = GetCategoryName(instanceItem);
                    if (categoryName != null)
                    {
                        items.Add(instanceItem);
                    }
                    else
                    {
                        var categoryModelItems = GetCollectionCategories(instanceItem);
                        items.AddRange(categoryModelItems);
                    }
                }
                else if (instanceItem.ClassName.Equals("lcrevitcomposite", System.StringComparison.OrdinalIgnoreCase))
                {
                    // Get assembly or component
                    var categoryName = GetCategoryName(instanceItem);
                    if (categoryName != null)
                    {
                        items.Add(instanceItem);
                    }
                    else
                    {
                        var partitionItem = instanceItem.Parent;
                        categoryName = GetCategoryName(partitionItem);
                        if (categoryName != null && !items.Contains(partitionItem))
                        {
                            items.Add(partitionItem);
                        }

                    }
                }
                else if (instanceItem.ClassName.Equals("lcrevitgroup", System.StringComparison.OrdinalIgnoreCase))
                {
                    // Groups reached through a collection are walked by GetInstanceCategories, so
                    // a group's composites get the Parts handling there.
                    var categoryModelItems = GetInstanceCategories(instanceItem);
                    items.AddRange(categoryModelItems);
                }
                else if (instanceItem.ClassName.Equals("lcrevitlayer", System.StringComparison.OrdinalIgnoreCase) || isIFC)
                {
                    foreach (var layerItem in instanceItem.Children.Where(c => !c.IsHidden))
                    {
                        if (SkipDetailItems && SkipByIgnoreString(layerItem.DisplayName)) continue;

                        // Get assembly or component
                        var categoryName = GetCategoryName(layerItem);
                        if (categoryName != null)
                        {
                            items.Add(layerItem);
                        }
                    }
                }
            }
            return items;
        }



        /// <summary>
        /// Entry point of the walk. It dispatches on the class of each visible child of the
        /// starting node. The branch order matters: instance, collection and group come first, then
        /// the IFC item test, then layers and links, then DWG layers. Children of any other class
        /// are ignored.
        /// </summary>
        private IEnumerable<ModelItem> GetCategoryModelItems()
        {
            List<ModelItem> modelItems = new List<ModelItem>();
            
            // Check to see if this is IFC project
            var revitItem = RootNode;
            if (isIFC)
            {
                // Get the Revit Layer, navigate down from the IfcBuilding
                revitItem = GetRevitLayerNodeFromIfc(RootNode);
            }

            var validLayers = revitItem.Children.Where(c => !c.IsHidden);

            foreach (var layer in validLayers)
            {
                if (SkipDetailItems && SkipByIgnoreString(layer.DisplayName)) continue;

                if (layer.ClassName.Equals("lcrevitinstance", System.StringComparison.OrdinalIgnoreCase))
                {
                    // detect when an Instance is really an Xref ( an LcRevitxref Composite child exists)
                    if (!string.IsNullOrWhiteSpace(layer.GetPropertyValueString("LcOaXRefAttribute", "LcOaXRefAttributePath")))
                    {
                        // The flag is only ever raised here. Later instances without a path do not
                        // clear it.
                        _xrefsDefined = true;
                    }

                    var categoryModelItems = GetInstanceCategories(layer);
                    modelItems.AddRange(categoryModelItems);
                }
                else if (layer.ClassName.Equals("lcrevitcollection", System.StringComparison.OrdinalIgnoreCase))
                {
                    var categoryName = GetCategoryName(layer);
                    if (categoryName != null)
                    {
                        modelItems.Add(layer);
                    }
                    else
                    {
                        var categoryModelItems = GetCollectionCategories(layer);
                        modelItems.AddRange(categoryModelItems);
                    }
                }
                else if (layer.ClassName.Equals("lcrevitgroup", System.StringComparison.OrdinalIgnoreCase))
                {
                    // Top-level groups go through GetCollectionCategories, while groups nested
                    // inside instances go through GetInstanceCategories.
                    var categoryModelItems = GetCollectionCategories(layer);
                    modelItems.AddRange(categoryModelItems);
                }
                else if (isIFC && layer.IsIfcRevitItem())
                {
                    var categoryName = GetCategoryName(layer);
                    // Filter out Mechanical Fasteners as they are not always present in the model.
                    if (!SkipDetailItems || !"IFCMECHANICALFASTENER".Equals(categoryName))
                    {
                        modelItems.Add(layer);
                    }


                }
                else if (layer.ClassName.Equals("lcrevitlayer", System.StringComparison.OrdinalIgnoreCase) ||
                         layer.ClassName.Equals("lcrevitlink", System.StringComparison.OrdinalIgnoreCase))
                {
                    var validLayerItems = layer.Children.Where(c => !c.IsHidden);
                    foreach (var layerItem in validLayerItems)
                    {
                        if (SkipDetailItems && SkipByIgnoreString(layerItem.DisplayName)) continue;

                        // Check to see if this is an assembly or not
                        var categoryName = GetCategoryName(layerItem);
                        // For IFC the layer item itself is not kept. GetInstanceCategories
                        // collects its categorised descendants instead.
                        if (categoryName != null)
                        {
                            // handle if this is an IFC model
                            if (isIFC)
                            {
                                var itemItems = GetInstanceCategories(layerItem);
                                modelItems.AddRange(itemItems);
                            }
                            else
                            {
                                modelItems.Add(layerItem);
                            }
                        }
                    }
                }
                else if (layer.ClassName.Equals("lcopdwglayer", System.StringComparison.OrdinalIgnoreCase))
                {
                    // Appends the DWG layer's items to those gathered from earlier layers.
                    modelItems.AddRange(GetCategoryItems(layer));
                }
            }


            return modelItems;
        }

        /// <summary>
        /// Depth-first search in which a node that has a name is added and its subtree is not
        /// searched further. findName is false, so each node is judged only by its own properties
        /// and not by a name borrowed from below. For a layer containing folder F with elements E1
        /// and E2, F is skipped and E1 and E2 are added.
        /// </summary>
        private List<ModelItem> GetCategoryItems(ModelItem modelItem)
        {
            List<ModelItem> modelItems = new List<ModelItem>();
            var validItems = modelItem.Children.Where(c => !c.IsHidden);

            foreach (var item in validItems)
            {
                if (SkipDetailItems && SkipByIgnoreString(item.DisplayName)) continue;

                var categoryName = GetCategoryName(item, false);
                if (categoryName != null)
                {
                    modelItems.Add(item);
                    continue;
                }
                var categoryModelItems = GetCategoryItems(item);
                modelItems.AddRange(categoryModelItems);
            }
            return modelItems;
        }

        /// <summary>
        /// Serves as the ToLookup key selector and uses the default findName of true.
        /// </summary>
        private string SortCategoryName(ModelItem modelItem)
        {
            return GetCategoryName(modelItem);
        }

        /// <summary>
        /// Reads the IFC type category first and falls back to the containing-element category. It
        /// returns null if neither property exists.
        /// </summary>
        private string GetIfcCategoryName(ModelItem modelItem)
        {
            var cat = modelItem.GetPropertyValueString("lcldrevit_parameter_Other (IFC Type)_tab", "lcldrevit_parameter_Category(Other Type)_PG_IFC");
            if (cat == null)
            {
                cat = modelItem.GetPropertyValueString("lcldrevit_parameter_Contained In - Other_tab", "lcldrevit_parameter_Category(Other)_PG_IFC");
            }
            return cat;
        }

        /// <summary>
        /// Tries a fixed order of sources and returns the first that is not null. Category nodes
        /// give their display name, or for IFC the first child's IFC category. Other nodes try
        /// three Revit element properties, then the IFC properties and Item Type, then the class
        /// name of a composite that has geometry. Last comes the descendant search when findName is
        /// true.
        /// </summary>
        private string GetCategoryName(ModelItem modelItem, bool findName = true)
        {
            if (modelItem.ClassName.Equals("LcRevitPropertyElementCategory") ||
                modelItem.ClassDisplayName.Equals("Category"))
            {
                if (isIFC)
                {
                    // Check for Explicit Properties
                    var childItem = modelItem.Children?.First;
                    // For IFC category nodes, the name is read from the first child rather than
                    // from the node itself.
                    var name = GetIfcCategoryName(childItem);
                    if (name != null)
                    {
                        // Make sure we don't return item level categories, don't want Chairs!
                        if (childItem.Children.First == null)
                        {

                            // A leaf child means the category node sits at the type level, so the
                            // IFC name is used. A child with its own children would yield
                            // item-level names, so null is returned instead of falling back to
                            // DisplayName.
                            return name;
                        }
                        return null;

                    }
                }

                // Reached for non-IFC category nodes, and for IFC ones whose first child has
                // neither IFC category property.
                return modelItem.DisplayName;
            }

            // Try for Explicit Category under Element Property
            var categoryName = modelItem.GetPropertyValueString("LcRevitData_Element", "LcRevitPropertyElementCategory");

            if (categoryName == null)
            {
                categoryName = modelItem.GetPropertyValueString("Element", "LcRevitPropertyElementCategory");
            }

            if (categoryName == null)
            {
                categoryName = modelItem.GetPropertyValueString("Element", "Category");
            }

            // Fall back to the IFC category
            if (categoryName == null && isIFC)
            {
                categoryName = GetIfcCategoryName(modelItem);

                // Check for Item Property too
                if (categoryName == null)
                {
                    categoryName = modelItem.GetPropertyValueString("Item", "Type");
                }
                
            }

            if (categoryName == null)
            {
                if (modelItem.ClassName.Equals("lcrevitcomposite", System.StringComparison.OrdinalIgnoreCase)
                    && modelItem.GetGeometry3D().ToList().Any())
                {
                    categoryName = modelItem.ClassDisplayName;
                    // Keeps the text before the first colon, so "Walls: Basic" becomes "Walls";
                    // names without a colon are used whole.
                    if (categoryName.Contains(":"))
                    {
                        categoryName = modelItem.ClassDisplayName.Split(':')[0];
                    }
                }
            }

            // Looks like we don't have a match UGH
            // Lets try for the instance and hope
            if (categoryName == null && findName)
            {
                // Callers passing findName false, as GetCategoryItems does, get null here instead
                // of a name taken from a descendant.
                categoryName = FindCategoryName(modelItem);
            }

            return categoryName;
        }

        /// <summary>
        /// Searches visible children in order and returns the first name found at any depth.
        /// GetCategoryName(child) already searches that child's subtree when the child has no name
        /// of its own. The result is null if no descendant resolves.
        /// </summary>
        private string FindCategoryName(ModelItem modelItem)
        {
            string categoryName = null;

            var children = modelItem.Children.Where(c => !c.IsHidden);
            foreach (var child in children)
            {

                categoryName = GetCategoryName(child);
                if (categoryName == null)
                {
                    categoryName = FindCategoryName(child);
                    
                }
                if (categoryName != null) return categoryName;
            }

            return categoryName;
        }
    }
}
