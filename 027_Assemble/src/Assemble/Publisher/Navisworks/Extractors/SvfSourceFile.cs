using System;
using System.Collections.Generic;
using System.Linq;
using Assemble.Public.Data.Projects;
using Autodesk.Navisworks.Api;
using Assemble.Publisher.Common.ViewModels.Common;
using Assemble.Publisher.Common.ViewModels.Transfer;
using Assemble.Publisher.Common.ViewModels.Transfer.Publish;
using Assemble.Publisher.Navisworks.Document;
using Assemble.Publisher.Navisworks.Geometry;
using Assemble.Wcf.Contracts.Interfaces;

namespace Assemble.Publisher.Navisworks.Extractors
{
	/// <summary>
	/// Class SvfSourceFile.
	/// </summary>
	/// <seealso cref="Assemble.Publisher.Navisworks.Extractors.BaseSourceFile" />
	/// <seealso cref="Assemble.Publisher.Common.ViewModels.Transfer.Publish.ICanSkipDetailItems" />
	internal class SvfSourceFile : BaseSourceFile, ICanSkipDetailItems
	{
		/// <summary>
		/// One generator per source file, shared by every category it yields, so geometry ids stay
		/// unique across categories.
		/// </summary>
		private readonly IdGenerator _geometryIdGenerator = new IdGenerator();
		private Dictionary<string, IObject> _assembleTypeNames = new Dictionary<string, IObject>();
		private readonly IfcNames _ifcNameMapper;

		/// <summary>
		/// Initializes a new instance of the <see cref="SvfSourceFile" /> class.
		/// </summary>
		/// <param name="rootNode">The root node.</param>
		/// <param name="units">The units.</param>
		/// <param name="filename">The filename.</param>
		/// <param name="name">The name.</param>
		/// <param name="offsetX">The offset x.</param>
		/// <param name="offsetY">The offset y.</param>
		/// <param name="offsetZ">The offset z.</param>
		public SvfSourceFile(ModelItem rootNode, Units units, string filename, string name, double offsetX, double offsetY, double offsetZ) : base(rootNode, units, filename, name, offsetX, offsetY, offsetZ, Datasource.SVF)
		{
			_ifcNameMapper = new IfcNames();

            // if the external_id looks like a document (ie it starts with "doc_") then process as a Revit model
            var model_external_id = rootNode.GetPropertyValueString("LcSvfProperty", "svf:external_id");
            // A root without svf:external_id is not treated as a Revit model.
            if (model_external_id != null && model_external_id.StartsWith("doc_"))
            {
                isRevit = true;
                // Detection stops at the first match, so each file gets exactly one source flag,
                // and a "doc_" root skips the geometry walk entirely.
                return;
            }

            // Examine the first geometry node to make determinations about whether this file is a IFC or DWG NWC file
            var geometryModelItem = rootNode.FindFirstGeometry().Item;
			if (IsRevitIFCv2File(geometryModelItem))
			{
				// We need to handle IFC files different because of the structure Revit places them in
				isRevitIFCv2 = true;
				return;
			}


			// v2 is tested before v3, so a tree that has both type categories is treated as v2.
			if (IsRevitIFCv3File(geometryModelItem))
			{
				// We need to handle IFC files different because of the structure Revit places them in
				isRevitIFCv3 = true;
				return;
			}

			// Naive approach for determining if the NWC file is from a DWG
			if (name.StartsWith("dwg") || rootNode.DisplayName.ToLowerInvariant().Contains(".dwg"))
			{
				isDwg = true;
				return;
			}

			// We have another potential method of determining if the file is DWG
			// In this case the first child node under the root will contain a "Layer" node under "LcOaNode" properties
			// Currently I believe this to be a more accurate way to determine if you have a DWG file

			// Note: There is still the unknown case of there being a NWC created by the Revit Link converter and TRUSS converter
			//       This would cause issues for this function as the result is the same as for a DWG via the converter plugin
			//       This may or may not cause issues when publishing so are just reporting it in here so we know it is possible
			var firstModelItem = rootNode.Children.FirstOrDefault().GetPropertyValueNamedConstant("LcOaNode", "LcOaNodeIcon");
			// If no DWG test matches, every flag stays false and GetCategoryModelItems returns an
			// empty list.
			if (firstModelItem.DisplayName.Equals("Layer"))
			{
				isDwg = true;
			}
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="SvfSourceFile" /> class.
		/// </summary>
		/// <param name="model">The model.</param>
		/// <param name="offsetX">The offset x.</param>
		/// <param name="offsetY">The offset y.</param>
		/// <param name="offsetZ">The offset z.</param>
		public SvfSourceFile(Model model, double offsetX, double offsetY, double offsetZ) : this(model.RootItem, model.Units, model.SourceFileName, model.SourceFileName, offsetX, offsetY, offsetZ)
		{ }

		/// <summary>
		/// Gets or sets the assemble type names.
		/// </summary>
		/// <value>The assemble type names.</value>
		public Dictionary<string, IObject> AssembleTypeNames { get { return _assembleTypeNames; } set { _assembleTypeNames = value; } }

		/// <summary>
		/// Gets or sets a value indicating whether [skip detail items].
		/// </summary>
		/// <value><c>true</c> if [skip detail items]; otherwise, <c>false</c>.</value>
		public bool SkipDetailItems { get; set; }

		/// <summary>
		/// Gets the categories.
		/// </summary>
		/// <returns></returns>
		public override IEnumerable<ICategory> GetCategories()
		{
			// Get every unique category first
			var uniqueCategories = GetUniqueCategoryModelItems();
			// Categories are yielded in ordinal-independent default string order so publish order
			// stays the same from run to run.
			var categoryOrder = uniqueCategories.Select(c => c.Key).OrderBy(name => name);
			foreach (var categoryName in categoryOrder)
			{
				// Skip dwg and center line elements
				if (categoryName.ToLowerInvariant().Contains(".dwg") || categoryName == "Center line" || categoryName == "Center Line" || categoryName == "Lines")
					continue;

				// Create our category class
				yield return new SvfCategory(categoryName, uniqueCategories[categoryName], PropertyFactory, this, ObjectIdGenerator, _geometryIdGenerator, _assembleTypeNames)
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
		/// Determines whether [is revit if CV2 file] [the specified model item].
		/// </summary>
		/// <param name="modelItem">The model item.</param>
		/// <returns></returns>
		private bool IsRevitIFCv2File(ModelItem modelItem)
		{
			// If one parent does not exist then it is being looked for since it it not an IFC file
			if (modelItem == null || modelItem.ClassName.ToLower().Equals("lcoapartition"))
				return false;

			// IFC file shave properties that do not match native Revit types in most instances
			// If we can find this then it means we have found the IFC node already and we can stop checking
			if (modelItem.PropertyCategories.FindCategoryByName("LcSvf_Revit Type") != null)
				return true;

			// Keep looking up the tree until we find our parent or null
			return IsRevitIFCv2File(modelItem.Parent);
		}

		/// <summary>
		/// Determines whether [is revit if CV3 file] [the specified model item].
		/// </summary>
		/// <param name="modelItem">The model item.</param>
		/// <returns></returns>
		private bool IsRevitIFCv3File(ModelItem modelItem)
		{
			// If one parent does not exist then it is being looked for since it it not an IFC file
			if (modelItem == null || modelItem.ClassName.ToLower().Equals("lcoapartition"))
				return false;

			// IFC file shave properties that do not match native Revit types in most instances
			// If we can find this then it means we have found the IFC node already and we can stop checking
			if (modelItem.PropertyCategories.FindCategoryByName("LcSvf_IFC Type") != null)
				return true;


			// Keep looking up the tree until we find our parent or null
			return IsRevitIFCv3File(modelItem.Parent);
		}

		/// <summary>
		/// Gets the unique category model items.
		/// </summary>
		/// <returns></returns>
		private ILookup<string, ModelItem> GetUniqueCategoryModelItems()
		{
			// A null key is allowed by ToLookup, but GetCategories then throws calling
			// ToLowerInvariant on it, so every gathered item needs a category name.
			return GetCategoryModelItems().ToLookup(SortCategoryName, mi => mi);
		}

		/// <summary>
		/// Gets the category model items.
		/// </summary>
		/// <returns></returns>
		private IEnumerable<ModelItem> GetCategoryModelItems()
		{
			var modelItems = new List<ModelItem>();
			var rootNode = RootNode;

			if (isRevit)
			{
				foreach (var modelItem in rootNode.Children.Where(c => !c.IsHidden))
				{
				    // Detail items are dropped only when SkipDetailItems is on and the name
				    // matches the ignore list.
				    if (SkipDetailItems == false || !SkipByIgnoreString(modelItem.DisplayName))
				    {
    				    if (modelItem.ClassName.Equals("lcsvfgroup", StringComparison.OrdinalIgnoreCase))
    						modelItems.Add(modelItem);
				    }
				}
			}
			else if (isRevitIFCv2)
			{
				foreach (var modelItem in rootNode.Children.Where(c => !c.IsHidden))
				{
					var newModelItems = GetCategoryModelItems(modelItem);
					modelItems.AddRange(newModelItems);
				}
			}
			else if (isRevitIFCv3)
			{
				var layerModelItem = GetRevitLayerNode(RootNode);
				if (layerModelItem != null)
				{
					// Items are taken exactly two levels under the layer node; deeper geometry is
					// not searched.
					foreach (var modelItem in layerModelItem.Children.Where(c => !c.IsHidden))
                    {
						foreach(var childModelItem in modelItem.Children.Where(c => !c.IsHidden))
						{
			                if(SkipDetailItems == false || !SkipByIgnoreString(childModelItem.DisplayName))
			                {
				                modelItems.Add(childModelItem);
			                }
						}
					}
				}
			}
			else if (isDwg)
			{
				foreach (var modelItem in rootNode.Children.Where(c => !c.IsHidden))
				{
					// If we have a Layer node we need to to through it to get to the geometry
					var nodeType = modelItem.GetPropertyValueNamedConstant("LcOaNode", "LcOaNodeIcon");
					// A null named constant here throws; every top-level DWG child is expected to
					// carry LcOaNodeIcon.
					if (nodeType.DisplayName.Equals("Layer"))
					{
						var newModelItems = GetInsertGroupModelItems(modelItem);
						modelItems.AddRange(newModelItems);
					}
					else
					{
						// Otherwise we need to verify the node actually contains geometry
						var newModelItems = Get3dGeometryModelItems(modelItem);
						modelItems.AddRange(newModelItems);
					}
				}
			}

			return modelItems;
		}

		/// <summary>
		/// Gets the 3d geometry model items.
		/// </summary>
		/// <param name="modelItem">The model item.</param>
		/// <returns></returns>
		private List<ModelItem> Get3dGeometryModelItems(ModelItem modelItem)
		{
			var modelItems = new List<ModelItem>();

			foreach (var childModelItem in modelItem.Children.Where(c => !c.IsHidden))
			{
				// If we find an object with Geometry as the node type then we know it contains geometry and no longer need to look
				var nodeType = childModelItem.GetPropertyValueNamedConstant("LcOaNode", "LcOaNodeIcon");
				// A Geometry node with no 3D geometry is still descended into, so 2D leaves add
				// nothing.
				if (nodeType.DisplayName.Equals("Geometry") && childModelItem.HasGeometry3D())
				{
					modelItems.Add(childModelItem);
				}
				else
				{
					var newModelItem = Get3dGeometryModelItems(childModelItem);
					modelItems.AddRange(newModelItem);
				}
			}

			return modelItems;
		}

		/// <summary>
		/// Gets the insert group model items.
		/// </summary>
		/// <param name="modelItem">The model item.</param>
		/// <returns></returns>
		private List<ModelItem> GetInsertGroupModelItems(ModelItem modelItem)
		{
			var modelItems = new List<ModelItem>();

			foreach (var childModelItem in modelItem.Children.Where(c => !c.IsHidden))
			{
				// If we find an object with Geometry or Insert Group as the node type then we know it contains geometry and no longer need to look
				var nodeType = childModelItem.GetPropertyValueNamedConstant("LcOaNode", "LcOaNodeIcon");
				if (nodeType.DisplayName.Equals("Insert Group") || nodeType.DisplayName.Equals("Composite Object"))
				{
					modelItems.Add(childModelItem);
				}
				else if (nodeType.DisplayName.Equals("Geometry"))
				{
					// Only a Geometry child with 3D geometry of its own is kept.
					if (childModelItem.HasGeometry3D())
					{
						modelItems.Add(childModelItem);
					}
				}
				else
				{
					var newModelItem = GetInsertGroupModelItems(childModelItem);
					modelItems.AddRange(newModelItem);
				}
			}

			return modelItems;
		}

		/// <summary>
		/// Gets the category model items.
		/// </summary>
		/// <param name="modelItem">The model item.</param>
		/// <returns></returns>
		private List<ModelItem> GetCategoryModelItems(ModelItem modelItem)
		{
			var modelItems = new List<ModelItem>();

			// Once an element with a Revit type is found the walk stops, so its children are never
			// listed separately.
			if (!modelItem.IsHidden && modelItem.PropertyCategories.FindCategoryByName("LcSvf_Revit Type") != null)
			{
				// We need to sort IFC by category and not class for proper mapping, so see what the category is for this element and use that as the class type
				var categoryType = modelItem.GetPropertyValueString("LcSvf_Element", "LcRevitData_Element:LcRevitPropertyElementCategory");
				// Only items with a category pass, matching what GetCategoryName needs to give
				// them a non-null key.
				if (!string.IsNullOrEmpty(categoryType))
				{
					modelItems.Add(modelItem);
				}
			}
			else
			{
				foreach (var childModelItem in modelItem.Children.Where(c => !c.IsHidden))
				{
					var newModelItems = GetCategoryModelItems(childModelItem);
					modelItems.AddRange(newModelItems);
				}
			}

			return modelItems;
		}

		/// <summary>
		/// Sorts the name of the category.
		/// </summary>
		/// <param name="modelItem">The model item.</param>
		/// <returns></returns>
		private string SortCategoryName(ModelItem modelItem)
		{
			return GetCategoryName(modelItem);
		}

		/// <summary>
		/// Gets the name of the category.
		/// </summary>
		/// <param name="modelItem">The model item.</param>
		/// <param name="findName">if set to <c>true</c> [find name].</param>
		/// <returns></returns>
		private string GetCategoryName(ModelItem modelItem, bool findName = true)
		{
			string categoryName = null;
			if (isRevit)
			{
				// Look for SVF category name, which is just the display name
				if (modelItem.ClassName.Equals("lcsvfgroup", StringComparison.OrdinalIgnoreCase))
					return modelItem.DisplayName;

			}
			else if (isRevitIFCv2)
			{
				// We need to sort IFC by category and not class for proper mapping, so see what the category is for this element and use that as the class type
				var categoryType = modelItem.GetPropertyValueString("LcSvf_Element", "LcRevitData_Element:LcRevitPropertyElementCategory");
				if (!string.IsNullOrEmpty(categoryType))
					return categoryType;
			}
			else if (isRevitIFCv3)
			{
				// In v3 files the category is the item's own name, since the items are the
				// children of layer groups.
				return modelItem.DisplayName;
			}
			else if (isDwg)
			{
				// For DWG files just find the layer name
				var value = modelItem.GetPropertyValueString("LcSvf_General", "Layer");
				if (!string.IsNullOrEmpty(value))
					return value;

				value = modelItem.GetPropertyValueString("LcOaNode", "LcOaNodeLayer");
				if (!string.IsNullOrEmpty(value))
					return value;

				if (modelItem.Parent != null)
					value = modelItem.Parent.DisplayName;
				if (string.IsNullOrEmpty(value))
					value = modelItem.DisplayName;
				if (!string.IsNullOrEmpty(value))
				{
					// Trailing parenthesised text and the char before it are cut: "Doors (3)"
					// becomes "Doors". If '(' is at index 0, the length is held at zero and the
					// name becomes empty.
					if(value.Contains("(") && value.EndsWith(")"))
					{
						var index = value.LastIndexOf('(');
						if (index != -1)
							value = value.Substring(0, Math.Max(0, index - 1));
					}
					return value;
				}
			}
			return categoryName;
		}

		/// <summary>
		/// Gets the revit layer node.
		/// </summary>
		/// <param name="modelItem">The model item.</param>
		/// <returns></returns>
		private ModelItem GetRevitLayerNode(ModelItem modelItem)
		{
			// Recursion follows only the first child of each level until a Revit group under a
			// layer is found or the first child is null.
			var childItem = modelItem.Children.First;
			if (childItem == null)
				return null;

			// Don't use properties for testing here as it causes a lot of slowdown
			if (childItem.ClassName.Equals("lcsvfgroup", StringComparison.OrdinalIgnoreCase) && modelItem.PropertyCategories.FindCategoryByName("LcOaNode") != null)
			{
				if (childItem.GetPropertyValueNamedConstant("LcOaNode", "LcOaNodeIcon").DisplayName.Equals("Layer"))
					return childItem.Parent;
			}
			return GetRevitLayerNode(childItem);
		}
	}
}
