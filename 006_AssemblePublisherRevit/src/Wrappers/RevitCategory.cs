using System;
using System.Collections.Generic;
using System.Linq;
using Assemble.Wcf.Contracts;
using Assemble.Wcf.Contracts.Interfaces;
using Autodesk.Revit.DB;
using NLog;

namespace Assemble.Publisher.Revit.Wrappers
{
    /// <summary>
    /// Wraps a Revit category and yields its non-type elements and their types as publishable
    /// objects.
    /// </summary>
    public class RevitCategory : ICategory, IConfigurable
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
        private readonly RevitDocument _document;
        private readonly Category _category;
        private readonly IEnumerable<BuiltInParameter> _builtInParameters;
        private readonly RevitGeometryExtractor _geometryExtractor;
        private readonly BuiltInParameter[] _forcedParameters;
        private Lazy<bool> _isHidden;

        public int Id
        {
            get { return _category.Id.IntegerValue; }
        }

        public string Name
        {
            get { return _category.Name; }
        }

        public IEnumerable<BuiltInParameter> BuiltInParameters
        {
            get { return _builtInParameters; }
        }

        public bool IsHidden
        {
            // Visibility is worked out on first access and cached for the life of the wrapper.
            get { return _isHidden == null ? (_isHidden = new Lazy<bool>(GetIsHidden)).Value : _isHidden.Value; }
        }

        public bool NestedInstances { get; set; }
        private bool GetIsHidden()
        {
            var cat = _category;
            try
            {
                // walk up the category tree to find if seated category
                // or subcategory is hidden.
                while (cat != null)
                {
                    if (_document.ActiveView != null &&
                        !cat.get_Visible(_document.ActiveView))
                        return true;

                    cat = cat.Parent;
                }

                return false;
            }
            catch (Exception)
            {
                //It is possible that some subcategories in Revit are missing or invalid
                // in such cases, if tag shows up with a name among the referenced categories
                // consider it visible, otherwise don't


                return !_document.ReferenceCategories.Any(x => x.Name == cat.Name);
            }
        }

        private IEnumerable<BuiltInParameter> GetBuiltInParameters()
        {
            // Only negative ids are kept, because built-in parameters have negative ids and shared
            // or project parameters have positive ones.
            var bps = ParameterFilterUtilities.GetFilterableParametersInCommon(
                _document.Document,
                new[] { _category.Id })
                .Where(id => id.IntegerValue < 0)
                .Select(id => (BuiltInParameter)id.IntegerValue);

            // Forced parameters are appended only when they are not already among the filterable
            // ones, so none appears twice.
            return bps.Concat(_forcedParameters.Where(x => !bps.Contains(x)));
        }

        public IEnumerable<IObject> Objects
        {
            get { return GetObjects(); }
        }
        public IEnumerable<IAttachmentInfo> Attachments
        {
            get { return Enumerable.Empty<IAttachmentInfo>(); }
        }
        public int GetObjectCount(bool excludeHidden)
        {
            // The hidden check needs an active view; without one every element is counted, the
            // same as with excludeHidden false.
            if (excludeHidden)
            {
                // if category itself is hidden, return 0
                if (IsHidden)
                {
                    return 0;
                }

                // now see if the individual elements are hidden in the active view
                if (_document.ActiveView != null)
                {
                    var count = 0;
                    var revitElements = GetRevitElements().ToList();

                    foreach (var element in revitElements)
                    {
                        // if an individual element is hidden, don't count it
                        if (!element.IsHidden(_document.ActiveView))
                        {
                            // if element is a part, count it only when it is seated by itself
                            if (element is Part)
                            {
                                var part = element as Part;

                                // if the part doesn't have any associated parts, it's seated already
                                // and counts toward the total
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

            // if category isn't hidden and we want to count all elements, call ToList
            // first then count it
            return GetRevitElements().ToList().Count();
        }

        private IEnumerable<Element> GetRevitElements()
        {
            ElementFilter catFilter = new ElementCategoryFilter(_category.Id);

            // This category id also pulls in the OST_InternalTitleblockEditView elements.
            if (_category.Id.IntegerValue == -2001336)
            {
                catFilter = new LogicalOrFilter(catFilter, new ElementCategoryFilter(BuiltInCategory.OST_InternalTitleblockEditView));
            }

            var filter = new LogicalAndFilter(
                catFilter,
                new ElementIsElementTypeFilter(true));

            IList<Element> foundElements =
                new FilteredElementCollector(_document.Document)
                    .WherePasses(filter)
                    .ToElements();

            

            // remove multiple design options here
            var foundFilteredElements = new List<Element>(foundElements.Where(IsValidDesignOption));

            // add elements by type ids
            AddElementOfFoundElements(foundElements, foundFilteredElements);

            return foundFilteredElements;
        }

        private IEnumerable<IObject> GetObjects()
        {
            return GetRevitElements().Select(foundElement => new RevitObject(
                       _document,
                       foundElement,
                       _builtInParameters,
                       _geometryExtractor,
                       Configuration != null && Configuration.ExtractGeometry)
            );
        }

        private void AddElementOfFoundElements(IEnumerable<Element> sourceElements, ICollection<Element> destinationElements)
        {
            // add omitted elements that belong to this category, but do not appear when filtered by Instance
            foreach (var id in sourceElements.Select(x => x.GetTypeId()).Distinct())
            {
                var element = _document.GetElement(id);
                if (element == null) continue;

                if (IsValidDesignOption(element))
                {
                    destinationElements.Add(element);
                }
            }

        }

        private static bool IsValidDesignOption(Element element)
        {
            // Elements outside any design option, or in a primary option, are kept; secondary
            // options are dropped.
            return element.DesignOption == null || element.DesignOption.IsPrimary;
        }

        public PublisherConfiguration Configuration { get; set; }
    }
}
