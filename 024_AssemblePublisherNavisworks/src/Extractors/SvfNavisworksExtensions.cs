/*
 * Extension methods on Navisworks model items that read type and instance identities out of
 * SVF-derived model trees, choosing what to read from the flags of an ISourceFile. Type data is
 * taken from the item or its ancestors, with the parent treated as the type node and the
 * grandparent as the family. Instance ids come from the display name, property values, hexadecimal
 * DWG handles or hashes of strings, and are only produced after IsSvfInstance accepts the item. No
 * state is kept; every call reads the item afresh.
 */
namespace Assemble.Publisher.Navisworks.Extractors
{
    using System;
    using System.Windows;
    using Api = Autodesk.Navisworks.Api;

    public static class SvfNavisworksExtensions
    {
        /// <summary>
        /// Null-conditional access makes a null item yield false instead of throwing.
        /// </summary>
        public static bool IsSvfType(this Api.ModelItem modelItem)
        {
            return modelItem?.ClassName == "LcSvfGroup";
        }

        /// <summary>
        /// Searches four places in a fixed order and returns the first category found: the item's
        /// own Revit type category, then two IFC categories on the parent, then the item's "Revit
        /// Type" category. Null comes back when none exists. The item's parent is dereferenced
        /// whenever the first lookup fails, so it must be non-null then.
        /// </summary>
        public static Api.PropertyCategory SvfTypeProperties(this Api.ModelItem modelItem)
        {
            //Revit
            var category = modelItem.PropertyCategories.FindCategoryByName("LcRevitData_Type");
            if (category == null)
            {
                //IFC
                category = modelItem.Parent.PropertyCategories.FindCategoryByName("lcldrevit_tab_type");

                if (category == null)
                {
                    category = modelItem.Parent.PropertyCategories.FindCategoryByName("lcldrevit_parameter_IFC Type_tab");

                    if (category == null)
                    {
                        category = modelItem.PropertyCategories.FindCategoryByName("Revit Type");
                    }
                }
            }

            return category;
        }

        /// <summary>
        /// Assumes the layout instance, then type, then family: the parent's display name is the
        /// type name.
        /// </summary>
        public static string SvfTypeName(this Api.ModelItem modelItem)
        {
            return modelItem.Parent.DisplayName;
        }

        /// <summary>
        /// The grandparent in that layout is the family, so both ancestors must exist.
        /// </summary>
        public static string SvfFamilyName(this Api.ModelItem modelItem)
        {
            return modelItem.Parent.Parent.DisplayName;
        }

        public static Api.ModelItem SvfTypeInstance(this Api.ModelItem modelItem)
        {
            return modelItem.Parent;
        }

        /// <summary>
        /// The flags are tested in order and the first true one decides, so a file with several
        /// flags set follows the earliest branch. Unknown source kinds give null.
        /// </summary>
        public static long? SvfTypeId(this Api.ModelItem modelItem, ISourceFile sourceFile)
        {
            if (sourceFile.isRevit)
            {
                return modelItem.GetPropertyValueInt("LcSvfProperty", "svf:object_id");
            }
            else if (sourceFile.isRevitIFCv1)
            {
                // This IFC variant stores the type id as text, so it is parsed; any unparsable or
                // absent value gives null rather than an exception.
                var valueString = modelItem.GetPropertyValueString("LcSvf_Other", "Type Id");
                long id;
                var res = long.TryParse(valueString, out id);
                if (res)
                    return id;
                return null;
            }
            else if (sourceFile.isRevitIFCv2)
            {
                return modelItem.GetPropertyValueInt("LcSvf_Revit Type", "LcRevitData_Type:LcRevitPropertyElementId");
            }
            else if (sourceFile.isRevitIFCv3)
            {
                // When the item has an IFC type category the id comes from that; otherwise the
                // element reference is used. Either string is turned into a number by taking the
                // absolute value of its hash, not by parsing.
                var ifcTypeCategory = modelItem.PropertyCategories.FindCategoryByName("LcSvf_IFC Type");
                if (ifcTypeCategory != null)
                {
                    var ifcTypeId = modelItem.GetPropertyValueString("LcSvf_IFC Type", "lcldrevit_parameter_IFC Type_tab:lcldrevit_parameter_-1019001");
                    if (!string.IsNullOrWhiteSpace(ifcTypeId))
                    {
                        return Math.Abs(ifcTypeId.GetHashCode());
                    }
                }
                else
                {
                    var elementRef = modelItem.GetPropertyValueString("LcSvf_Element", "LcRevitData_Element:lcldrevit_parameter_-1019000");
                    if (!string.IsNullOrWhiteSpace(elementRef))
                    {
                        return Math.Abs(elementRef.GetHashCode());
                    }
                }

                return null;
            }
            else if (sourceFile.isAveva)
            {
                // Aveva models keep the object id on the parent rather than the item.
                return modelItem.Parent.GetPropertyValueInt("LcSvfProperty", "svf:object_id");
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Revit items count as instances only when their parent is an SVF group; IFC variants need
        /// an element-id category; DWG needs any one of three SVF categories; Aveva items always
        /// qualify; every other kind is rejected.
        /// </summary>
        public static bool IsSvfInstance(this Api.ModelItem modelItem, ISourceFile sourceFile)
        {
            if (sourceFile.isRevit)
            {
                // A root item has no parent, and IsSvfType on null would also return false, but
                // this exits before touching it.
                if (modelItem.Parent == null)
                    return false;

                if (modelItem.Parent.IsSvfType())
                {
                    return true;
                }
            }
            else if (sourceFile.isRevitIFCv1)
            {
                if (modelItem.PropertyCategories.FindCategoryByName("LcSvf_Element ID") != null)
                {
                    return true;
                }
            }
            else if (sourceFile.isRevitIFCv2 || sourceFile.isRevitIFCv3)
            {
                if (modelItem.PropertyCategories.FindCategoryByName("LcSvf_Element ID") != null)
                {
                    return true;
                }
            }
            else if (sourceFile.isDwg)
            {
                if (modelItem.PropertyCategories.FindCategoryByName("LcSvf_General") != null ||
                    modelItem.PropertyCategories.FindCategoryByName("LcSvf_Entity Handle") != null ||
                    modelItem.PropertyCategories.FindCategoryByName("LcSvfProperty") != null)
                {
                    return true;
                }
            }
            else if (sourceFile.isAveva)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Returns null for a null item, for an item IsSvfInstance rejects, and for any branch that
        /// finds no usable value.
        /// </summary>
        public static string SvfInstanceId(this Api.ModelItem modelItem, ISourceFile sourceFile)
        {
            if (modelItem != null)
            {
                if (modelItem.IsSvfInstance(sourceFile))
                {
                    if (sourceFile.isRevit)
                    {
                        var val = modelItem.DisplayName;
                        if (val != null)
                        {
                            var startIndex = val.IndexOf('[');
                            if (startIndex != -1)
                            {
                                // Takes everything after the first '[' and drops the last
                                // character, so it expects the name to end with ']'. Example:
                                // "Wall [12345]" has length 12 and '[' at 5, giving Substring(6,
                                // 5) = "12345".
                                var extract = val.Substring(startIndex + 1, val.Length - (startIndex + 2));
                                return extract;
                            }
                        }
                    }
                    else if (sourceFile.isRevitIFCv1)
                    {
                        var userName = modelItem.GetPropertyValueString("LcSvf_Element ID", "LcRevitId:LcOaSceneBaseUserName");
                        if (userName == null)
                            return null;
                        // The same user name always maps to the same non-negative hash within a
                        // process, which is turned into the id string.
                        var elementId = Math.Abs(userName.GetHashCode());
                        return elementId.ToString();
                    }
                    else if (sourceFile.isRevitIFCv2)
                    {
                        return modelItem.GetPropertyValueString("LcSvf_Element ID", "LcRevitId:LcOaNat64AttributeValue");
                    }
                    else if (sourceFile.isRevitIFCv3)
                    {
                        var userName = modelItem.GetPropertyValueString("LcSvf_Element ID", "LcRevitId:LcOaSceneBaseUserName");
                        if (userName == null)
                            return null;
                        var elementId = Math.Abs(userName.GetHashCode());
                        return elementId.ToString();
                    }
                    else if (sourceFile.isDwg)
                    {
                        // Three sources are tried in turn: the general Handle, the entity-handle
                        // attribute, then the external id. Each handle is hexadecimal text
                        // converted to decimal, e.g. "1A3" becomes "419".
                        var handle = modelItem.GetPropertyValueString("LcSvf_General", "Handle");

                        if (!string.IsNullOrWhiteSpace(handle))
                        {
                            var dwgElementId = Convert.ToInt64(handle, 16);
                            return dwgElementId.ToString();
                        }
                        else
                        {
                            handle = modelItem.GetPropertyValueString("LcSvf_Entity Handle", "LcOpDwgEntityAttrib:LcOaNat64AttributeValue");

                            if (!string.IsNullOrWhiteSpace(handle))
                            {
                                var dwgElementId = Convert.ToInt64(handle, 16);
                                return dwgElementId.ToString();
                            }
                            else
                            {
                                handle = modelItem.GetPropertyValueString("LcSvfProperty", "svf:external_id");
                                if (!string.IsNullOrWhiteSpace(handle))
                                {
                                    // Strips surrounding text so that only the part between the
                                    // first '[' and the first ']' is kept, e.g. "Line [2F]" gives
                                    // start 6 and length 2, so "2F".
                                    if (handle.Contains("[") && handle.Contains("]"))
                                    {
                                        var start = handle.IndexOf("[") + 1;
                                        var index = handle.IndexOf("]") - start;
                                        handle = handle.Substring(start, index);
                                    }

                                    // A handle that is not valid hexadecimal makes Convert.ToInt64
                                    // throw; the exception is swallowed so the object id below is
                                    // used instead.
                                    try
                                    {
                                        var dwgElementId = Convert.ToInt64(handle, 16);
                                        return dwgElementId.ToString();
                                    }
                                    catch (Exception)
                                    {
                                    }

                                    // When all three DWG sources are empty, none of these returns
                                    // runs and the method ends with null.
                                    return modelItem.GetPropertyValueInt("LcSvfProperty", "svf:object_id").ToString();
                                }
                            }
                        }
                    }
                    else if (sourceFile.isAveva)
                    {
                        return modelItem.GetPropertyValueInt("LcSvfProperty", "svf:object_id").ToString();
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Kept as a separate name but returns exactly what SvfInstanceId returns.
        /// </summary>
        public static string SvfElementId(this Api.ModelItem modelItem, ISourceFile sourceFile)
        {
            return modelItem.SvfInstanceId(sourceFile);
        }
    }
}
