/*
 * Builds one category per visible top-level child of the model root, each holding the visible
 * descendant items that carry triangle geometry. Categories are produced lazily in root-child
 * order. Each category gets the base class's object id generator and this file's single geometry
 * id generator, so ids stay distinct across categories. With SkipDetailItems set, children whose
 * display names the base skip test matches are dropped together with everything beneath them.
 */
using Assemble.Dto.Contracts.Interfaces;
using Assemble.Public.Data.Projects;
using Assemble.Publisher.Common.ViewModels;
using Autodesk.Navisworks.Api;
using Model = Autodesk.Navisworks.Api.Model;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Assemble.Publisher.Navisworks.Extractors;

/// <summary>
/// The source schema for Navisworks models
/// </summary>
internal class PDMSSourceFile2 : BaseSourceFile, Assemble.Publisher.Common.ViewModels.Transfer.Publish.ICanSkipDetailItems
{
    public PDMSSourceFile2(ModelItem rootNode, Units units, string filename, string name, double offsetX, double offsetY, double offsetZ)
        : base(rootNode, units, filename, name, offsetX, offsetY, offsetZ, Datasource.Microstation)
    {
    }

    /// <summary>
    /// The model's source file name serves as both the file name and the name.
    /// </summary>
    public PDMSSourceFile2(Model model, double offsetX, double offsetY, double offsetZ)
        : this(model.RootItem, model.Units, model.SourceFileName, model.SourceFileName, offsetX, offsetY, offsetZ)
    {

    }

    private readonly IdGenerator _geometryIdGenerator = new();

    public bool SkipDetailItems { get; set; }

    public override IEnumerable<ICategory> GetCategories()
    {
        var categoryModelItems = GetUniqueCategories();
        foreach (var c in categoryModelItems)
        {
            var instances = GetCategoryModelItems(c);
            // The source file name passed on keeps only the file part of the stored name, without
            // its directory.
            yield return new PDMSCategory2(c.DisplayName, instances, PropertyFactory, ObjectIdGenerator, _geometryIdGenerator)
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
    /// These names are compared case-sensitively against an item's class display name; a matching
    /// item is not taken itself, but its children are still searched.
    /// </summary>
    private static readonly string[] GeometryItemsToSkip = new[] { "Point", "Ellipse", "Line Set" };

    private IEnumerable<ModelItem> GetUniqueCategories()
    {
        var categoryModelItems = new List<ModelItem>();
        foreach (var c in RootNode.Children.Where(c => !c.IsHidden))
        {
            if (SkipDetailItems && SkipByIgnoreString(c.DisplayName)) continue;
            categoryModelItems.Add(c);
        }

        return categoryModelItems;
    }

    private IEnumerable<ModelItem> GetCategoryModelItems(ModelItem category)
    {
        var categoryModelItems = new List<ModelItem>();
        foreach (var c in category.Children.Where(c => !c.IsHidden))
        {
            // A visible child with triangle geometry and an allowed class becomes an instance; any
            // other child is searched recursively, so a category item can lie at any depth.
            if (SkipDetailItems && SkipByIgnoreString(c.DisplayName)) continue;
            // Here the item's own class is checked against the skip list, as in the recursive
            // search below.
            if (c.HasGeometry && NavisworksGeometryExtensions.HasTriangles(c.Geometry) && !GeometryItemsToSkip.Contains(c.ClassDisplayName))
            {
                categoryModelItems.Add(c);
            }
            else
            {
                var instanceCategories = GetChildrenItems(c);
                categoryModelItems.AddRange(instanceCategories);
            }
        }

        return categoryModelItems;
    }

    /// <summary>
    /// Applies the same rule as the category level at every depth; a branch with no qualifying
    /// items contributes an empty list.
    /// </summary>
    private List<ModelItem> GetChildrenItems(ModelItem node)
    {
        var categoryModelItems = new List<ModelItem>();
        foreach (var c in node.Children.Where(c => !c.IsHidden))
        {
            if (SkipDetailItems && SkipByIgnoreString(c.DisplayName)) continue;
            // The skip check uses the child's own class.
            if (c.HasGeometry && NavisworksGeometryExtensions.HasTriangles(c.Geometry) && !GeometryItemsToSkip.Contains(c.ClassDisplayName))
            {
                categoryModelItems.Add(c);
            }
            else
            {
                categoryModelItems.AddRange(GetChildrenItems(c));
            }
        }

        return categoryModelItems;
    }

    private static string GetCategoryName(ModelItem modelItem)
    {
        return modelItem.ClassDisplayName;
    }
}
