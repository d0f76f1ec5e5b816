/*
 * Turns one IFC model loaded in Navisworks into publishable categories by walking its item tree,
 * collecting visible items that carry triangles and grouping them. The constructor probes the
 * first few levels under the root to set the inherited isRevit flag or the private _is12D flag.
 * _is12D later decides both how items are grouped and how IfcNames derives family and type names.
 * GetCategories drives the rest lazily: GetCategoryModelItems scans two levels below the root,
 * GetIfcElements recurses into each branch, and GetUniqueCategoryModelItems keys the results
 * before one IfcCategory per key is yielded in sorted order.
 */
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
    internal class IfcSourceFile : BaseSourceFile, ICanSkipDetailItems
    {
        private readonly IfcNames _nameMapper;
        private bool _is12D;
        /// <summary>
        /// A single instance is handed to every IfcCategory this file yields, so all categories
        /// draw geometry ids from the same generator.
        /// </summary>
        private readonly IdGenerator _geometryIdGenerator = new IdGenerator();

        public IfcSourceFile(ModelItem rootNode, Units units, string filename, string name, double offsetX,
            double offsetY, double offsetZ) :
            base(rootNode, units, filename, name, offsetX, offsetY, offsetZ, Datasource.Navisworks)
        {
            _nameMapper = new IfcNames();

            // Only the first child at each level is probed. The checks are an LcRevitLayer
            // directly under the root, an IFCAPPLICATION identifier on that child, or a layer,
            // group or collection class of the listed kinds up to four levels down. The identifier
            // test is case-sensitive for Revit and case-insensitive for 12d, and isRevit wins when
            // both appear; a non-blank identifier matching neither still falls through to the
            // deeper probe.
            var firstChild = RootNode.Children.First;
            if (firstChild != null)
            {
                if (firstChild.ClassName.Equals("LcRevitLayer"))
                {
                    isRevit = true;
                }
                else
                {
                    var application = firstChild.GetPropertyValueString("IFCAPPLICATION", "APPLICATIONIDENTIFIER");
                    if (!string.IsNullOrWhiteSpace(application) && application.Contains("Revit"))
                    {
                        isRevit = true;
                    }
                    else if (!string.IsNullOrWhiteSpace(application) && application.ToLower().Contains("12d"))
                    {
                        _is12D = true;
                    }
                    else
                    {
                        var secondChild = firstChild.Children.First;
                        if (secondChild != null)
                        {
                            if (secondChild.ClassName.Equals("LcRevitLayer"))
                            {
                                isRevit = true;
                            }
                            else
                            {
                                var thirdChild = secondChild.Children.First;
                                if (thirdChild != null)
                                {
                                    HashSet<string> revitLayers = new HashSet<string>
                                        { "LcRevitLayer", "LcRevitGroup", "LcRevitCollection" };
                                    if (revitLayers.Contains(thirdChild.ClassName))
                                    {
                                        isRevit = true;
                                    }
                                    else
                                    {
                                        var fourthChild = thirdChild.Children.First;
                                        if (fourthChild != null && revitLayers.Contains(fourthChild.ClassName))
                                        {
                                            isRevit = true;
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }

        public IfcSourceFile(Model model, double offsetX, double offsetY, double offsetZ)
            : this(model.RootItem, model.Units, model.SourceFileName, model.SourceFileName, offsetX, offsetY, offsetZ)
        {
        }

        /// <summary>
        /// Read inside GetIfcElements, which runs only once GetCategories is enumerated, so the
        /// value set at that moment is the one that applies.
        /// </summary>
        public bool SkipDetailItems { get; set; }

        public override IEnumerable<ICategory> GetCategories()
        {
            var uniqueCategories = GetUniqueCategoryModelItems();
            var orderedCategories = uniqueCategories.Select(c => c.Key).OrderBy(name => name);

            // The offsets are zeroed on a copy that is written back, so each category's
            // ModelTransform carries no translation while the offsets travel separately through
            // OffsetX, OffsetY and OffsetZ. Because this method is an iterator, the reset happens
            // on first enumeration and stays for later calls.
            var transform = ModelTransform;
            transform.OffsetX = 0;
            transform.OffsetY = 0;
            transform.OffsetZ = 0;
            ModelTransform = transform;

            foreach (var categoryName in orderedCategories)
            {
                // Each key, in sorted order, yields one category holding every item grouped under
                // it, and all categories get the same ObjectIdGenerator and geometry id generator.
                yield return new IfcCategory(categoryName, uniqueCategories[categoryName], _nameMapper,
                    PropertyFactory, ObjectIdGenerator, _geometryIdGenerator, _is12D)
                {
                    NestedInstances = true,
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
            // Non-12D files group by the product item's instance name, so items whose products
            // share a name share a category; 12D files group by mapped category name. Both keys
            // resolve through GetIfcProductItem.
            if (!_is12D)
            {
                return GetCategoryModelItems().ToLookup(GetInstanceName, mi => mi);
            }

            return GetCategoryModelItems().ToLookup(GetCategoryName, mi => mi);
        }

        private List<ModelItem> GetIfcElements(ModelItem categoryModelItem)
        {
            var ifcItems = new List<ModelItem>();

            // Element assemblies are expanded child by child, so nested assemblies recurse. With
            // SkipDetailItems set, fasteners, reinforcements, welds and items matching the ignore
            // strings are dropped together with everything beneath them.
            var categoryName = GetCategoryName(categoryModelItem);
            if (categoryName.Equals("Element Assembly"))
            {
                foreach (var item in categoryModelItem.Children.Where(c => !c.IsHidden))
                {
                    categoryName = GetCategoryName(item);
                    if (categoryName.Equals("Element Assembly"))
                    {
                        var assemblyItems = GetIfcElements(item);
                        ifcItems.AddRange(assemblyItems);
                    }
                    else if (SkipDetailItems && categoryName.Equals("Mechanical Fastener"))
                    {
                    }
                    else if (SkipDetailItems && categoryName.Equals("Reinforcements"))
                    {
                    }
                    else if (SkipDetailItems && categoryName.Equals("Welds"))
                    {
                    }
                    else if (SkipDetailItems && SkipByIgnoreString(item.DisplayName))
                    {
                    }
                    else if (item.HasGeometry && item.Geometry.HasTriangles())
                    {
                        ifcItems.Add(item);
                    }
                    else
                    {
                        var items = GetIfcElements(item);
                        ifcItems.AddRange(items);
                    }
                }

                return ifcItems;
            }

            // Outside assemblies only the ignore-string check applies. An item with triangles is
            // taken whole without visiting its children, and one without triangles is searched
            // recursively, so a geometry-less leaf adds nothing.
            foreach (var item in categoryModelItem.Children.Where(c => !c.IsHidden))
            {
                if (SkipDetailItems && SkipByIgnoreString(item.DisplayName)) { }
                else if (item.HasGeometry && item.Geometry.HasTriangles())
                {
                    ifcItems.Add(item);
                }
                else
                {
                    var items = GetIfcElements(item);
                    ifcItems.AddRange(items);
                }
            }

            return ifcItems;
        }

        private IEnumerable<ModelItem> GetCategoryModelItems()
        {
            var categoryItems = new List<ModelItem>();

            // Only the children of the root's children act as category roots, and hidden items at
            // either level are skipped along with their subtrees.
            foreach (var child in RootNode.Children.Where(c => !c.IsHidden))
            {
                foreach (var categoryModelItem in child.Children.Where(c => !c.IsHidden))
                {
                    // Drawing classes such as line or text map to null in the mapper, and their
                    // whole branch is skipped without collecting anything.
                    if (_nameMapper.GetCategoryName(_nameMapper.GetIfcProductItem(categoryModelItem)) == null)
                    {
                        continue;
                    }

                    var items = GetIfcElements(categoryModelItem);
                    categoryItems.AddRange(items);
                }
            }

            return categoryItems;
        }

        private string GetCategoryName(ModelItem modelItem)
        {
            // Get the Category for this model Item (Instance or Type)
            ModelItem ifcProductItem = _nameMapper.GetIfcProductItem(modelItem);

            string categoryName = _nameMapper.GetCategoryName(ifcProductItem);
            // Falls back to the raw class name, so the result is not null here. The null check in
            // GetCategoryModelItems asks the mapper directly.
            if (categoryName == null)
            {
                categoryName = ifcProductItem.ClassDisplayName;
            }

            return categoryName;
        }

        private string GetInstanceName(ModelItem modelItem)
        {
            // The enclosing product is resolved first, so every geometry node under one product
            // takes that product's name.
            ModelItem ifcProductItem = _nameMapper.GetIfcProductItem(modelItem);

            string instanceName = _nameMapper.GetInstanceName(ifcProductItem);
            if (instanceName == null)
            {
                instanceName = ifcProductItem.ClassDisplayName;
            }

            return instanceName;
        }
    }
}
