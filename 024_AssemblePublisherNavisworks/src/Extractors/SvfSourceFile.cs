/*
 * Reads a Navisworks model tree and groups its visible items into categories for publishing. The
 * constructor first derives a property scale factor from the root node's transform scale
 * properties. It then classifies the source by setting at most one of the format flags (Revit,
 * three IFC-export variants, DWG or AVEVA) from property probes. GetCategories depends on those
 * flags: GetCategoryModelItems picks a tree walk per flag, GetCategoryName keys each item by a
 * flag-specific name, and the resulting lookup yields one SvfCategory per sorted name. The scale
 * factor, the geometry id generator and the type-name dictionary are passed to every category
 * created.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Assemble.Common.Core;
using Assemble.Dto.Contracts.Interfaces;
using Assemble.Public.Data.Projects;
using Assemble.Publisher.Common.ViewModels.Transfer.Publish;

using Autodesk.Navisworks.Api;
using Model = Autodesk.Navisworks.Api.Model;


namespace Assemble.Publisher.Navisworks.Extractors
{
    internal class SvfSourceFile : BaseSourceFile, ICanSkipDetailItems
    {
        private readonly IfcNames _ifcNameMapper;
        /// <summary>
        /// One generator per source file is handed to every SvfCategory, so all categories of this
        /// file draw geometry ids from the same instance.
        /// </summary>
        private readonly IdGenerator _geometryIdGenerator = new IdGenerator();
        /// <summary>
        /// Every category built by GetCategories shares this dictionary by reference. Because
        /// categories are yielded lazily, replacing it through AssembleTypeNames affects only
        /// categories created afterwards.
        /// </summary>
        private Dictionary<string, IObject> _assembleTypeNames = new Dictionary<string, IObject>();
        /// <summary>
        /// Stays 1.0 unless the root node carries three positive transform scale values, as worked
        /// out in the constructor.
        /// </summary>
        private double _propertyScaleFactor = 1.0;


        public SvfSourceFile(ModelItem rootNode, Units units, string filename, string name, double offsetX, double offsetY, double offsetZ)
            : base(rootNode, units, filename, name, offsetX, offsetY, offsetZ, Datasource.Navisworks)
        {
            _ifcNameMapper = new IfcNames();

            // Check for a scale factor property which is used in Revit for elements that are used as external references (for example MEP/ST trade work)
            double? psf0 = rootNode.GetPropertyValueDouble("LcOaNode", "LcOaTransformScale0");
            double? psf1 = rootNode.GetPropertyValueDouble("LcOaNode", "LcOaTransformScale1");
            double? psf2 = rootNode.GetPropertyValueDouble("LcOaNode", "LcOaTransformScale2");

            // All three components must be present, or the LcOaExTransform scale is tried instead.
            // If all three are present but any is not positive, the factor stays 1.0 and the
            // second lookup is not tried.
            if (psf0 != null && psf1 != null && psf2 != null)
            {
                if (psf0 > 0 && psf1 > 0 && psf2 > 0)
                {
                    // The smallest axis scale is kept, e.g. 0.5, 1.0 and 2.0 give 0.5. Only the
                    // categories receive this value; Scale itself is left unchanged here.
                    _propertyScaleFactor = Math.Min( (double)psf0, Math.Min((double)psf1, (double)psf2));
                }
            
            }
            else
            {
                // Look for a special scale on sheets that are actually 3D models
                psf0 = rootNode.GetPropertyValueDouble("LcOaExTransform", "LcOaTransformScale0");
                psf1 = rootNode.GetPropertyValueDouble("LcOaExTransform", "LcOaTransformScale1");
                psf2 = rootNode.GetPropertyValueDouble("LcOaExTransform", "LcOaTransformScale2");

                if (psf0 != null && psf1 != null && psf2 != null)
                {
                    if (psf0 > 0 && psf1 > 0 && psf2 > 0)
                    {
                        // Here the reciprocals are compared and the smallest kept, e.g. scales 2,
                        // 4 and 4 give 1/4 = 0.25. Unlike the LcOaNode branch, this value also
                        // multiplies the file's own Scale.
                        _propertyScaleFactor = Math.Min((double)(1.0 / psf0), Math.Min((double)(1.0 / psf1), (double)(1.0 / psf2)));
                        this.Scale *= _propertyScaleFactor;
                    }
                }

            }

           
            // An external id starting with doc_ marks a Revit export, and this test takes
            // precedence over every geometry-based check below.
            var externalId = rootNode.GetPropertyValueString("LcSvfProperty", "svf:external_id");


            if (!string.IsNullOrWhiteSpace(externalId) && externalId.StartsWith("doc_") )
            {
                Datasource = Datasource.Revit;
                isRevit = true;
            }
            else
            {
                // The next three checks probe the first geometry item and its ancestors, and their
                // order decides the outcome: IFC v1 (LcSvf_Other Category) is tested before v2
                // (LcSvf_Revit Type) and v3 (LcSvf_IFC Type).
                var firstGeometryItem = rootNode.FindFirstGeometry()?.Item;


                if (firstGeometryItem != null && IsRevitIFCv1File(firstGeometryItem))
                {
                    Datasource = Datasource.Revit;
                    isRevitIFCv1 = true;
                }
                else if (firstGeometryItem != null && IsRevitIFCv2File(firstGeometryItem))
                {
                    Datasource = Datasource.Revit;
                    isRevitIFCv2 = true;
                }
                else if (firstGeometryItem != null && IsRevitIFCv3File(firstGeometryItem))
                {
                    Datasource = Datasource.Revit;
                    isRevitIFCv3 = true;
                }


                else if (name.StartsWith("dwg") || rootNode.DisplayName.ToLowerInvariant().Contains(".dwg"))
                {
                    isDwg = true;
                }

                else if (!String.IsNullOrWhiteSpace( rootNode.GetPropertyValueString("LcSvf_Project", "IfcApplicationName")) && rootNode.GetPropertyValueString("LcSvf_Project", "IfcApplicationName").ToLowerInvariant().Contains("aveva"))
                {
                    // The AVEVA case requires IfcApplicationName to contain aveva in any letter
                    // case.
                    Datasource = Datasource.Navisworks;
                    isAveva = true;
                }

                else
                {
                    // As a last resort, a first child with the Layer node icon marks the file as
                    // DWG. When no flag ends up set, GetCategoryModelItems collects nothing.
                    var firstNode = rootNode.Children.FirstOrDefault();
                    if (firstNode != null && firstNode.GetPropertyValueNamedConstant("LcOaNode", "LcOaNodeIcon").DisplayName.Equals("Layer"))
                    {
                        Datasource = Datasource.Navisworks;
                        isDwg = true;
                    }
                }

            }


        }

        /// <summary>
        /// Passes the model's source file name as both filename and name, so the dwg name-prefix
        /// test sees the file name.
        /// </summary>
        public SvfSourceFile(Model model, double offsetX, double offsetY, double offsetZ)
            : this(model.RootItem, model.Units, model.SourceFileName, model.SourceFileName, offsetX, offsetY, offsetZ)
        {
        }

        public Dictionary<string, IObject> AssembleTypeNames { get { return _assembleTypeNames; } set { _assembleTypeNames = value; } }
        /// <summary>
        /// When set, the Revit and IFC v3 walks drop every item whose display name makes
        /// SkipByIgnoreString return true.
        /// </summary>
        public bool SkipDetailItems { get; set; }
        /// <summary>
        /// Each enumeration walks the tree again and rebuilds the lookup. Categories come out
        /// sorted by name with the default string comparer.
        /// </summary>
        public override IEnumerable<ICategory> GetCategories()
        {
            var uniqueCategories = GetUniqueCategoryModelItems();
            // Each key maps to every item that produced that name, so items from different
            // subtrees that share a name merge into one category.
            var sortedUniqueCategoriesModelItems = uniqueCategories.Select(c => c.Key)
                .OrderBy(name => name);

            foreach (var categoryName in sortedUniqueCategoriesModelItems)
            {

                // Names containing .dwg in any case are skipped, and so are the three exact
                // line-layer spellings below; that second test is case-sensitive.
                if (categoryName.ToLowerInvariant().Contains(".dwg"))
                {
                    continue;
                }
                if (categoryName == "Center line" || categoryName == "Center Line" || categoryName == "Lines")
                {
                    continue;
                }

                // Each category receives the items for its name, the shared generators, the scale
                // factor and the type-name dictionary, and copies the file's placement settings.
                // SourceFileName keeps only the file-name part of Name.
                yield return new SvfCategory(categoryName, uniqueCategories[categoryName], PropertyFactory, this, ObjectIdGenerator, _geometryIdGenerator, _propertyScaleFactor, _assembleTypeNames)
                {
                    SourceDocumentId = SourceDocumentId,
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
        /// Climbs from the item through its parents and returns true at the first one with a
        /// non-blank LcSvf_Other Category. A null parent or an lcoapartition node (any case) ends
        /// the climb with false.
        /// </summary>
        private bool IsRevitIFCv1File(ModelItem modelItem)
        {
            if (modelItem == null || modelItem.ClassName.ToLower().Equals("lcoapartition"))
            {
                return false;
            }
            if (!String.IsNullOrWhiteSpace(modelItem.GetPropertyValueString("LcSvf_Other", "Category")))
            {
                return true;
            }
            return IsRevitIFCv1File(modelItem.Parent);
        }

        /// <summary>
        /// Same upward climb and stop rule, matching on the presence of an LcSvf_Revit Type
        /// property category.
        /// </summary>
        private bool IsRevitIFCv2File(ModelItem modelItem)
        {
            if (modelItem == null || modelItem.ClassName.ToLower().Equals("lcoapartition"))
            {
                return false;
            }
            if (modelItem.PropertyCategories.FindCategoryByName("LcSvf_Revit Type") != null)
            {
                return true;
            }
            return IsRevitIFCv2File(modelItem.Parent);
        }

        /// <summary>
        /// Same upward climb and stop rule, matching on the presence of an LcSvf_IFC Type property
        /// category.
        /// </summary>
        private bool IsRevitIFCv3File(ModelItem modelItem)
        {
            if (modelItem == null || modelItem.ClassName.ToLower().Equals("lcoapartition"))
            {
                return false;
            }
            if (modelItem.PropertyCategories.FindCategoryByName("LcSvf_IFC Type") != null)
            {
                return true;
            }
            return IsRevitIFCv3File(modelItem.Parent);
        }

        /// <summary>
        /// Groups the collected items by the name that GetCategoryName computes for the active
        /// format.
        /// </summary>
        private ILookup<string, ModelItem> GetUniqueCategoryModelItems()
        {
            return GetCategoryModelItems().ToLookup(SortCategoryName, mi => mi);

        }

        /// <summary>
        /// Picks the tree walk from the format flags, tested in the same order the constructor sets
        /// them. Hidden children are excluded at every level.
        /// </summary>
        private IEnumerable<ModelItem> GetCategoryModelItems()
        {
            var catItems = new List<ModelItem>();

            var parentNode = RootNode;


            if (isRevit)
            {
                // For Revit, each visible direct child of the root with class lcsvfgroup becomes
                // one category item.
                foreach (var child in parentNode.Children.Where(c => !c.IsHidden))   // SvfCategories
                {

                    if (SkipDetailItems && SkipByIgnoreString(child.DisplayName)) continue;

                    if (!child.ClassName.Equals("lcsvfgroup", StringComparison.OrdinalIgnoreCase))  //  Filter out LcFilesDataNative etc
                    {
                        continue;
                    }

                    catItems.Add(child);

                }
            }
            else if (isRevitIFCv1 || isRevitIFCv2)
            {
                // For IFC v1 and v2, every visible top-level child is searched recursively by the
                // overload that takes a node.
                foreach (var child in parentNode.Children.Where(c => !c.IsHidden))   // Svf Categories
                {
                    var modelItems = GetCategoryModelItems(child);
                    catItems.AddRange(modelItems);
                }
            }
            else if (isRevitIFCv3)
            {
                // For IFC v3, the items are the grandchildren of the node that holds the Layer
                // groups, and GetCategoryName then uses their display names.
                parentNode = GetRevitLayerNode(RootNode);

                if (parentNode != null)
                {
                    foreach (var child in parentNode.Children.Where(c => !c.IsHidden))   
                    {
                        foreach (var item in child.Children.Where(c=>!c.IsHidden))
                        {
                            if (SkipDetailItems && SkipByIgnoreString(item.DisplayName)) continue;


                            catItems.Add(item);
                        }
                    }
                }

            }

            else if (isDwg)
            {
                foreach (var child in parentNode.Children.Where(c => !c.IsHidden))   // SvfCategories
                {

                    // Under DWG, a child with the Layer icon is searched for insert groups, and
                    // any other child is walked for plain 3D geometry.
                    if (child.GetPropertyValueNamedConstant("LcOaNode", "LcOaNodeIcon").DisplayName.Equals("Layer"))
                    {
                        var modelItems = GetInsertGroupModelItems(child);
                        catItems.AddRange(modelItems);
                    }
                    else  // Assume 3D Model
                    {
                        var modelItems = Get3dGeometryModelItems(child);     // "Lib-08.dwg" "Lib-28.dwg"
                        catItems.AddRange(modelItems);
                    }


                }
            }

            else if (isAveva)
            {

                foreach (var child in parentNode.Children.Where(c => !c.IsHidden)) 
                {
                    var modelItems = GetAveva3dGeometryModelItems(child);
                    catItems.AddRange(modelItems);

                }
            }


            return catItems;
        }

        
        /// <summary>
        /// A child whose scene base class is Geometry or LcSvfGeometry is kept only when both
        /// Entity and E3DType are set, and it is never descended into. Every other child, including
        /// one with no class name, is searched recursively.
        /// </summary>
        private List<ModelItem> GetAveva3dGeometryModelItems(ModelItem modelItem)
        {

            var modelItems = new List<ModelItem>();
            foreach (var child in modelItem.Children.Where(c => !c.IsHidden))   
            {
                // The class name is read from LcOa_Node first and from LcOaNode when the first is
                // blank.
                var classNameValue = child.GetPropertyValueString("LcOa_Node", "LcOaSceneBaseClassName");
                if (String.IsNullOrWhiteSpace(classNameValue))
                {
                    classNameValue = child.GetPropertyValueString("LcOaNode", "LcOaSceneBaseClassName");
                }
                if (!String.IsNullOrWhiteSpace(classNameValue))
                {

                    if (classNameValue.Equals("Geometry") || classNameValue.Equals("LcSvfGeometry"))
                    {

                        var entity = child.GetPropertyValueString("LcSvf_AVEVA_EntityParameters", "Entity");
                        var e3dtype = child.GetPropertyValueString("LcSvf_AVEVA_EntityParameters", "E3DType");
                        if (String.IsNullOrWhiteSpace(entity) || String.IsNullOrWhiteSpace(e3dtype))
                        {
                            continue;
                        }

                        modelItems.Add(child);
                        continue;
                    }
                }


                    var childItems = GetAveva3dGeometryModelItems(child);
                    modelItems.AddRange(childItems);


            }
                return modelItems;
            
        }
        
        /// <summary>
        /// Returns the topmost visible items that have the Geometry icon and 3D geometry. A
        /// Geometry node without 3D geometry is descended into like any other node.
        /// </summary>
        private List<ModelItem> Get3dGeometryModelItems(ModelItem modelItem)
        {

            var modelItems = new List<ModelItem>();
            foreach (var child in modelItem.Children.Where(c => !c.IsHidden))   
            {
                if (child.GetPropertyValueNamedConstant("LcOaNode", "LcOaNodeIcon").DisplayName.Equals("Geometry") && child.HasGeometry3D())
                {
                    modelItems.Add(child);
                }
                else
                {
                    var childItems = Get3dGeometryModelItems(child);
                    modelItems.AddRange(childItems);
                }
            }
            return modelItems;
        }

        /// <summary>
        /// Insert Group and Composite Object nodes are taken whole, without descending. Geometry
        /// nodes are taken only when they have 3D geometry and are never descended. All other nodes
        /// are searched recursively.
        /// </summary>
        private List<ModelItem> GetInsertGroupModelItems(ModelItem modelItem)
        {
            var modelItems = new List<ModelItem>();
            foreach (var child in modelItem.Children.Where(c => !c.IsHidden))   
            {
                var nodeIcon = child.GetPropertyValueNamedConstant("LcOaNode", "LcOaNodeIcon");
                if ( nodeIcon.DisplayName.Equals("Insert Group") || nodeIcon.DisplayName.Equals("Composite Object"))
                {
                    modelItems.Add(child);
                }
                else if (nodeIcon.DisplayName.Equals("Geometry"))
                {
                    if (child.HasGeometry3D())
                    {
                        modelItems.Add(child);
                    }

                }
                else
                {
                    var childItems = GetInsertGroupModelItems(child);
                    modelItems.AddRange(childItems);
                }
            }
            return modelItems;
        }



        /// <summary>
        /// Recursive search used for IFC v1 and v2; with neither flag set it returns an empty list.
        /// </summary>
        private List<ModelItem> GetCategoryModelItems(ModelItem modelItem)
        {
            var catItems = new List<ModelItem>();

            if (isRevitIFCv1)   // SvfCategories
            {
                var ncType = modelItem.GetPropertyValueNamedConstant("LcOaNode", "LcOaNodeIcon");


                // First case: the item has an LcSvf_Other category and its first child is a
                // Geometry node with 3D geometry, so the item itself is taken rather than the
                // child.
                var child1 = modelItem.Children.FirstOrDefault();
                var child1Type = child1?.GetPropertyValueNamedConstant("LcOaNode", "LcOaNodeIcon");

                // DryWall RME Item
                if (child1 != null && child1Type != null && !modelItem.IsHidden &&
                    modelItem.PropertyCategories.FindCategoryByName("LcSvf_Other") != null
                    && child1.HasGeometry3D() && child1Type.DisplayName.Equals("Geometry"))
                {
                    // A blank Category skips the item, and its children are not searched either.
                    // The same rule applies in the second case below.
                    if (!String.IsNullOrWhiteSpace(modelItem.GetPropertyValueString("LcSvf_Other", "Category")))
                    {
                        catItems.Add(modelItem);
                    }

                    // Duct RME Item
                }
                else if (!modelItem.IsHidden &&
                         modelItem.PropertyCategories.FindCategoryByName("LcSvf_Other") != null
                         && modelItem.HasGeometry3D() && ncType.DisplayName.Equals("Geometry"))
                {
                    if (!String.IsNullOrWhiteSpace(modelItem.GetPropertyValueString("LcSvf_Other", "Category")))
                    {
                        catItems.Add(modelItem);
                    }
                }
                else
                {
                    // Items that match neither case are searched through their visible children.
                    foreach (var child in modelItem.Children.Where(c => !c.IsHidden))   // SvfCategories
                    {
                        var childItems = GetCategoryModelItems(child);
                        catItems.AddRange(childItems);
                    }
                }
            }
            else if (isRevitIFCv2)
            {
                // For IFC v2, an item with an LcSvf_Revit Type category stops the descent. It is
                // kept only when its element category property is non-blank.
                if (!modelItem.IsHidden && modelItem.PropertyCategories.FindCategoryByName("LcSvf_Revit Type") != null)
                {
                    if (!String.IsNullOrWhiteSpace(modelItem.GetPropertyValueString("LcSvf_Element",
                            "LcRevitData_Element:LcRevitPropertyElementCategory")))
                    {
                        catItems.Add(modelItem);
                    }
                }
                else
                {
                    foreach (var child in modelItem.Children.Where(c => !c.IsHidden))   // SvfCategories
                    {
                        var childItems = GetCategoryModelItems(child);
                        catItems.AddRange(childItems);
                    }
                }

            }
            return catItems;
        }

        private string SortCategoryName(ModelItem modelItem)
        {
            return GetCategoryName(modelItem);
        }

        /// <summary>
        /// Returns the grouping key, or null when the rule for the active flag finds no name.
        /// </summary>
        private string GetCategoryName(ModelItem modelItem, bool findName = true)
        {
            if (isRevit)
            {
                if (modelItem.ClassName.Equals("lcsvfgroup", StringComparison.OrdinalIgnoreCase))  //  Filter out LcFilesDataNative etc
                {
                    return modelItem.DisplayName;
                }
            }
            else if (isRevitIFCv1)
            {
                var category = modelItem.GetPropertyValueString("LcSvf_Other", "Category");
                if (!String.IsNullOrWhiteSpace(category))
                {
                    return category;
                }

            }
            else if (isRevitIFCv2)
            {
                var category = modelItem.GetPropertyValueString("LcSvf_Element", "LcRevitData_Element:LcRevitPropertyElementCategory");
                if (!String.IsNullOrWhiteSpace(category))
                {
                    return category;
                }
            }
            else if (isRevitIFCv3)
            {
                return modelItem.DisplayName;
            }

            else if (isDwg)
            {
                // DWG names are tried in this order: the LcSvf_General Layer, the LcOaNode layer,
                // the parent's display name, then the item's own display name.
                string categoryName = modelItem.GetPropertyValueString("LcSvf_General", "Layer");
                if (!String.IsNullOrWhiteSpace(categoryName)) return categoryName;

                categoryName = modelItem.GetPropertyValueString("LcOaNode", "LcOaNodeLayer");
                if (!String.IsNullOrWhiteSpace(categoryName)) return categoryName;

                if (modelItem.Parent != null)
                {
                    categoryName = modelItem.Parent.DisplayName;
                }
                if (String.IsNullOrWhiteSpace(categoryName))
                {
                    categoryName = modelItem.DisplayName;
                }

                if (!String.IsNullOrWhiteSpace(categoryName))
                {
                    // The cut at the last open parenthesis also trims trailing spaces, so a name
                    // such as A (B) (C) becomes A (B). Names that end up containing .dwg are later
                    // skipped by GetCategories.
                    if (categoryName.Contains("(") && categoryName.EndsWith(")"))
                    {
                        //  Remove (2) from inserted DWG "Lib-28.dwg(2)"

                        var idxOpenParen = categoryName.LastIndexOf('(');
                        if (idxOpenParen != -1)
                        {
                            categoryName = categoryName.Substring(0, idxOpenParen).TrimEnd();
                        }
                    }

                    return categoryName;
                }

            }
            else if (isAveva)
            {
                // AVEVA items are grouped by their Entity value, which the collection step already
                // required to be non-blank.
                return modelItem.GetPropertyValueString("LcSvf_AVEVA_EntityParameters", "Entity");
            }

            return null;
        }

        /// <summary>
        /// Descends through first children only until it reaches a node that has an LcOaNode
        /// category and a first child of class lcsvfgroup with the Layer icon, then returns that
        /// node. It returns null at the first node without children.
        /// </summary>
        private ModelItem GetRevitLayerNode(ModelItem modelItem)
        {
            var child = modelItem.Children.First;
            if (child == null) return null;

            if (child.ClassName.Equals("lcsvfgroup", StringComparison.OrdinalIgnoreCase) && modelItem.PropertyCategories.FindCategoryByName("LcOaNode") != null && child.GetPropertyValueNamedConstant("LcOaNode", "LcOaNodeIcon").DisplayName.Equals("Layer"))
            {
                return child.Parent;
            }
            return GetRevitLayerNode(child);
        }
    }
    
}
