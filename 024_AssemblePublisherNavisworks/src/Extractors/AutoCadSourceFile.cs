/*
 * Walks a loaded AutoCAD model and yields one AutoCadCategory per visible top-level child of the
 * root. Each category's items come from a recursive walk that keeps items with triangles, folds
 * line-like geometry into its enclosing insert or layer, and either keeps block inserts whole or
 * expands them depending on EvaluateBlockInserts. Callers set the three option properties before
 * enumerating GetCategories. All categories share the file's name mapper and a single geometry id
 * generator. A second, layer-based walk groups items into block references and layers keyed by
 * category name.
 */
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Windows.Media.Media3D;
using Assemble.Dto.Contracts.Interfaces;
using Assemble.Publisher.Common.ViewModels.Transfer.Publish;
using Assemble.Public.Data.Projects;
using Autodesk.Navisworks.Api;
using Model = Autodesk.Navisworks.Api.Model;
using Category = Autodesk.Navisworks.Api.Category;
using Document = Autodesk.Navisworks.Api.Document;

namespace Assemble.Publisher.Navisworks.Extractors
{
    internal class AutoCadSourceFile : BaseSourceFile, ICanSkipDetailItems, ICanEvaluateBlockInserts, ICanIgnoreElementTransform
    {
        private readonly AutocadNames _nameMapper;
        /// <summary>
        /// One generator per source file, shared by every category, so geometry ids do not repeat
        /// across categories of the same file.
        /// </summary>
        private readonly IdGenerator _geometryIdGenerator = new IdGenerator();

        private static readonly string[] GeometryItemsToIgnore = new []
        {
            "text",
            "bolt",
            "weld",
            "washer"
        };

        /// <summary>
        /// Lowercase class display names whose triangulated items are exported through their
        /// enclosing insert or layer rather than one by one; class names are lowercased before
        /// lookup.
        /// </summary>
        public static readonly string[] GeometryItemsToSkip = new[]
        {
            "arc",
            "arc set",
            "center line",
            "circle",
            "dimension",
            "ellipse",
            "line",
            "line set",
            "mtext",
            "multileader",
            "point set",
            "polyline",
            "shape",
            "spline",
            "text",
            "polyface mesh",
            "mesh"
        };

        public AutoCadSourceFile(ModelItem rootNode, Units units, string filename, string name, double offsetX, double offsetY, double offsetZ)
            : base(rootNode, units, filename, name, offsetX, offsetY, offsetZ, Datasource.AutoCad)
        {
            _nameMapper = new AutocadNames();
        }

        /// <summary>
        /// The model's source file name serves as both the file name and the display name.
        /// </summary>
        public AutoCadSourceFile(Model model, double offsetX, double offsetY, double offsetZ)
            : this(model.RootItem, model.Units, model.SourceFileName, model.SourceFileName, offsetX, offsetY, offsetZ)
        {
        }

        public bool SkipDetailItems { get; set; }
        public bool EvaluateBlockInserts { get; set; }
        public bool IgnoreElementTransform { get; set; }

        /// <summary>
        /// Lazy. Option values and base properties are copied into each category when it is
        /// yielded, so changes made after enumeration starts affect only later categories.
        /// </summary>
        public override IEnumerable<ICategory> GetCategories()
        {
            var uniqueCategories = GetUniqueCategories();

            foreach (var uniqueCategory in uniqueCategories)
            {
                var categoryModelItems = GetCategoryModelItems(uniqueCategory);

                    yield return new AutoCadCategory(
                        uniqueCategory.DisplayName,
                        categoryModelItems,
                        _nameMapper,
                        PropertyFactory,
                        ObjectIdGenerator,
                        _geometryIdGenerator,
                        NullTypesManager,
                        forceOffset,
                        IgnoreElementTransform)
                    {
                        SourceDocumentId = this.SourceDocumentId,
                        SourceFileName = System.IO.Path.GetFileName(Name),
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
        /// Only visible direct children of the root are categories. With SkipDetailItems set,
        /// children whose display name matches the base ignore rules are dropped.
        /// </summary>
        private IEnumerable<ModelItem> GetUniqueCategories()
        {
            var uniqueCategories = new List<ModelItem>();

            var items = RootNode.Children
                .Where(c => !c.IsHidden);

            foreach (var item in items)
            {
                if(SkipDetailItems && SkipByIgnoreString(item.DisplayName))
                    continue;

                uniqueCategories.Add(item);
            }

            return uniqueCategories;
        }

        /// <summary>
        /// Recursive. Hidden children are skipped, items with triangles are placed by class,
        /// containers are descended into, and items with neither geometry nor children are dropped.
        /// </summary>
        private IEnumerable<ModelItem> GetCategoryModelItems(ModelItem category)
        {
            var categoryModelItems = new List<ModelItem>();

            var instances = category.Children
                .Where(c => !c.IsHidden);

            foreach (var instance in instances)
            {
                if(SkipDetailItems && SkipByIgnoreString(instance.DisplayName))
                    continue;

                if (instance.HasGeometry && instance.Geometry.HasTriangles())
                {
                    // Line-like geometry is not exported alone. The walk climbs to the nearest
                    // ancestor insert, which is added at most once.
                    if (GeometryItemsToSkip.Contains(instance.ClassDisplayName.ToLowerInvariant()))
                    {
                        var insert = instance.Parent;
                        while (insert != null && !insert.ClassDisplayName.Equals("insert", System.StringComparison.OrdinalIgnoreCase))
                        {
                            insert = insert.Parent;
                        }

                        if (insert != null)
                        {
                            if (!categoryModelItems.Contains(insert))
                            {
                                categoryModelItems.Add(insert);
                            }
                        }
                        else
                        {
                            // Without an enclosing insert, an item whose layer sits directly under
                            // a partition node is kept itself, while other layers are added once
                            // in its place. If the parent is not a layer, the item is dropped.
                            var layer = instance.Parent;
                            if (layer.ClassDisplayName.Equals("layer", System.StringComparison.OrdinalIgnoreCase))
                            {
                                if(layer.Parent.ClassName.Equals("LcOaPartition"))
                                {
                                    if (!categoryModelItems.Contains(instance))
                                    {
                                        categoryModelItems.Add(instance);
                                    }
                                }
                                else if (!categoryModelItems.Contains(layer) && !categoryModelItems.Contains(layer))
                                {
                                    categoryModelItems.Add(layer);
                                }
                            }
                        }
                    }
                    else if (instance.ClassName.Equals("LcOpDwgSubEntity"))
                    {
                        if (!categoryModelItems.Contains(category))
                        {
                            categoryModelItems.Add(category);
                        }
                    }
                    else
                    {
                        // Other geometry items are added without a duplicate check.
                        categoryModelItems.Add(instance);
                    }
                }
                else if (instance.Children.Count() > 0)
                {
                    var insertTypeName = "insert";

                    // An insert with no nested inserts at any depth is kept whole, or replaced by
                    // its own walked contents when EvaluateBlockInserts is set. Inserts that
                    // contain inserts are always descended into through the last branch.
                    if (instance.ClassDisplayName.Equals(insertTypeName, System.StringComparison.OrdinalIgnoreCase) && !ContainsInsert(instance, insertTypeName))
                    {
                        if (!EvaluateBlockInserts)
                        {
                            categoryModelItems.Add(instance);
                        }
                        else
                        {
                            var subItems = GetCategoryModelItems(instance);
                            categoryModelItems.AddRange(subItems);
                        }
                    }
                    else if (instance.ClassDisplayName.Equals("group", System.StringComparison.OrdinalIgnoreCase))
                    {
                        // A group is added itself and also walked, so both the group and items
                        // under it can appear in the list.
                        categoryModelItems.Add(instance);
                        var subItems = GetCategoryModelItems(instance);
                        categoryModelItems.AddRange(subItems);
                    }
                    else
                    {
                        var subItems = GetCategoryModelItems(instance);
                        categoryModelItems.AddRange(subItems);
                    }
                }
            }

            return categoryModelItems;
        }

        /// <summary>
        /// Searches every descendant at any depth, not only direct children.
        /// </summary>
        private static bool ContainsInsert(ModelItem modelItem, string insertTypeName)
        {
            foreach (var descendant in modelItem.Descendants)
            {
                if (descendant.ClassDisplayName.Equals(insertTypeName, System.StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Groups the layer-based item list by mapped category name.
        /// </summary>
        private ILookup<string, ModelItem> GetUniqueCategoryModelItems()
        {
            var categoryModelItems = GetCategoryModelItems();
            return categoryModelItems.ToLookup(GetCategoryName, mi => mi);
        }

        /// <summary>
        /// Walks block references, blocks and layers recursively. Nested results are added before
        /// the item itself, so inner block references precede outer ones.
        /// </summary>
        private IEnumerable<ModelItem> GetBlockReferences(ModelItem categoryModelItem)
        {
            var categoryModelItems = new List<ModelItem>();
            foreach (var instance in categoryModelItem.Children.Where(c => !c.IsHidden))
            {
                var categoryName = GetCategoryName(instance);

                if (categoryName != null &&
                    (categoryName.Equals("block reference", System.StringComparison.OrdinalIgnoreCase)
                     || categoryName.Equals("block", System.StringComparison.OrdinalIgnoreCase)
                     || categoryName.Equals("layer", System.StringComparison.OrdinalIgnoreCase)))
                {
                    var children = GetBlockReferences(instance);
                    categoryModelItems.AddRange(children);
                }

                if (categoryName != null && categoryName.Equals("block reference", System.StringComparison.OrdinalIgnoreCase))
                {
                    categoryModelItems.Add(instance);
                }
                else if (categoryName != null && categoryName.Equals("layer", System.StringComparison.OrdinalIgnoreCase)
                    && instance.HasGeometry3DChildrenOnly())
                {
                    categoryModelItems.Add(instance);
                }
            }

            return categoryModelItems;
        }

        /// <summary>
        /// Only visible layers directly under the root are examined, and a layer is kept when it
        /// has 3D geometry among its children only.
        /// </summary>
        private IEnumerable<ModelItem> GetCategoryModelItems()
        {
            var categoryModelItems = new List<ModelItem>();

            // Start by finding layers
            foreach (var layer in RootNode.Children.Where(c => c.IsLayer() && !c.IsHidden))
            {
                if (layer.HasGeometry3DChildrenOnly())
                {
                    categoryModelItems.Add(layer);
                }

                // Go through the children of each layer
                foreach (var child in layer.Children.Where(c => !c.IsHidden))
                {
                    var childCategory = GetCategoryName(child);

                    // Only named children without their own geometry are considered. Blocks and
                    // block references are expanded, and every such child except plain blocks is
                    // also added itself.
                    if (childCategory != null && !child.HasGeometry)
                    {
                        if (childCategory.Equals("block reference", System.StringComparison.OrdinalIgnoreCase) ||
                            childCategory.Equals("block", System.StringComparison.OrdinalIgnoreCase))
                        {
                            var children = GetBlockReferences(child);
                            categoryModelItems.AddRange(children);
                        }

                        if (!childCategory.Equals("block", System.StringComparison.OrdinalIgnoreCase))
                        {
                            categoryModelItems.Add(child);
                        }
                    }
                }
            }

            return categoryModelItems;
        }

        private string GetCategoryName(ModelItem modelItem)
        {
            return _nameMapper.GetCategoryName(modelItem);
        }
    }
}
