/*
 * Wraps one Revit element so it can be published as an object with parameters and geometry:
 * visibility in the document's active view, type parameter names, level elevations, identifiers
 * and a flattened parameter list are all read from the wrapped element on demand. Most scalar
 * values are cached in Lazy fields on first read. The RevitDocument is shared by every wrapper and
 * carries the active view plus a set of part-host ids that Part wrappers record during the hidden
 * check and host wrappers later consult. Geometry extraction is delegated to the injected
 * extractor, and only when the constructor's flag asked for it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Assemble.Domain;
using Assemble.Domain.Interfaces;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using NLog;
using Parameter = Autodesk.Revit.DB.Parameter;
using ParameterType = Assemble.Domain.Interfaces.ParameterType;
using Assemble.Dto.Contracts.Interfaces;
using Assemble.Public.Data.Geometry;

namespace Assemble.Publisher.Revit.Wrappers
{
    public class RevitObject : IObject, IHasParameters, IHasGeometry
    {
        private static Logger Logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Exposes the wrapped element to other code in the same assembly, without the interface
        /// wrappers.
        /// </summary>
        internal Element Element
        {
            get { return _element; }
        }

        private readonly Element _element;
        private readonly RevitDocument _document;
        /// <summary>
        /// Built-in parameters requested by the caller, looked up one by one on the element in
        /// AdditionalParameters.
        /// </summary>
        private readonly IEnumerable<BuiltInParameter> _builtInParameters;

        #region Lazy fields
        private Lazy<long> _id;
        private Lazy<string> _name;
        private Lazy<List<string>> _typeParameterNames;
        private Lazy<double?> _topLevelElevation;
        private Lazy<double?> _baseLevelElevation;
        private Lazy<string> _uniqueId;
        private Lazy<bool> _isHidden;

        #endregion

        /// <summary>
        /// When set to false, Parameters skips parameters whose internal definition is marked not
        /// visible; it is read on every enumeration, so changing it affects later enumerations.
        /// </summary>
        public bool IncludeHiddenParameters { get; set; } = true;
        private readonly bool _extractGeometry;
        private readonly RevitGeometryExtractor _extractor;

        /// <summary>
        /// The extractor is stored even when extractGeometry is false, but it is only called when
        /// the flag is true.
        /// </summary>
        public RevitObject(RevitDocument document, Element element, IEnumerable<BuiltInParameter> builtInParameters,
            RevitGeometryExtractor geometryExtractor, bool extractGeometry = false)
        {
            _document = document;
            _element = element;
            _builtInParameters = builtInParameters;
            _extractGeometry = extractGeometry;
            _extractor = geometryExtractor;
            // Defaults the geometry detail to Low until a caller assigns meshDetail before
            // ExtractGeometry.
            meshDetail = MeshDetail.Low;
        }

        /// <summary>
        /// Get whether this element is marked as hidden in the Revit view
        /// </summary>
        public bool IsHidden
        {
            get
            {
                // The Lazy is created once and then reused, so the hidden check runs at most once
                // per wrapper and later changes to the view are not seen.
                if (_isHidden == null)
                {
                    _isHidden = new Lazy<bool>(GetIsHidden);
                }

                return _isHidden.Value;
            }
        }

        /// <summary>
        /// Check if this StructuralFraming element is hidden due to it being bulk-hidden by the structural
        /// category visibility.
        /// </summary>
        private bool StructuralFramingElementHidden()
        {
            // When the element is not itself a FamilyInstance, a collector filtered on the
            // element's own id tries to find one; if none is found, the method reports not hidden.
            if (!(_element is FamilyInstance familyInstance))
                familyInstance = new FilteredElementCollector(_element.Document)
                    .WherePasses(new FamilyInstanceFilter(_element.Document, _element.Id)).FirstOrDefault() as FamilyInstance;
            if (_document.ActiveView != null && familyInstance != null)
            {
                StructuralInstanceUsage instanceUsage = familyInstance.StructuralUsage;
                ElementId categoryId = null;
                // Maps the instance's structural usage to the category whose visibility governs
                // it; some category values are cast from raw numbers rather than named enum
                // members.
                if (instanceUsage == StructuralInstanceUsage.TrussChord)
                {
                    categoryId = _element.Document.Settings.Categories[unchecked((BuiltInCategory)(-2009606))].Id;
                }
                else if (instanceUsage == StructuralInstanceUsage.Girder)
                {
                    categoryId = _element.Document.Settings.Categories[BuiltInCategory.OST_Girder].Id;
                }
                else if (instanceUsage == StructuralInstanceUsage.HorizontalBracing)
                {
                    categoryId = _element.Document.Settings.Categories[BuiltInCategory.OST_HorizontalBracing].Id;
                }
                else if (instanceUsage == StructuralInstanceUsage.Joist)
                {
                    categoryId = _element.Document.Settings.Categories[BuiltInCategory.OST_Joist].Id;
                }
                else if (instanceUsage == StructuralInstanceUsage.KickerBracing)
                {
                    categoryId = _element.Document.Settings.Categories[BuiltInCategory.OST_KickerBracing].Id;
                }
                else if (instanceUsage == StructuralInstanceUsage.Purlin)
                {
                    categoryId = _element.Document.Settings.Categories[BuiltInCategory.OST_Purlin].Id;
                }
                else if (instanceUsage == StructuralInstanceUsage.TrussWeb)
                {
                    categoryId = _element.Document.Settings.Categories[unchecked((BuiltInCategory)(-2009605))].Id;
                }
                else if (instanceUsage == StructuralInstanceUsage.Brace)
                {
                    categoryId = _element.Document.Settings.Categories[BuiltInCategory.OST_VerticalBracing].Id;
                }
                else if (instanceUsage == StructuralInstanceUsage.Automatic)
                {
                    categoryId = _element.Document.Settings.Categories[unchecked((BuiltInCategory)(-2001351))].Id;
                }
                else if (instanceUsage == StructuralInstanceUsage.Other || instanceUsage == StructuralInstanceUsage.Undefined)
                {
                    // Other and Undefined usages share one category, and a usage not listed here
                    // leaves categoryId null, so the element is reported not hidden.
                    categoryId = _element.Document.Settings.Categories[BuiltInCategory.OST_StructuralFramingOther]
                        .Id;
                }

                // Hidden only when a category was chosen and the active view hides that whole
                // category.
                if (categoryId != null && _document.ActiveView.GetCategoryHidden(categoryId))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Checks run in a fixed order and the first that finds the element hidden returns true:
        /// view hiding, structural framing category, part handling, then workset visibility. Any
        /// exception thrown along the way is caught and the method returns false.
        /// </summary>
        private bool GetIsHidden()
        {
            try
            {
                /*find if the element is hidden due to half-and-half visibility on the view its part of*/
                if (_document.ActiveView != null && _element.IsHidden(_document.ActiveView))
                {
                    return true;
                }

                //special case for structural framings
                if (_element.Category is { } && _element.Category.Id ==
                    _element.Document.Settings.Categories[BuiltInCategory.OST_StructuralFraming].Id &&
                    StructuralFramingElementHidden())
                {
                    return true;
                }

                if (_element is Part)
                {
                    Part part = _element as Part;
                    // When the view shows parts only, each source element of this part is recorded
                    // on the shared document as a part host, so later wrappers for those hosts can
                    // treat themselves as hidden.
                    if (_document.ActiveView != null && _document.ActiveView.PartsVisibility == PartsVisibility.ShowPartsOnly)
                    {
                        ICollection<LinkElementId> sourceElementIds = part.GetSourceElementIds();

                        foreach (var sourceElementId in sourceElementIds)
                        {
                            /*A host element could host multiple parts*/
                            _document.AddPartHostElementId(sourceElementId.HostElementId);
                        }
                    }

                    // Part elements that pass this check fall through to the workset test below.
                    if (PartUtils.HasAssociatedParts(_document.Document, part.Id))
                    {
                        /*If a element as associated parts, parts will take precedence for display.
                         we would find multiple parts for non-separable parts too*/
                        return true;
                    }
                }
                else if (_document.IsPartHostElementId(_element.Id))
                {
                    /*for every element that has associated parts, do not show the host element*/
                    return true;
                }

                var worksetId = _element.WorksetId;
                // Both a workset id and an active view are needed; otherwise the element is
                // reported visible.
                if (worksetId != null && _document.ActiveView != null)
                {
                    var workset = _element.Document.GetWorksetTable().GetWorkset(worksetId);
                    var visibility = _document.ActiveView.GetWorksetVisibility(worksetId);
                    // For example, a view setting of Hidden gives true; UseGlobalSetting gives
                    // true only when the workset is not visible by default; any other setting
                    // gives false.
                    return visibility == WorksetVisibility.Hidden ||
                           visibility == WorksetVisibility.UseGlobalSetting && !workset.IsVisibleByDefault;
                }
            }
            catch (Exception)
            {
            }
            return false;
        }

        /// <summary>
        /// Built-in parameters that are absent on the element are dropped, as are those whose name
        /// also appears among the type's parameter names. Each survivor is wrapped as a
        /// RevitParameter.
        /// </summary>
        public IEnumerable<IParameter> AdditionalParameters =>
            _builtInParameters
                .Select(GetBuiltInParameter)
                .Where(param => param != null && !TypeParameterNames.Contains(param.Definition.Name))
                .Select(param => new RevitParameter(IsType, param, _document));

        public IEnumerable<string> TypeParameterNames
        {
            get
            {
                // Reuses the cached list once it has been built; otherwise a new Lazy is created
                // and evaluated at once, so the list is built on first read.
                if (_typeParameterNames != null && _typeParameterNames.IsValueCreated)
                {
                    return _typeParameterNames.Value;
                }

                _typeParameterNames = new Lazy<List<string>>(() =>
                {
                    var result = new List<string>();
                    // Type elements and elements whose type id resolves to no element get an empty
                    // list, so AdditionalParameters filters nothing for them.
                    if (IsType)
                    {
                        return result;
                    }

                    Element elementType = _document.GetElement(_element.GetTypeId());
                    if (elementType == null)
                    {
                        return result;
                    }

                    // Only names are kept, so two type parameters sharing a name give duplicate
                    // entries.
                    result.AddRange(elementType.Parameters.Cast<Parameter>()
                        .Select(param => param.Definition.Name));
                    return result;
                });
                return _typeParameterNames.Value;
            }
        }

        /// <summary>
        /// Looks up the element's "Top Level" parameter by name and converts it to that level's
        /// elevation, or null.
        /// </summary>
        public double? TopLevelElevation
        {
            get
            {
                if (_topLevelElevation != null && _topLevelElevation.IsValueCreated)
                {
                    return _topLevelElevation.Value;
                }

                _topLevelElevation = new Lazy<double?>(() =>
                {
                    return GetLevelElevation(_element.GetParameter("Top Level"));
                });
                return _topLevelElevation.Value;
            }
        }

        /// <summary>
        /// Same as TopLevelElevation but for the "Base Level" parameter.
        /// </summary>
        public double? BaseLevelElevation
        {
            get
            {
                if (_baseLevelElevation != null && _baseLevelElevation.IsValueCreated)
                {
                    return _baseLevelElevation.Value;
                }

                _baseLevelElevation = new Lazy<double?>(() =>
                {
                    return GetLevelElevation(_element.GetParameter("Base Level"));
                });
                return _baseLevelElevation.Value;
            }
        }

        /// <summary>
        /// Returns null at the first missing link: no parameter, no element for the stored id, or
        /// no "Elevation" parameter on that element. Otherwise it returns the raw double from
        /// AsDouble.
        /// </summary>
        private double? GetLevelElevation(Parameter param)
        {
            if (param != null)
            {
                var level = _document.GetElement(param.AsElementId());
                if (level != null)
                {
                    var elevationParameter = level.GetParameter("Elevation");
                    if (elevationParameter != null)
                    {
                        return elevationParameter.AsDouble();
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// The element id's integer value is widened to long.
        /// </summary>
        public long TypeId => _element.GetTypeId().IntegerValue;

        /// <summary>
        /// Not cached: each read looks the type element up again, and Parameters reads it twice.
        /// </summary>
        public string UniqueTypeId
        {
            get
            {
                var type = _document.GetElement(_element.GetTypeId());
                if (type == null)
                {
                    return null;
                }

                return type.UniqueId;
            }
        }

        /// <summary>
        /// True when the wrapped element is itself an ElementType rather than an instance.
        /// </summary>
        public bool IsType => _element is ElementType;

        /// <summary>
        /// An iterator, so nothing is read until enumeration and every enumeration re-reads the
        /// element. Output order is three document-level values, an optional type id, the element's
        /// own parameters, and then host information.
        /// </summary>
        public IEnumerable<IParameter> Parameters
        {
            get
            {
                yield return new RevitLooseParameter
                {
                    Name = "Source Document Id",
                    Value = _document.SourceDocumentId,
                    Type = ParameterType.Integer,
                    IsReadOnly = true,
                };
                yield return new RevitLooseParameter
                {
                    Name = "Source Document Unique Id",
                    Value = _document.SourceDocumentUniqueId,
                    Type = ParameterType.Text,
                    IsReadOnly = true,
                };
                yield return new RevitLooseParameter
                {
                    Name = "File Name",
                    Value = _document.Name,
                    Type = ParameterType.Text,
                    IsReadOnly = true,
                };

                // Skipped when the type lookup finds nothing or its unique id is empty.
                if (!string.IsNullOrEmpty(UniqueTypeId))
                {
                    yield return new RevitLooseParameter
                    {
                        Name = "Unique Type Id",
                        Value = UniqueTypeId,
                        Type = ParameterType.Text,
                        IsReadOnly = true,
                    };
                }

                // Parameters with no definition and those in the geometry group are left out.
                foreach (Parameter param in _element.Parameters)
                {
                    if (param.Definition is not null && param.Definition.ParameterGroup != BuiltInParameterGroup.PG_GEOMETRY)
                    {
                        if (!IncludeHiddenParameters)
                        {
                            // Only internal definitions carry the Visible flag; other definitions
                            // are always included.
                            InternalDefinition internalDefinition = param.Definition as InternalDefinition;
                            if (internalDefinition is not null && !internalDefinition.Visible)
                                continue;
                        }

                        yield return new RevitParameter(IsType, param, _document);
                    }
                }

                // Host information is emitted for family instances with a host; a Part gets a host
                // id only through the else branch below.
                FamilyInstance instance = _element as FamilyInstance;
                
                if (instance is not null && instance.Host is not null)
                {
                    yield return new RevitLooseParameter
                    {
                        Name = "Host Source Id",
                        Value = instance.Host.Id.IntegerValue,
                        Type = ParameterType.Integer,
                        IsReadOnly = true
                    };
                    // This value is the .NET class name of the host object, not a Revit category
                    // or type name.
                    yield return new RevitLooseParameter
                    {
                        Name = "Host Type Name",
                        Value = instance.Host.GetType().Name,
                        Type = ParameterType.Text,
                        IsReadOnly = true
                    };
                    if (instance.Host.Category is not null)
                    {
                        yield return new RevitLooseParameter
                        {
                            Name = "Host Category Name",
                            Value = instance.Host.Category.Name,
                            Type = ParameterType.Text,
                            IsReadOnly = true
                        };
                    }
                }
                else
                {
                    Part elementPart = _element as Part;
                    if (elementPart is not null)
                    {
                        var sourceElementIds = elementPart.GetSourceElementIds();
                        // A part made from several source elements has no single host, so no host
                        // id is emitted for it.
                        if (sourceElementIds.Count == 1)
                        {
                            LinkElementId linkedElement = sourceElementIds.First();
                            yield return new RevitLooseParameter
                            {
                                Name = "Host Source Id",
                                Value = linkedElement.HostElementId.IntegerValue,
                                Type = ParameterType.Integer,
                                IsReadOnly = true
                            };
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Cached after first read in the same way as the other Lazy properties.
        /// </summary>
        public string Name
        {
            get
            {
                if (_name != null && _name.IsValueCreated)
                {
                    return _name.Value;
                }

                _name = new Lazy<string>(() => _element.Name);
                return _name.Value;
            }
        }

        public long Id
        {
            get
            {
                if (_id != null && _id.IsValueCreated)
                {
                    return _id.Value;
                }

                // The element id's integer value is widened to long and cached.
                _id = new Lazy<long>(() => _element.Id.IntegerValue);
                return _id.Value;
            }
        }

        public string UniqueId
        {
            get
            {
                if (_uniqueId != null && _uniqueId.IsValueCreated)
                {
                    return _uniqueId.Value;
                }

                _uniqueId = new Lazy<string>(() => _element.UniqueId);
                return _uniqueId.Value;
            }
        }
        /// <summary>
        /// Always false for this wrapper.
        /// </summary>
        public bool IsNullType => false;

        /// <summary>
        /// Detail level(s) of the extracted geometry
        /// </summary>
        public MeshDetail meshDetail { get; set; }

        /// <summary>
        /// Extracts geometry when requested to, for a specific detail level.
        /// </summary>
        public void ExtractGeometry(GeometryBuilder geometryBuilder, bool visibilityOverride)
        {
            // Does nothing unless the wrapper was constructed with extractGeometry set to true.
            if (_extractGeometry)
            {
                _extractor.Extract(_element, geometryBuilder, meshDetail, visibilityOverride);
            }
        }

        private Parameter GetBuiltInParameter(BuiltInParameter builtInParameter)
        {
            // Reads the built-in parameter through the element's indexed get_Parameter accessor;
            // AdditionalParameters drops null results.
            return _element.get_Parameter(builtInParameter);
        }
    }
}
