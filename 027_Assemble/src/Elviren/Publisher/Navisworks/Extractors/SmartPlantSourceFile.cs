using System.Collections.Generic;
using System.IO;
using System.Linq;
using Elviren.Publisher.Common.ViewModels.Transfer.Publish;
using Elviren.Wcf.Contracts.Interfaces;
using Autodesk.Navisworks.Api;

namespace Elviren.Publisher.Navisworks.Extractors
{
    //this is essentially the super set of SourceFiles
    internal class SmartPlantSourceFile : BaseSourceFile,ICanSkipDetailItems
    {
        private static readonly string[] GeometryItemsToSkip = new[] { "Point","Ellipse", "Line Set"};

        /// <summary>
        /// Sequence used to track the geometry object
        /// </summary>
        private readonly IdGenerator _geometryIdGenerator = new IdGenerator();

        /// <summary>
        /// Default constructor
        /// </summary>
        public SmartPlantSourceFile(ModelItem rootNode, Units units, string filename, string name, double offsetX, double offsetY, double offsetZ) 
            : base(rootNode, units, filename, name, offsetX, offsetY, offsetZ, Public.Data.Projects.Datasource.SmartPlant3D)
        {
        }

        /// <summary>
        /// Default constructor
        /// </summary>
        public SmartPlantSourceFile(Model model, double offsetX, double offsetY, double offsetZ) 
            : this(model.RootItem, model.Units, model.SourceFileName, model.SourceFileName, offsetX, offsetY, offsetZ)
        {
        }
                
        /// <summary>
        /// This is passed from parent - allows skipping detail items while gathering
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

            foreach (var categoryName in orderedUniqueCategories)
            {
                // Unlike Revit, no category names are filtered out here.
                yield return new SmartPlantCategory(categoryName, uniqueCategories[categoryName], PropertyFactory, ObjectIdGenerator, _geometryIdGenerator)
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
            // Groups by the name of the enclosing layer, so every item under one layer forms one
            // category.
            var categoryItems = this.GetCategoryModelItems();

            //collect unique categories
            return categoryItems.ToLookup(GetCategoryName, mi => mi);
        }

        /// <summary>
        /// Gets the SmartPlant model items found beneath the top level nodes
        /// </summary>
        private IEnumerable<ModelItem> GetCategoryModelItems()
        {
            var instances = new List<ModelItem>();
            var rootChildren = RootNode.Children.Where(c => !c.IsHidden);
            foreach (var child in rootChildren )
            {
                if (SkipDetailItems && SkipByIgnoreString(child.DisplayName))
                    continue;
                
                // The root's children are treated as containers only; just their children and
                // deeper items are candidates.
                var actChildren = child.Children.Where(c => !c.IsHidden);
                foreach (var actChild in actChildren)
                {
                    if (SkipDetailItems && SkipByIgnoreString(actChild.DisplayName))
                        continue;

                    // An item matched here is still walked below, so its descendants can also be
                    // added as separate items.
                    if (actChild.PropertyCategories.FindCategoryByName("SP3D") != null ||
                        actChild.ClassName.Equals("sp3d entity", System.StringComparison.OrdinalIgnoreCase))
                    {
                        instances.Add(actChild);
                    }
                    // Descendants are added even when their ancestor was already added, so nested
                    // matches appear alongside their parents.
                    var adds = GetCategoryModelItems(actChild);
                    instances.AddRange(adds);
                }

            }
            return instances;
        }

        private static List<ModelItem> GetCategoryModelItems(ModelItem modelItem)
        {
            var instances = new List<ModelItem>();
            var rootChildren = modelItem.Children.Where(c => !c.IsHidden);
            foreach (var child in rootChildren)
            {
                // Insulation, maintenance and operation volumes are kept by name even without the
                // SmartPlant 3D property category.
                if (child.PropertyCategories.FindCategoryByDisplayName("SmartPlant 3D") != null 
                    || child.DisplayName.Equals("insulation volume",System.StringComparison.OrdinalIgnoreCase)
                    || child.DisplayName.Equals("maintenance volume", System.StringComparison.OrdinalIgnoreCase)
                    || child.DisplayName.Equals("operation volume", System.StringComparison.OrdinalIgnoreCase))
                {
                    // Weld containers are never added themselves, though their children are still
                    // walked below.
                    if(!child.DisplayName.Equals("smartplant welds",System.StringComparison.OrdinalIgnoreCase))
                        instances.Add(child);
                }
                // Recursion continues below added items, with no SkipDetailItems check at these
                // deeper levels.
                if (child.Children.Count() > 0)
                {
                    var adds = GetCategoryModelItems(child);
                    instances.AddRange(adds);
                }
            }
            return instances;
        }

        /// <summary>
        /// Helper to get the category run
        /// </summary>
        private static string GetCategoryName(ModelItem modelItem)
        {
            // Climbs until it reaches a layer, or a node whose parent is a partition; an item with
            // no such ancestor reaches a null parent and throws.
            while (true
                && !modelItem.ClassDisplayName.Equals("layer",System.StringComparison.OrdinalIgnoreCase)
                && !modelItem.Parent.ClassName.Equals("lcoapartition",System.StringComparison.OrdinalIgnoreCase))
            { 
                modelItem = modelItem.Parent;
            }

            return modelItem.DisplayName;
        }
    }
}
