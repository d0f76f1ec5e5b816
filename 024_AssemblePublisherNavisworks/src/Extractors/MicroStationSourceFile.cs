/*
 * Turns one Navisworks model into publishable categories, setting the inherited isPDS flag at
 * construction when any visible descendant carries PDS Component Data. GetCategories collects
 * items from visible layers under the root, taking cells and smart solids whole and searching
 * other nodes down to triangle-bearing geometry. It then groups them by PDS category, layer name
 * or Generic and yields one PdsCategory per name in sorted order. SkipDetailItems, read during
 * that collection, drops any item matching the ignore strings along with its subtree.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Assemble.Domain;
using Assemble.Dto.Contracts.Interfaces;
using Assemble.Public.Data.Projects;
using Assemble.Publisher.Common.ViewModels.Transfer.Publish;
using Autodesk.Navisworks.Api;
using Model = Autodesk.Navisworks.Api.Model;
using Units = Autodesk.Navisworks.Api.Units;

namespace Assemble.Publisher.Navisworks.Extractors
{
    internal class MicroStationSourceFile : BaseSourceFile, ICanSkipDetailItems
    {
        private readonly IdGenerator _geometryIdGenerator = new IdGenerator();

        public MicroStationSourceFile(ModelItem rootNode, Units units, string filename, string name, double offsetX,
            double offsetY, double offsetZ) : base(rootNode, units, filename, name, offsetX, offsetY, offsetZ, Datasource.Navisworks)
        {
            isPDS = HasPDSModelItems();
        }

        public MicroStationSourceFile(Model model, double offsetX, double offsetY, double offsetZ)
            : this(model.RootItem, model.Units, model.SourceFileName, model.SourceFileName, offsetX, offsetY, offsetZ)
        {
        }

        private bool HasPDSModelItems()
        {
            // Stops at the first visible descendant with a PDS Component Data property category; a
            // model without one is scanned in full.
            foreach (var modelItem in RootNode.Descendants.Where(c => !c.IsHidden))
            {
                if (modelItem.PropertyCategories.FindCategoryByDisplayName("PDS Component Data") != null)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Compared against ClassDisplayName only for geometry leaves found by the recursive
        /// search; cells and smart solids added directly are not checked.
        /// </summary>
        private static readonly string[] GeometryItemsToSkip = new[]
        {
            "Point",
            "Line Set"
        };

        public bool SkipDetailItems { get; set; }

        public override IEnumerable<ICategory> GetCategories()
        {
            var uniqueCategories = GetUniqueCategoryModelItems();
            
            var orderedCategories = uniqueCategories.Select(c => c.Key).OrderBy(name => name);
            foreach (var categoryName in orderedCategories)
            {
                // Unlike IfcSourceFile, the model transform is passed unchanged here, and every
                // category shares the same ObjectIdGenerator and geometry id generator.
                yield return new PdsCategory(categoryName, uniqueCategories[categoryName], PropertyFactory,
                    ObjectIdGenerator, _geometryIdGenerator, NullTypesManager)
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

        private ILookup<string, ModelItem> GetUniqueCategoryModelItems()
        {
            return GetCategoryModelItems().ToLookup(GetCategoryName, mi => mi);
        }

        private IEnumerable<ModelItem> GetCategoryModelItems()
        {
            var categoryItems = new List<ModelItem>();

            // Only root children that are visible layers are scanned; anything else directly under
            // the root is ignored.
            foreach (var modelItem in RootNode.Children
                         .Where(c => c.IsLayer() && !c.IsHidden))
            {
                if (SkipDetailItems && SkipByIgnoreString(modelItem.DisplayName))
                {
                    continue;
                }

                foreach (var child in modelItem.Children
                             .Where(c => !c.IsHidden))
                {
                    if (SkipDetailItems && SkipByIgnoreString(child.DisplayName))
                    {
                        continue;
                    }

                    // Cells and smart solids, matched case-insensitively by ClassName, are kept as
                    // single items without checking their geometry or descending into them.
                    if (child.ClassName.Equals("lcdgncell", StringComparison.OrdinalIgnoreCase) ||
                        child.ClassName.Equals("lcdgnsmartsolid", StringComparison.OrdinalIgnoreCase))
                    {
                        categoryItems.Add(child);
                    }
                    else
                    {
                        var items = GetCategoryModelItems(child);
                        categoryItems.AddRange(items);
                    }
                }
            }

            return categoryItems;
        }

        private List<ModelItem> GetCategoryModelItems(ModelItem modelItem)
        {
            List<ModelItem> items = new List<ModelItem>();

            // A node with geometry is a leaf: it is kept only if visible, triangulated and not a
            // Point or Line Set class, and its children are never examined. A node without
            // geometry is searched child by child.
            if (modelItem.HasGeometry)
            {
                if (!modelItem.IsHidden && modelItem.Geometry.HasTriangles() &&
                    !GeometryItemsToSkip.Contains(modelItem.ClassDisplayName))
                {
                    items.Add(modelItem);
                }
            }
            else
            {
                foreach (var item in modelItem.Children.Where(c => !c.IsHidden))
                {
                    if (SkipDetailItems && SkipByIgnoreString(item.DisplayName))
                    {
                        continue;
                    }

                    if (item.ClassName.Equals("lcdgncell", StringComparison.OrdinalIgnoreCase) ||
                        item.ClassName.Equals("lcdgnsmartsolid", StringComparison.OrdinalIgnoreCase))
                    {
                        items.Add(item);
                    }
                    else
                    {
                        var childItems = GetCategoryModelItems(item);
                        items.AddRange(childItems);
                    }
                }
            }

            return items;
        }

        private static string GetCategoryName(ModelItem modelItem)
        {
            // PDS Category
            string categoryName = PdsCategory.GetCategoryName(modelItem);
            if (categoryName != null)
            {
                return categoryName;
            }

            // A PDS category takes priority; otherwise the layer name is used, and Generic when
            // that is null.
            return DgnExtensions.LayerName(modelItem) ?? "Generic";
        }
    }
}
