/*
 * Reads a PDMS model by treating each visible top-level child of the root as a category and
 * gathering, beneath it, the visible items that carry triangle geometry. GetCategories builds one
 * PDMSCategory2 per category. It passes on the shared instance id generator, this file's geometry
 * id generator and document settings such as offsets, scale and model transform. Categories are
 * produced lazily as the sequence is enumerated.
 */
namespace Assemble.Publisher.Navisworks.Extractors
{
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Windows.Media.Media3D;
    using Assemble.Domain.Interfaces;
    using Assemble.Publisher.Common.ViewModels.Transfer.Publish;
    using Assemble.Wcf.Contracts.Interfaces;
    using Autodesk.Navisworks.Api;
    using ModelItem = Autodesk.Navisworks.Api.ModelItem;

    internal class PDMSSourceFile2 : BaseSourceFile, ICanSkipDetailItems
    {
        /// <summary>
        /// One geometry id generator per source file, shared by all of its categories so that
        /// geometry ids stay unique across them.
        /// </summary>
        private readonly IdGenerator _geometryIdGenerator = new IdGenerator();

        public PDMSSourceFile2(ModelItem rootNode, Units units, string filename, string name, double offsetX, double offsetY, double offsetZ) : 
            base(rootNode, units, filename, name, offsetX, offsetY, offsetZ, Public.Data.Projects.Datasource.Navisworks)
        {
        }
        public PDMSSourceFile2(Model model, double offsetX, double offsetY, double offsetZ)
            : this(model.RootItem, model.Units, model.SourceFileName, model.SourceFileName, offsetX, offsetY, offsetZ)
        { }


        public bool SkipDetailItems { get; set; }

        public override IEnumerable<ICategory> GetCategories()
        {
            IEnumerable<ModelItem> uniqueCategories = GetUniqueCategories();
            foreach (ModelItem category in uniqueCategories)
            {
                IEnumerable<ModelItem> modelItems = GetCategoryModelItems(category);
                // The category name is the top-level item's display name, and SourceFileName keeps
                // only the file-name part of Name.
                yield return new PDMSCategory2(category.DisplayName, modelItems, PropertyFactory, ObjectIdGenerator, _geometryIdGenerator)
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

        private IEnumerable<ModelItem> GetUniqueCategories()
        {
            var models = new List<ModelItem>();

            foreach (ModelItem modelItem in RootNode.Children.Where(c => !c.IsHidden))
            {
                // With SkipDetailItems set, items whose display names match the ignore string are
                // dropped together with their whole subtree.
                if (SkipDetailItems &&SkipByIgnoreString(modelItem.DisplayName))
                    continue;

                models.Add(modelItem);
            }

            return models;
        }

        private IEnumerable<ModelItem> GetCategoryModelItems(ModelItem category)
        {
            var models = new List<ModelItem>();

            foreach (ModelItem modelItem in category.Children.Where(c => !c.IsHidden))
            {
                if (SkipDetailItems &&SkipByIgnoreString(modelItem.DisplayName))
                    continue;

                // An item with triangles whose class display name is not Point, Ellipse or Line
                // Set is taken as a leaf. Anything else is descended into, so an item with
                // geometry of a skipped class still contributes its children.
                if (modelItem.HasGeometry && modelItem.Geometry.HasTriangles() && !GeometryItemsToSkip.Contains(modelItem.ClassDisplayName))
                {
                    models.Add(modelItem);
                }
                else
                {
                    List<ModelItem> instances = GetChildrenItems(modelItem);
                    models.AddRange(instances);
                }
            }

            return models;
        }
        /// <summary>
        /// Matched exactly and case-sensitively against ClassDisplayName.
        /// </summary>
        private static readonly string[] GeometryItemsToSkip = {"Point", "Ellipse", "Line Set"};

        private List<ModelItem> GetChildrenItems(ModelItem node)
        {
            var models = new List<ModelItem>();

            // Hidden children are never visited, so a hidden item hides its whole subtree; the
            // recursion has no depth limit.
            foreach (ModelItem modelItem in node.Children.Where(c => !c.IsHidden))
            {
                if (SkipDetailItems &&SkipByIgnoreString(modelItem.DisplayName))
                    continue;

                if (modelItem.HasGeometry && modelItem.Geometry.HasTriangles() && !GeometryItemsToSkip.Contains(modelItem.ClassDisplayName))
                {
                    models.Add(modelItem);
                }
                else
                {
                    List<ModelItem> instances = GetChildrenItems(modelItem);
                    models.AddRange(instances);
                }
            }

            return models;
        }

        private static string GetCategoryName(ModelItem modelItem)
        {
            return modelItem.ClassDisplayName;
        }
    }
}
