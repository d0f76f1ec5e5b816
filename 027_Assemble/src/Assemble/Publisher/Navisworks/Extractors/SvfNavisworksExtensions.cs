using System;
using Autodesk.Navisworks.Api;

namespace Assemble.Publisher.Navisworks.Extractors
{
	public static class SvfNavisworksExtensions
	{
		/// <summary>
		/// Gets a value indicating whether [this model item] is of type SVF.
		/// </summary>
		/// <param name="modelItem">The model item.</param>
		/// <returns>true if SVF type</returns>
		public static bool IsSvfType(this ModelItem modelItem)
		{
            // Only a parent whose class name is exactly LcSvfGroup counts; a null item gives false
            // instead of throwing.
            return modelItem?.ClassName == "LcSvfGroup";
		}

		/// <summary>
		/// Gets the SVF type properties.
		/// </summary>
		/// <param name="modelItem">The model item.</param>
		/// <returns>
		/// Model items as SVA type
		/// </returns>
		public static PropertyCategory SvfTypeProperties(this ModelItem modelItem)
		{
			// The type category is searched first on the item, then twice on its parent, then on
			// the item again; the first hit wins and null comes back when all four miss.
			var categories = modelItem.PropertyCategories.FindCategoryByName("LcRevitData_Type");
			if (categories == null)
			{
				// Parent is used without a null check, so a root item with no "LcRevitData_Type"
				// category throws here.
				categories = modelItem.Parent.PropertyCategories.FindCategoryByName("lcldrevit_tab_type");
				if (categories == null) {
					categories = modelItem.Parent.PropertyCategories.FindCategoryByName("lcldrevit_parameter_IFC Type_tab");
                    if (categories == null)
					    categories = modelItem.PropertyCategories.FindCategoryByName("Revit Type");
				}
			}
			return categories;
		}

		/// <summary>
		/// Gets the name of the type.
		/// </summary>
		/// <param name="modelItem">The model item.</param>
		/// <returns></returns>
		public static string SvfTypeName(this ModelItem modelItem)
		{
			return modelItem.Parent.DisplayName;
		}

		/// <summary>
		/// Gets the name of the family.
		/// </summary>
		/// <param name="modelItem">The model item.</param>
		/// <returns></returns>
		public static string SvfFamilyName(this ModelItem modelItem)
		{
			// This needs a grandparent; an item fewer than two levels deep throws a null
			// reference.
			return modelItem.Parent.Parent.DisplayName;
		}

		/// <summary>
		/// Gets the SVF type instance.
		/// </summary>
		/// <param name="modelItem">The model item.</param>
		/// <returns></returns>
		public static ModelItem SvfTypeInstance(this ModelItem modelItem)
		{
			return modelItem.Parent;
		}

		/// <summary>
		/// Gets the SVF type identifier.
		/// </summary>
		/// <param name="modelItem">The model item.</param>
		/// <param name="sourceFile">The source file.</param>
		/// <returns>
		/// Model items as element ID
		/// </returns>
		public static long? SvfTypeId(this ModelItem modelItem, ISourceFile sourceFile)
		{
			// Only one flag is honoured per call, checked in the same order the constructor sets
			// them, so a file marked Revit never reaches the IFC branches.
			if(sourceFile.isRevit)
			{
				var id = modelItem.GetPropertyValueInt("LcSvfProperty", "svf:object_id");
				if (id == null)
					return null;

				return id;
			}

			if (sourceFile.isRevitIFCv2)
			{
				var id = modelItem.GetPropertyValueInt("LcSvf_Revit Type", "LcRevitData_Type:LcRevitPropertyElementId");
				if (id == null)
					return null;

				return id;
			}

			if (sourceFile.isRevitIFCv3)
			{
				// IFC elements here can be either a "Type" object or an "Element" object and we need to get the appropriate ID
				if (modelItem.PropertyCategories.FindCategoryByName("LcSvf_IFC Type") != null)
				{
					// The hash of the type string stands in for a numeric id, so two different
					// strings can map to the same id.
					var idString = modelItem.GetPropertyValueString("LcSvf_IFC Type", "lcldrevit_parameter_IFC Type_tab:lcldrevit_parameter_-1019001");
					if (!string.IsNullOrEmpty(idString))
						return Math.Abs(idString.GetHashCode());
				}
				else
				{
					// Element objects lack the "LcSvf_IFC Type" category, so their id comes from
					// the element tab instead.
					var idString = modelItem.GetPropertyValueString("LcSvf_Element", "LcRevitData_Element:lcldrevit_parameter_-1019000");
					if (!string.IsNullOrEmpty(idString))
						return Math.Abs(idString.GetHashCode());
				}
			}

			// DWG files and IFC items with no id string end up here with no type id.
			return null;
		}

		/// <summary>
		/// Determines whether [is SVF instance] [the specified model item].
		/// </summary>
		/// <param name="modelItem">The model item.</param>
		/// <param name="sourceFile">The source file.</param>
		/// <returns></returns>
		public static bool IsSvfInstance(this ModelItem modelItem, ISourceFile sourceFile)
		{
			if (sourceFile.isRevit)
			{
				// A root item has no parent and so can never be a Revit instance.
				if (modelItem.Parent == null)
					return false;
				if (modelItem.Parent.IsSvfType())
					return true;
			}
			else if (sourceFile.isRevitIFCv2 || sourceFile.isRevitIFCv3)
			{
				if (modelItem.PropertyCategories.FindCategoryByName("LcSvf_Element ID") != null)
					return true;
			}
			else if (sourceFile.isDwg)
			{
				// Any one of these three categories marks a DWG item as an instance, matching the
				// three handle sources tried in SvfInstanceId.
				if ((modelItem.PropertyCategories.FindCategoryByName("LcSvf_General") != null) ||
					(modelItem.PropertyCategories.FindCategoryByName("LcSvf_Entity Handle") != null) ||
					(modelItem.PropertyCategories.FindCategoryByName("LcSvfProperty") != null))
				{
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// Gets the SVF instance identifier.
		/// </summary>
		/// <param name="modelItem">The model item.</param>
		/// <param name="sourceFile">The source file.</param>
		/// <returns></returns>
		public static string SvfInstanceId(this ModelItem modelItem, ISourceFile sourceFile)
		{
			// Null items and non-instances both yield null rather than an error.
			if (modelItem != null && IsSvfInstance(modelItem, sourceFile))
			{
				if (sourceFile.isRevit)
				{
					var displayName = modelItem.DisplayName;
					if (displayName != null)
					{
						// The id is the text inside the first '[' and is assumed to sit at the
						// very end; "Wall [1234]" gives "1234". A name without '[' falls through
						// and yields null.
						var start = displayName.IndexOf('[');
						if (start != -1)
							return displayName.Substring(start + 1, displayName.Length - start - 2);
					}
				}
				else if (sourceFile.isRevitIFCv2)
				{
					return modelItem.GetPropertyValueString("LcSvf_Element ID", "LcRevitId:LcOaNat64AttributeValue");
				}
				else if (sourceFile.isRevitIFCv3)
				{
					var sRawElementId = modelItem.GetPropertyValueString("LcSvf_Element ID", "LcRevitId:LcOaSceneBaseUserName");
					// A missing property yields no id;
					// this hash is also not stable across runtimes.
					if (sRawElementId == null)
						return null;
					var rawElementId = Math.Abs(sRawElementId.GetHashCode());
					return rawElementId.ToString();
				}
				else if (sourceFile.isDwg)
				{
					var elementHandle = modelItem.GetPropertyValueString("LcSvf_General", "Handle");
					if (!string.IsNullOrEmpty(elementHandle))
					{
						// The handle is read as hex, so "1A" becomes "26"; text that is not hex
						// throws FormatException here, as there is no try block.
						var handle = Convert.ToInt64(elementHandle, 16);
						return handle.ToString();
					}
					else
					{
						elementHandle = modelItem.GetPropertyValueString("LcSvf_Entity Handle", "LcOpDwgEntityAttrib:LcOaNat64AttributeValue");
						if (!string.IsNullOrEmpty(elementHandle))
						{
							var handle = Convert.ToInt64(elementHandle, 16);
							return handle.ToString();
						}

						elementHandle = modelItem.GetPropertyValueString("LcSvfProperty", "svf:external_id");
						if (!string.IsNullOrEmpty(elementHandle))
						{
							// Check for oddly formatted external IDs and strip out any unwanted characters
							if (elementHandle.Contains("[") && elementHandle.Contains("]"))
							{
								// Only the first '[' and first ']' are used; "x[2F]" becomes "2F".
								var start = elementHandle.IndexOf("[") + 1;
								var end = elementHandle.IndexOf("]") - 1;
								elementHandle = elementHandle.Substring(start, end - start + 1);
							}

							// This handle may not be hex, so a failed parse falls back to the
							// object id instead of throwing.
							try
							{
								var handle = Convert.ToInt64(elementHandle, 16);
								return handle.ToString();
							}
							catch (Exception)
							{
							}

							// Otherwise just use the object Id which is all we have
							return modelItem.GetPropertyValueInt("LcSvfProperty", "svf:object_id").ToString();
						}
					}

				}
			}
			return null;
		}

		/// <summary>
		/// Gets the element id.
		/// </summary>
		/// <param name="modelItem">The model item.</param>
		/// <param name="sourceFile">The source file.</param>
		/// <returns>The element identifier.</returns>
		public static string SvfElementId(this ModelItem modelItem, ISourceFile sourceFile)
		{
			// Element and instance ids are currently the same value for every source kind.
			return modelItem.SvfInstanceId(sourceFile);
		}
	}
}
