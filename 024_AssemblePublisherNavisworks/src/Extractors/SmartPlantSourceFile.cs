/*
 * Turns a Navisworks tree from a SmartPlant model into sorted category objects for publishing.
 * GetCategories resets the geometry id generator and builds a lookup through
 * GetUniqueCategoryModelItems. GetCategoryModelItems hands each visible child of the root to
 * GetSmartPlant3dGeometryModelItems, which descends until it meets nodes marked "Geometry" and
 * collects their parent or the node itself. Items are keyed by the static GetCategoryName, which
 * takes the first segment of the SP3D System Path or Folder Path. For geometry nodes without a
 * path, it uses the parent's display name instead.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Assemble.Dto.Contracts.Interfaces;
using Assemble.Public.Data.Projects;
using Assemble.Publisher.Common.ViewModels.Transfer.Publish;
using Autodesk.Navisworks.Api;
using Model = Autodesk.Navisworks.Api.Model;


namespace Assemble.Publisher.Navisworks.Extractors
{
    /// <summary>
    /// Navisworks Extraction for SmartPlant models
    /// </summary>
    internal class SmartPlantSourceFile : BaseSourceFile, ICanSkipDetailItems
    {
        /// <summary>
        /// The last generated id is set back to 0 at the start of each GetCategories enumeration,
        /// and the generator is then shared by every category yielded.
        /// </summary>
        private readonly IdGenerator _geometryIdGenerator = new IdGenerator();

        /// <summary>
        /// public constructor
        /// </summary>
        /// <param name="rootNode">The Navisworks top node</param>
        /// <param name="units">project units</param>
        /// <param name="filename">file name</param>
        /// <param name="name">file name</param>
        /// <param name="offsetX">X Offset</param>
        /// <param name="offsetY">Y offset</param>
        /// <param name="offsetZ">Z offset</param>
        public SmartPlantSourceFile(ModelItem rootNode, Units units, string filename, string name, double offsetX, double offsetY, double offsetZ ) : base(rootNode, units,
            filename, name, offsetX, offsetY, offsetZ, Datasource.SmartPlant)
        {
        }

        /// <summary>
        /// public constructor
        /// </summary>
        /// <param name="model">Navisworks model</param>
        /// <param name="offsetX">model X Offset</param>
        /// <param name="offsetY">model Y offset</param>
        /// <param name="offsetZ">model Z offset</param>
        public SmartPlantSourceFile(Model model, double offsetX, double offsetY, double offsetZ) : this(model.RootItem, model.Units, model.SourceFileName, model.SourceFileName, offsetX, offsetY, offsetZ)
        {
        }

        public bool SkipDetailItems { get; set; }

        /// <summary>
        /// This is lazy: the reset and the tree walk run on the first MoveNext, not when the method
        /// is called.
        /// </summary>
        public override IEnumerable<ICategory> GetCategories()
        {
            _geometryIdGenerator.LastGeneratedId = 0;
            ILookup<string, ModelItem> uniqueCategories = GetUniqueCategoryModelItems();

            IEnumerable<string> value =
                from c in uniqueCategories
                select c.Key into name
                orderby name
                select name;

            // Collection keeps only items whose GetCategoryName result is non-blank. Grouping
            // calls the same function again, so no key is empty and none needs to be filtered.
            foreach (string key in value)
            {
                // NestedInstances is always set to false for these categories.
                yield return new SmartPlantCategory(key, uniqueCategories[key], PropertyFactory, ObjectIdGenerator, _geometryIdGenerator)
                {
                    NestedInstances = false,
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


        private ILookup<string, ModelItem> GetUniqueCategoryModelItems()
        {
            return GetCategoryModelItems().ToLookup(GetCategoryName, mi => mi);
        }

        private IEnumerable<ModelItem> GetCategoryModelItems()
        {
            List<ModelItem> modelItems = new List<ModelItem>();
            
            // Get all geometry we care about from the root Level 
            var validLayers = RootNode.Children.Where(c => !c.IsHidden);

            foreach (var layer in validLayers)
            {
                var childItems = GetSmartPlant3dGeometryModelItems(layer);
                modelItems.AddRange(childItems);
            }

            return modelItems;
        }

        /// <summary>
        /// Descends through visible children until it finds nodes marked Geometry. A Geometry
        /// node's own children are never scanned. Nodes that are not marked Geometry are searched
        /// recursively and are collected only as the parent of a Geometry child.
        /// </summary>
        private List<ModelItem> GetSmartPlant3dGeometryModelItems(ModelItem modelItem)
        {
            List<ModelItem> modelItems = new List<ModelItem>();
            var validItems = modelItem.Children.Where(c => !c.IsHidden);

            foreach (var item in validItems)
            {
                NamedConstant nc = item.GetPropertyValueNamedConstant("LcOaNode", "LcOaNodeIcon");
                string displayName = item.DisplayName;
                
                // && binds tighter than ||, so this is true when either the node icon's display
                // name or the node's display name is exactly "Geometry" (case-sensitive).
                if (nc != null && nc.DisplayName.Equals("Geometry") || (!string.IsNullOrWhiteSpace(displayName) && displayName.Equals("Geometry")))
                {
                    // Make sure this is a valid item to process, Ducts are processed as "Geometry" items with a defined category property
                    var parentModelItem = item.Parent;
                    // item.Parent is the node this call is scanning. Preferring it means a part
                    // whose geometry is split over several Geometry children is collected once, as
                    // the owning object.
                    var categoryName = GetCategoryName(parentModelItem);
                    if (!string.IsNullOrWhiteSpace(categoryName))
                    {
                        // Preferring the parent groups a part's geometry under the owning object;
                        // the parent is added only once however many siblings lead to it.
                        if (!modelItems.Contains(parentModelItem))
                        {
                            modelItems.Add(parentModelItem);
                        }
                        continue;
                    }

                    // If the owner has no name, the Geometry node is tried on its own. Without an
                    // SP3D path this can fall back to the owner's display name.
                    categoryName = GetCategoryName(item);
                    if (!string.IsNullOrWhiteSpace(categoryName))
                    {
                        modelItems.Add(item);
                        continue;
                    }
                    // A Geometry node with no name is dropped, and its subtree is not searched.
                    continue;
                }

                var childModelItems = GetSmartPlant3dGeometryModelItems(item);
                modelItems.AddRange(childModelItems);

            }
            
            return modelItems;
        }

        /// <summary>
        /// Get all geometry we care about from project tree recursively
        /// </summary>
        /// <param name="modelItem"></param>
        /// <returns>our interesting geometry</returns>
        private static List<ModelItem> GetCategoryModelItems(ModelItem modelItem)
        {
            List<ModelItem> modelItems = new List<ModelItem>();
            var validItems = modelItem.Children.Where(c => !c.IsHidden);

            foreach (var item in validItems)
            {
                // A node qualifies if it has a "SmartPlant 3D" property category or is one of
                // three volume items, matched by display name in any case.
                if (item.PropertyCategories.FindCategoryByDisplayName("SmartPlant 3D") is not null ||
                    item.DisplayName.Equals("insulation volume", System.StringComparison.OrdinalIgnoreCase) ||
                    item.DisplayName.Equals("maintenance volume", System.StringComparison.OrdinalIgnoreCase) ||
                    item.DisplayName.Equals("operation volume", System.StringComparison.OrdinalIgnoreCase))
                {
                    // Filter out SmartPlant Welds but not Welds like Cast Welds etc
                    if (!item.DisplayName.Equals("smartplant welds", System.StringComparison.OrdinalIgnoreCase))
                    {
                        // Item is a vessel or equipment
                        SmartPlantGeometryFilter filter = new SmartPlantGeometryFilter(item);

                        // The filter accepts geometry items that are direct children of this node,
                        // plus any "sp3d entity" item, so the node is kept only if at least one
                        // such item exists.
                        if (item.GetGeometry3D().Where(m => filter.Accept(m)).ToList().Count != 0)
                        {
                            modelItems.Add(item);
                        }
                    }
                }

                // Recursion continues even below a node that was just added, so nested matches are
                // added as well.
                if (item.Children.Count() > 0)
                {
                    var childModelItems = GetCategoryModelItems(item);
                    modelItems.AddRange(childModelItems);
                }
            }
            return modelItems;
        }

        private static readonly string[] GeometryItemsToSkip = { "Point", "Ellipse", "Line Set" };

        /// <summary>
        /// Returns "" rather than null when nothing is found. The first path segment is taken, so a
        /// System Path of "A\B\C" gives "A". Folder Path is only read when System Path is blank.
        /// </summary>
        private static string GetCategoryName(ModelItem modelItem)
        {
            string result = "";
            bool parentCat = true;
            NamedConstant nc = modelItem.GetPropertyValueNamedConstant("LcOaNode", "LcOaNodeIcon");
            string displayName = modelItem.DisplayName;

            // Uses the same Geometry test as the collection step. Only Geometry nodes may borrow
            // the parent's name below.
            if (nc != null && nc.DisplayName.Equals("Geometry") || (!string.IsNullOrWhiteSpace(displayName) && displayName.Equals("Geometry")))
            {
                parentCat = false;
            }

            var origSystemPath = modelItem.GetPropertyValueString("SP3D", "System Path");
            if (!string.IsNullOrWhiteSpace(origSystemPath))
            {
                var pathParts = origSystemPath.Split('\\');
                // Split always returns at least one element. A path starting with a backslash
                // therefore gives an empty first segment, and the parent fallback may then apply.
                if (pathParts.Length > 0)
                {
                    result = pathParts[0];
                }
            }
            else
            {
                var origFolderPath = modelItem.GetPropertyValueString("SP3D", "Folder Path");
                if (!string.IsNullOrWhiteSpace(origFolderPath))
                {
                    var pathParts = origFolderPath.Split('\\');
                    if (pathParts.Length > 0)
                    {
                        result = pathParts[0];
                    }
                }
            }

            // Try Walking Up The Tree for Patterns Like
            // - Elbow with no Property Values
            // - Flange with no Property Values
            if (string.IsNullOrWhiteSpace(result) && !parentCat)
            {
                ModelItem parent = modelItem.Parent;
                // A parent whose scene base class is LcOaPartition is not used, so such a Geometry
                // node keeps the empty result.
                if (parent != null && !parent.GetPropertyValueString("LcOaNode", "LcOaSceneBaseClassName").Equals("LcOaPartition", System.StringComparison.OrdinalIgnoreCase))
                {
                    result = parent.DisplayName;
                }
            }

            return result;
        }
    }
}
