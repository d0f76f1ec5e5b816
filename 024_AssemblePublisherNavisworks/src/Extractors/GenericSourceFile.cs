/*
 * Walks a Navisworks model tree to find the items that count as elements. It groups them by a
 * derived category name and exposes each group as a GenericCategory carrying this file's document
 * id, transform, offsets and scale. The constructor first classifies the file as Rhino, Revit or
 * DWG from the root's File properties and the class names of its first children. GetCategories
 * drives the rest: GetCategoryModelItems walks two levels under the root and drills deeper through
 * GetElements, then GetCategoryName keys each item found. SkipDetailItems is read during that
 * walk, so set it before enumerating GetCategories.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using Assemble.Dto.Contracts.Interfaces;
using Assemble.Public.Data.Geometry;
using Assemble.Publisher.Common.ViewModels.Transfer.Publish;
using Autodesk.Navisworks.Api;
using NLog;

namespace Assemble.Publisher.Navisworks.Extractors
{
    internal class GenericSourceFile : BaseSourceFile, ICanSkipDetailItems
    {
        public string FileExt { get; }
        private readonly IdGenerator _geometryIdGenerator = new IdGenerator();

        public GenericSourceFile(ModelItem rootNode, Units units, string filename,
            string name, double offsetX, double offsetY, double offsetZ, string fileExt = "") : base(
            rootNode, units, filename, name, offsetX, offsetY, offsetZ, Public.Data.Projects.Datasource.Navisworks)
        {
            FileExt = fileExt;
            // The Rhino check runs only for these three extensions. The Model-based constructor
            // passes no extension, so on that path it never runs and only the Revit and DWG checks
            // decide.
            if (FileExt == ".nwc" || FileExt == ".nwd" || FileExt == ".nwf")
            {
                var propertyCategory = rootNode.PropertyCategories.FindCategoryByDisplayName("File");
                // isRhino is set when the File category's Original System value contains
                // Rhinoceros. A missing category or property leaves it false through the
                // null-conditional chain.
                if (propertyCategory?.Properties.FindPropertyByDisplayName("Original System")?.Value
                        .ToDisplayString().Contains("Rhinoceros") == true)
                {
                    isRhino = true;
                }
            }
            if (isRhino == false)
            {
                var firstItem = rootNode.Children.FirstOrDefault();
                // A Revit layer as the first child marks the file Revit and returns before the DWG
                // check.
                if (firstItem is {ClassName: "LcRevitLayer"})
                {
                    isRevit = true;
                    return;
                }

                if (firstItem is {ClassName: "LcOpDwgLayer"})
                {
                    // Follows only the first-child chain below the DWG layer. Any node on it with
                    // a Revit Type category makes the file count as Revit; once the chain ends
                    // without one, the file is marked DWG.
                    for(var i = firstItem.Children.FirstOrDefault(); i != null; i = i.Children.FirstOrDefault())
                    {
                        if (i.PropertyCategories.FindCategoryByName("Revit Type")!=null)
                        {
                            isRevit = true;
                            return;
                        }
                    }
                    isDwg = true;
                }
            }
        }

        public GenericSourceFile(Model model, double offsetX, double offsetY, double offsetZ) : this(model.RootItem,
            model.Units, model.SourceFileName, model.SourceFileName, offsetX, offsetY, offsetZ)
        {
        }

        public bool SkipDetailItems { get; set; }

        /// <summary>
        /// Runs lazily, so the tree walk happens when enumeration starts and again on every new
        /// enumeration. Names come out in ascending string order, each with its lookup group. For
        /// example, items keyed Doors, Walls, Doors give Doors with two items, then Walls with one.
        /// </summary>
        public override IEnumerable<ICategory> GetCategories()
        {
            var uniqueCategories = GetUniqueCategoryModelItems();

            var names = uniqueCategories.Select(c => c.Key).OrderBy(name => name);

            foreach (var name in names)
            {
                yield return new GenericCategory(name, uniqueCategories[name], PropertyFactory, this, ObjectIdGenerator, NullTypesManager)
                {
                    SourceDocumentId = SourceDocumentId,
                    SourceFileName = Path.GetFileName(Name),
                    GeometryExtractor = GeometryExtractor,
                    ModelTransform = ModelTransform,
                    OffsetX =OffsetX,
                    OffsetY = OffsetY,
                    OffsetZ = OffsetZ,
                    Scale = Scale,
                };
            }
        }

        private ILookup<string, ModelItem> GetUniqueCategoryModelItems()
        {
            return GetCategoryModelItems().ToLookup(GetCategoryName, mi => mi);
        }

        /// <summary>
        /// Strips a trailing parenthesised suffix and the spaces before it, cutting at the last
        /// opening parenthesis. This happens only when the name both contains "(" and ends with
        /// ")": Walls (12) becomes Walls, while A (b) c is returned unchanged.
        /// </summary>
        public static string CleanName(string name)
        {
            var cleanName = name;
            if (cleanName.Contains("(") && cleanName.EndsWith(")"))
            {
                cleanName = cleanName.Substring(0, cleanName.LastIndexOf("(")).TrimEnd(' ');
            }
            return cleanName;
        }

        /// <summary>
        /// Chooses a name in priority order. First comes the Category property of the Element
        /// category, with Generic Models renamed Generic Model. Without Element data, a geometry
        /// item takes the first ancestor classed as layer, a segment takes its ancestor-based name,
        /// and then the display name and finally the class display name are used.
        /// </summary>
        private static string GetCategoryName(ModelItem modelItem)
        {
            var category = modelItem.PropertyCategories.FindCategoryByName("Element");
            if (category == null)
            {
                if (modelItem is { HasGeometry: true})
                {
                    var geometryLayer = modelItem.Ancestors
                        .FirstOrDefault(x => x.ClassDisplayName.Equals("layer", StringComparison.OrdinalIgnoreCase));
                    if (geometryLayer != null)
                    {
                        return geometryLayer.DisplayName;
                    }
                }
                // A segment takes the cleaned name of the first ancestor classed as category.
                // Failing that, with more than two ancestors, it takes the cleaned name of the
                // second ancestor in enumeration order.
                if (modelItem.ClassDisplayName.Equals("segment", StringComparison.InvariantCultureIgnoreCase))
                {
                    foreach (var parent in modelItem.Ancestors)
                    {
                        if (parent.ClassDisplayName.Equals("category", StringComparison.InvariantCultureIgnoreCase))
                        {
                            return  CleanName(parent.DisplayName);
                        }
                    }

                    if (modelItem.Ancestors.Count() > 2)
                    {
                        var parent = modelItem.Ancestors.ElementAt(1);
                        if (parent != null)
                        {
                            return  CleanName(parent.DisplayName);
                        }
                    }
                }
                if (!string.IsNullOrWhiteSpace(modelItem.DisplayName))
                {
                    return modelItem.DisplayName;
                }
                return modelItem.ClassDisplayName;
            }
            // Element data without a Category property skips the layer and segment rules and falls
            // back straight to the display name, then the class display name.
            var categoryProp = category.Properties.FindPropertyByDisplayName("Category");
            if (categoryProp == null)
            {
                if (!string.IsNullOrWhiteSpace(modelItem.DisplayName))
                {
                    return modelItem.DisplayName;
                }
                return modelItem.ClassDisplayName;
            }
            var categoryName = categoryProp.Value.ToDisplayString();
            if (categoryName.Equals("Generic Models"))
            {
                return "Generic Model";
            }
            return categoryName;
        }

        /// <summary>
        /// Recursively collects element items below item, skipping hidden children together with
        /// their subtrees. A child is taken whole when it has Element/Category data or triangle
        /// geometry; otherwise its children are searched instead, so an item is never both added
        /// and descended into.
        /// </summary>
        private List<ModelItem> GetElements(ModelItem item)
        {
            var modelItems = new List<ModelItem>();
            foreach (var child in item.Children.Where(c => !c.IsHidden))
            {
                // With SkipDetailItems on, a child whose display name SkipByIgnoreString matches
                // adds nothing, and its subtree is not searched.
                if (SkipDetailItems && SkipByIgnoreString(child.DisplayName))
                {
                }
                else if (HasElementProperty(child))
                {
                    modelItems.Add(child);
                }
                else if (child.HasGeometry && child.Geometry.HasTriangles())
                {
                    modelItems.Add(child);
                }
                else if (child.ClassDisplayName.Equals("segment", StringComparison.InvariantCultureIgnoreCase))
                {
                    // A segment whose first child is a geometry-less segment is searched as a
                    // grouping node. A segment with any other first child is taken as one element,
                    // and one with no children is searched, which adds nothing.
                    var firstChild = child.Children.First;
                    if (firstChild != null)
                    {
                        if (firstChild.ClassDisplayName.Equals("segment", StringComparison.InvariantCultureIgnoreCase) &&
                            firstChild.HasGeometry == false)
                        {
                            var childModelItems = GetElements(child);
                            modelItems.AddRange(childModelItems);
                        }
                        else
                        {
                            modelItems.Add(child);
                        }
                    }
                    else
                    {
                        var childModelItems = GetElements(child);
                        modelItems.AddRange(childModelItems);
                    }
                }
                else
                {
                    var childModelItems = GetElements(child);
                    modelItems.AddRange(childModelItems);
                }
            }
            return modelItems;
        }

        /// <summary>
        /// Children of the root are never added themselves, only their visible children or the
        /// elements GetElements finds below them. Ignored names are checked at both levels before
        /// anything deeper is read.
        /// </summary>
        private IEnumerable<ModelItem> GetCategoryModelItems()
        {
            var modelItems = new List<ModelItem>();

            foreach (var level1 in RootNode.Children.Where(c => !c.IsHidden))
            {
                if (SkipDetailItems && SkipByIgnoreString(level1.DisplayName))
                {
                    continue;
                }

                foreach (var level2 in level1.Children.Where(c => !c.IsHidden))
                {
                    if (SkipDetailItems && SkipByIgnoreString(level2.DisplayName))
                    {
                        continue;
                    }
                    if (HasElementProperty(level2))
                    {
                        modelItems.Add(level2);
                    }
                    else
                    {
                        var level2Drill = GetElements(level2);

                        modelItems.AddRange(level2Drill);
                    }
                }
            }

            return modelItems;
        }

        /// <summary>
        /// True only when an Element category holds a Category property, the same test
        /// GetCategoryName uses to pick a property-based name.
        /// </summary>
        private bool HasElementProperty(ModelItem modelItem)
        {
            var category = modelItem.PropertyCategories.FindCategoryByName("Element");
            if (category == null)
            {
                return false;
            }
            var categoryProp = category.Properties.FindPropertyByDisplayName("Category");
            if (categoryProp == null)
            {
                return false;
            }
            return true;
        }
    }
}
