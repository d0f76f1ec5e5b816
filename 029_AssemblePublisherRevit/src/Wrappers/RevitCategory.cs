/*
 * Wraps one Revit category of a RevitDocument for publishing. It lists the category's element
 * instances plus the type elements they use, keeping only elements in the main model or a primary
 * design option. Each element becomes a RevitObject carrying the built-in parameters that Revit
 * can filter on for the category. Hidden state is checked against the active view, first through
 * the hide switch for the category's type and then through the visibility of the category and its
 * parents. Counting the stairs category can change the document: pinned levels of multistory
 * stairs are unpinned in a transaction and the new elements are added to the count. In cloud
 * models this also checks those elements out. Objects and counts are recomputed from the document
 * on every call.
 */
using System;
using Assemble.Dto.Contracts;
using Assemble.Dto.Contracts.Interfaces;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.DB.Structure;
using NLog;
using BuiltInParameter = Autodesk.Revit.DB.BuiltInParameter;

namespace Assemble.Publisher.Revit.Wrappers
{
    public class RevitCategory : ICategory, IConfigurable
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        private readonly RevitDocument _document;
        private readonly Category _category;
        private readonly IEnumerable<BuiltInParameter> _builtInParameters;
        private readonly RevitGeometryExtractor _geometryExtractor;
        private readonly BuiltInParameter[] _forcedParameters;
        /// <summary>
        /// Created on the first read of IsHidden; from then on it caches the result for the life of
        /// this wrapper, so later changes to the view are not reflected.
        /// </summary>
        private Lazy<bool> _isHidden;

        public RevitCategory(RevitDocument document, Category category, PublisherConfiguration configuration, RevitGeometryExtractor geometryExtractor)
        {
            _document = document;
            _category = category;
            _geometryExtractor = geometryExtractor;
            // This must be set before GetBuiltInParameters runs on the next line, because that
            // method reads it; the array is empty, so only the category's own filterable
            // parameters are used.
            _forcedParameters = new BuiltInParameter[0];
            _builtInParameters = GetBuiltInParameters();
            Configuration = configuration;
        }

        public int Id => _category.Id.IntegerValue;

        public string Name => _category.Name;

        /// <summary>
        /// A deferred sequence; each enumeration queries Revit's filterable parameters again.
        /// </summary>
        public IEnumerable<BuiltInParameter> BuiltInParameters => _builtInParameters;

        public bool IsHidden
        {
            get { return _isHidden == null ? (_isHidden = new Lazy<bool>(GetIsHidden)).Value : _isHidden.Value; }
        }

        public bool NestedInstances { get; set; }

        private bool GetIsHidden()
        {
            // Recurs up the tree to see if this category or any of its ancestors are hidden.
            var cat = _category;
            try
            {
                // First, decide if we need to check something to at least get us to the right tree.
                // For models categories, use Model Categories Hidden
                switch (_category.CategoryType)
                {
                    // A hide switch on the active view for a whole category type hides every
                    // category of that type, so it settles the answer before the per-category
                    // walk; other category types go straight to the walk.
                    case CategoryType.Model:
                        {
                            if (_document.ActiveView != null)
                            {
                                if (_document.ActiveView.AreModelCategoriesHidden)
                                {
                                    return true;
                                }
                            }

                            break;
                        }

                    case CategoryType.Annotation:
                        {
                            if (_document.ActiveView != null)
                            {
                                if (_document.ActiveView.AreAnnotationCategoriesHidden)
                                {
                                    return true;
                                }
                            }

                            break;
                        }
                    case CategoryType.AnalyticalModel:
                        {
                            if (_document.ActiveView != null)
                            {
                                if (_document.ActiveView.AreAnalyticalModelCategoriesHidden)
                                {
                                    return true;
                                }
                            }

                            break;
                        }
                }

                // Walks from this category up through its parents; a category with a hidden parent
                // counts as hidden. With no active view nothing is checked and the result is
                // false.
                while (cat != null)
                {
                    if (_document.ActiveView != null)
                    {
                        // For this category, use the Category Hidden setting.
                        if (!cat.get_Visible(_document.ActiveView))
                        {
                            return true;
                        }
                    }

                    cat = cat.Parent;
                }
            }
            catch (Exception ex)
            {
                // Discard the "Not Found" error, since it could be due to a type present in the document,
                // however not in the available Assemble categories for the document.  The types will have
                // to have been filtered out anyway, however since they are not available.  The error catch
                // could suppress valid errors if there were ever an "Not Found" exception for a Category.
                return !_document.ReferenceCategories.Any(x => x.Name == cat.Name);
            }

            return false;
        }

        private IEnumerable<BuiltInParameter> GetBuiltInParameters()
        {
            // Filterable parameter ids below zero are Revit built-in parameters and are cast
            // straight to the enum; ids of zero or above are dropped.
            var bps = ParameterFilterUtilities
                .GetFilterableParametersInCommon(_document.Document, new[] {_category.Id})
                .Where(id => id.IntegerValue < 0)
                .Select(id => (BuiltInParameter) id.IntegerValue);

            // Forced parameters are appended only when bps does not already hold them; bps is
            // deferred, so each Contains check enumerates it again.
            return bps.Concat(_forcedParameters.Where(x => !bps.Contains(x)));
        }

        /// <summary>
        /// Each read builds a new lazy query over the document.
        /// </summary>
        public IEnumerable<IObject> Objects => GetObjects();

        public IEnumerable<IAttachmentInfo> Attachments => Enumerable.Empty<IAttachmentInfo>();

        /// <summary>
        /// With excludeHidden, a hidden category counts 0. With an active view, only elements not
        /// hidden in it are counted, and a Part is counted only when HasAssociatedParts is false
        /// for it. Without excludeHidden, or without an active view, every element is counted. The
        /// type elements added by GetRevitElements are included in the count.
        /// </summary>
        public int GetObjectCount(bool excludeHidden)
        {
            var catId = _category.Id.IntegerValue;
            if (excludeHidden)
            {
                if (IsHidden)
                {
                    return 0;
                }
                
                if (_document.ActiveView != null)
                {
                    var count = 0;

                    var elements = GetRevitElements().ToList();
                    // For stairs, any pinned multistory level is unpinned first and the resulting
                    // elements are appended, so the count includes them; this commits a
                    // transaction on the document.
                    if (catId == (int)BuiltInCategory.OST_Stairs && MultistoryStairsDefined(elements))
                    {
                        var newElements = UnpinMultistoryStairs(elements);
                        elements.AddRange(newElements);
                    }

                    foreach (var element in elements)
                    {
                        if (!element.IsHidden(_document.ActiveView))
                        {
                            var part = element as Part;
                            if (part != null)
                            {
                                if (!PartUtils.HasAssociatedParts(_document.Document, part.Id))
                                {
                                    count++;
                                }
                            }
                            else
                            {
                                count++;
                            }
                        }
                    }
                    return count;
                }
            }

            var revitElements = GetRevitElements().ToList();
            if (catId == (int)BuiltInCategory.OST_Stairs && MultistoryStairsDefined(revitElements))
            {
                var newElements = UnpinMultistoryStairs(revitElements);
                revitElements.AddRange(newElements);
            }

            return revitElements.Count();
        }

        private IEnumerable<Element> GetRevitElements()
        {
            var catId = _category.Id.IntegerValue;
            // For one specific category id, the filter also accepts elements of a second category
            // id, so both are published together.
            ElementFilter filter = new ElementCategoryFilter(_category.Id);

            if (catId == -2001336)
            {
                filter = new LogicalOrFilter(filter, 
                    new ElementCategoryFilter(new ElementId(-2009600)));
            }


            // The inverted element-type filter keeps only instances; their types are added
            // separately below.
            filter = new LogicalAndFilter(filter,
                new ElementIsElementTypeFilter(true));

            var collector = new FilteredElementCollector(_document.Document);
            var elements = collector.WherePasses(filter).ToElements();

            // Example: three walls that use two wall types give five elements, the three instances
            // followed by the two distinct types, less any not in the main model or a primary
            // option.
            var foundElements = new List<Element>(elements.Where(IsValidDesignOption));
            AddElementOfFoundElements(elements, foundElements);

            return foundElements;
        }

        private IEnumerable<IObject> GetObjects()
        {
            // Geometry is extracted only when a configuration is set and its ExtractGeometry flag
            // is on.
            return GetRevitElements().Select(foundElement =>
                new RevitObject(_document, foundElement, _builtInParameters,
                    _geometryExtractor, Configuration != null && Configuration.ExtractGeometry));
        }

        /// <summary>
        /// Adds the type element of each distinct type id among the source elements; ids that
        /// resolve to null are skipped.
        /// </summary>
        private void AddElementOfFoundElements(IEnumerable<Element> sourceElements, ICollection<Element> destinationElements)
        {
            var foundElementTypeElements = sourceElements.Select(x => x.GetTypeId()).Distinct();
            foreach (var typeElement in foundElementTypeElements)
            {
                var foundElement = (_document.GetElement(typeElement));
                if (foundElement != null && IsValidDesignOption(foundElement))
                {
                    destinationElements.Add(foundElement);
                }
            }
        }

        private static bool IsValidDesignOption(Element element)
        {
            // True for elements in no design option or in a primary one, so elements of secondary
            // options are left out.
            return element.DesignOption == null || element.DesignOption.IsPrimary;
        }

        /// <summary>
        /// Returns true at the first editable multistory stairs, reached through any Stairs in the
        /// list, that has a pinned stair on one of its levels. CanEditElement may check the element
        /// out in cloud models even during this test.
        /// </summary>
        private bool MultistoryStairsDefined(List<Element> elements)
        {
            foreach (var element in elements)
            {
                var stairs = element as Stairs;
                if (stairs != null)
                {
                    if (stairs.MultistoryStairsId != ElementId.InvalidElementId)
                    {
                        var multistory = _document.GetElement(stairs.MultistoryStairsId) as MultistoryStairs;
                        if (multistory != null)
                        {
                            if (CanEditElement(multistory))
                            {
                                var ids = multistory.GetAllConnectedLevels();
                                foreach (var id in ids)
                                {
                                    var stairsOnLevel = multistory.GetStairsOnLevel(id);
                                    if (stairsOnLevel != null)
                                    {
                                        if (multistory.IsPinned(stairsOnLevel))
                                        {
                                            return true;
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            return false;
        }

        private List<Element> UnpinMultistoryStairs(List<Element> elements)
        {
            var output = new List<Element>();

            // Elements of a linked document cannot be changed from here, so nothing is unpinned
            // and an empty list is returned.
            if (_document.Document.IsLinked)
            {
                Logger.Warn("Unable to Unpin Multistory Stairs elements in a linked file");
                return output;
            }

            using (var t = new Transaction(_document.Document))
            {
                // When the transaction does not start, no stairs are touched.
                var status = t.Start("Unpin multistory stair elements");
                if (status == TransactionStatus.Started)
                {
                    foreach (var element in elements)
                    {
                        var stairs = element as Stairs;
                        if (stairs != null)
                        {
                            if (stairs.MultistoryStairsId != ElementId.InvalidElementId)
                            {
                                var multistory = _document.GetElement(stairs.MultistoryStairsId) as MultistoryStairs;
                                if (multistory != null)
                                {
                                    if (CanEditElement(multistory))
                                    {
                                        // Each level is handled in its own try, so a level that
                                        // fails is logged and the other levels are still unpinned.
                                        // When several Stairs belong to the same multistory
                                        // element, later passes find its levels already unpinned,
                                        // so nothing is added twice.
                                        var ids = multistory.GetAllConnectedLevels();
                                        foreach (var id in ids)
                                        {
                                            try
                                            {
                                                var stairsOnLevel = multistory.GetStairsOnLevel(id);
                                                if (stairsOnLevel != null)
                                                {
                                                    if (multistory.IsPinned(stairsOnLevel))
                                                    {
                                                        // Non-null results of Unpin are collected so the
                                                        // caller can append them to its element list.
                                                        var newElem = multistory.Unpin(id);
                                                        if (newElem != null)
                                                        {
                                                            output.Add(newElem);
                                                        }
                                                    }
                                                }
                                            }
                                            catch (Exception ex)
                                            {
                                                Logger.Warn(ex, "Exception unpinning level for Multistory Stairs");
                                            }                                           
                                        }
                                    }
                                    else
                                    {
                                        Logger.Warn("Unable to edit a Multistory Stairs element in the Workshared file");
                                    }
                                }
                            }
                        }
                    }
                }
                t.Commit();
            }
            return output;
        }

        private bool CanEditElement(Element element)
        {
            // function will return true if the element can be edited. The function will checkout the element to the current user
            // function will also return true if the model is not in the cloud
            // function will also return true if the element is already owned by the user
            var doc = element.Document;

            if (!doc.IsModelInCloud)
            {
                // if the model is not in the cloud, then there is no problem with editing the object.
                return true;
            }
            else
            {
                var elementCat = element.Category.Name;
                // CheckoutElements returns the ids it managed to check out, so an id missing from
                // that set means this user could not take the element.
                var idsCheckout = WorksharingUtils.CheckoutElements(doc, new[] { element.Id });
                if (!idsCheckout.Contains(element.Id))
                {
                    Logger.Warn("Cannot edit the " + elementCat + " element - it was not checked out successfully and may be checked out to another.");
                    return false; // user was not able to check out the item, so can't edit.
                }
                else
                {
                    // A checked-out element is still refused if its central copy has been updated
                    // or deleted since the last sync.
                    var updateStat = WorksharingUtils.GetModelUpdatesStatus(doc, element.Id);
                    if (updateStat == ModelUpdatesStatus.DeletedInCentral || updateStat == ModelUpdatesStatus.UpdatedInCentral)
                    {
                        Logger.Warn("Cannot edit the " + elementCat + " element - it is not up to date with central, but it is checked out.");
                        return false; // user checked it out but it is not updated to the latest central model, so can't edit.
                    }
                }
                return true; // element was able to be checked out to user, so can continue with editing
            }
        }

        /// <summary>
        /// GetObjects reads this for the ExtractGeometry flag; the constructor sets it, and it can
        /// be set again afterwards.
        /// </summary>
        public PublisherConfiguration Configuration { get; set; }
    }
}
