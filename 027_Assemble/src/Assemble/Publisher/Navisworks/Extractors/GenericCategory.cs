/*
 * Turns a list of Navisworks model items into Assemble objects: one type object per distinct type
 * name, followed by instance objects carrying parameters, transforms and lazily extracted meshes.
 * Objects is an iterator, so types are created, registered and yielded only while it is
 * enumerated. Each type is yielded just before the first instance that uses it. An item with its
 * own geometry becomes a single instance. An item without geometry becomes one instance for each
 * visible geometry descendant, found by a recursive search. Ids come from the id generator passed
 * in, and types are looked up in and added to the null-type manager passed in, so categories given
 * the same pair share one id sequence and one type table.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Assemble.Domain.Extensions;
using Assemble.Domain.Interfaces;
using Assemble.Public.Data.Geometry;
using Assemble.Wcf.Contracts.Interfaces;
using Autodesk.Navisworks.Api;
using Parameter = Assemble.Publisher.Common.Publishing.EditableParameter;
using Assemble.Publisher.Navisworks.Document;
using Assemble.Publisher.Navisworks.Categories;
using Assemble.Publisher.Common.Publishing;
using System.Windows.Media.Media3D;

namespace Assemble.Publisher.Navisworks.Extractors
{
	internal class GenericCategory : NavisworksCategory
	{
		private readonly List<ModelItem> _categoryModelItems;
		private GenericSourceFile _sourceFile;
		private readonly IdGenerator _objectIdGenerator;
		private readonly NullTypesManager _nullTypeManager;

		public GenericCategory(string name,
			IEnumerable<ModelItem> categoryModelItems,
			NavisworksPropertyFactory propertyFactory,
			GenericSourceFile sourceFile,
			IdGenerator objectIdGenerator,
			NullTypesManager nullTypeManager)
		{

			_categoryModelItems = new List<ModelItem>(categoryModelItems);
			Name = name;
			PropertyFactory = propertyFactory;
			_sourceFile = sourceFile;
			_objectIdGenerator = objectIdGenerator;
            _nullTypeManager = nullTypeManager;
        }


		/// <summary>
		/// Each item counts as its number of visible geometry descendants, or as 1 when it has
		/// none. For example, an item whose two hidden-free groups hold three meshes counts 3. Type
		/// objects that Objects also yields are not counted.
		/// </summary>
		public override int GetObjectCount(bool excludeHidden)
		{
			int c = 0;
			foreach(ModelItem item in _categoryModelItems)
			{
				//need to count geometry model items and possibly add them to this item
				int count = GetGeometryModelItems(item).Count;
				if(count > 0)
				{
					c += count;
				}
				else
				{
					c++;
				}				
			}
			return c;
		}

		public override IEnumerable<IObject> Objects
		{
			get
			{
				foreach (ModelItem instance in _categoryModelItems)
				{
					IObject objectType = null;

					// An item that has geometry takes its type name from its parent, because the
					// geometry node itself usually carries a generated name. Otherwise the item's
					// own display name is used.
					string typeName = instance.DisplayName;
					if (instance.HasGeometry)
					{
						if (instance.Parent != null)
						{
							typeName = instance.Parent.DisplayName;
						}
					}

					// The loop does not break, so when several ancestors have class "type", the
					// last one in Ancestors order sets the name.
					if (instance.ClassDisplayName.Equals("segment", StringComparison.InvariantCultureIgnoreCase))
					{
						//get type from parent type
                        foreach(ModelItem ancestor in instance.Ancestors)
                        {
                            if(ancestor.ClassDisplayName.Equals("type", StringComparison.InvariantCultureIgnoreCase))
                            {
								typeName = GenericSourceFile.CleanName(ancestor.DisplayName);
							}

						}
					}

					// A type is created and yielded only the first time its name is seen. A later
					// item with the same name, or a second enumeration, finds it in the manager
					// and yields no type again, while its instances still get the type's id.
					if (typeName != null && !_nullTypeManager.TryGetType(typeName, out objectType))
					{
						objectType = _nullTypeManager.CreateType(typeName, this.SourceDocumentId, GetTypeProperties(typeName), _objectIdGenerator);
						_objectIdGenerator.RegisterId(objectType.Id);
						yield return objectType;
					}

					var assembleInstances = CreateAssembleInstance(instance, objectType);
					foreach (IObject assembleInstance in assembleInstances)
                    {
						if (assembleInstance != null)
						{
							yield return assembleInstance;
						}
                    }
					objectType = null;

				}

			}
		}

		/// <summary>
		/// The method yields nothing, so every created type has no type parameters of its own.
		/// </summary>
		private IEnumerable<IParameter> GetTypeProperties(string typeName)
		{
			yield break;
		}

		private List<IObject> CreateAssembleInstance(ModelItem modelItem, IObject assembleType)
		{
			// Instances without a type get a TypeId of 0 and an empty list of type parameter
			// names.
			long typeId = assembleType?.Id ?? 0;
			var properties = PropertyFactory.GetAllProperties(modelItem, InstancePropertyFilters().ToList()).OfType<EditableParameter>().ToList();

			List<IObject> objs = new List<IObject>();
			// The hex text of the id is the handle; for example, lid 255 gives "FF".
			long lid = _objectIdGenerator.GenerateId();
			//will be same for all instances because all children will be children of the base element
			string hashedHandle = $"{lid:X}";

			//will be the same for all
			string itemName = modelItem.GetItemName();

			if (modelItem.HasGeometry)
			{
				int geometryId = modelItem.InstanceHashCode;

				//the properties are the same for all, so just fetch once
				var parameters = new List<IParameter>();
				foreach (Parameter property in properties)
				{
					// Unnamed properties and the three identity names are dropped here, because
					// the identity properties added below supply them.
					if (string.IsNullOrEmpty(property.Name) || property.Name.Equals("Type Id") || property.Name.Equals("Source Id") || property.Name.Equals("Source Document Id"))
					{
						//dont' add, already added above from CreateAssembleType
					}
					else
					{
						parameters.Add(property);
					}
				}

				// Properties of an enclosing "insert" item are merged in. When there are several,
				// the last one in Ancestors order is used.
				ModelItem instance = modelItem.Ancestors.LastOrDefault(x => x.ClassDisplayName.Equals("insert", StringComparison.OrdinalIgnoreCase));
				if(instance != null)
                {
					foreach (Parameter property in PropertyFactory.GetAllProperties(instance, InstancePropertyFilters().ToList()).OfType<EditableParameter>().ToList())
					{
						if (string.IsNullOrEmpty(property.Name) || property.Name.Equals("Type Id") || property.Name.Equals("Source Id") || property.Name.Equals("Source Document Id"))
						{
							//dont' add, already added above from CreateAssembleType
						}
						else
						{
							parameters.Add(property);
						}
					}
				}

				var layerName = GetLayerName(modelItem);

				string fileExtension = CustomRibbonCommandHandler.GetFileExtension(SourceFileName);

				parameters.AddRange(PropertyFactory.GetIdentityProperties(hashedHandle, layerName, SourceDocumentId, SourceFileName, fileExtension, itemName, assembleType));

				// The world transform is the item's own transform followed by each ancestor's
				// transform and then ModelTransform. Ancestors of class "file" are skipped,
				// presumably because ModelTransform already carries the root and the items above
				// it.
				Matrix3D geometryTransform = modelItem.Transform.ToMatrix3D();
				foreach (ModelItem ancestor in modelItem.Ancestors)
				{
					if (!ancestor.ClassDisplayName.Equals("file", StringComparison.OrdinalIgnoreCase))
					{
						if (ancestor.Transform != null)
						{
							geometryTransform.Append(ancestor.Transform.ToMatrix3D());
						}
					}
				}				

				geometryTransform.Append(this.ModelTransform);

				// The offset is subtracted only when the transform is not the identity, and
				// offsetApplied tells the mesh extractor whether that shift has happened.
				bool offsetApplied = false;
				if (!geometryTransform.IsIdentity)
				{
					//shift all model geoms for offset - using drawing offset.
					offsetApplied = true;
					geometryTransform.OffsetX -= OffsetX;
					geometryTransform.OffsetY -= OffsetY;
					geometryTransform.OffsetZ -= OffsetZ;
				}

                // Matrix3D.Scale appends a scaling, so the translation is scaled too. For example,
                // with a metre model, an X translation of 10 left after the offset becomes 32.8
                // feet.
                Matrix3D destTransform = geometryTransform;
                destTransform.Scale(new Vector3D(Scale, Scale, Scale));

				// The mesh is extracted on first access to Geometry, using only the item's local
				// transform and the offsets. The world placement lives in GeometryTransform.
				NavisworksObject assembleInstance =
				new NavisworksObject
				{
					Id = lid,
					Name = itemName,
					IsType = false,
					UniqueId = hashedHandle,
					TypeId = typeId,
					TypeParameterNames = assembleType?.Parameters.Select(p => p.Name) ?? new string[0],
					Parameters = parameters,
					SourceDocumentId = SourceDocumentId,
					GeometryId = geometryId,
                    GeometryTransform = destTransform,
                    Geometry = new Lazy<Mesh>(() => this.GeometryExtractor?.GetGeometry(modelItem.GetGeometry3D(), modelItem.Transform.ToMatrix3D(), offsetApplied, OffsetX, OffsetY, OffsetZ, false, 1.0f)),
				};

				objs.Add(assembleInstance);
			}
			else
			{
				//check any children
				var children = GetGeometryModelItems(modelItem);

				// When the item has no visible geometry descendants, the loop below never runs and
				// the item yields an empty list. For a "segment" item, the family name comes from
				// the last "family" ancestor.
				string familyName = "";
				if (modelItem.ClassDisplayName.Equals("segment", StringComparison.InvariantCultureIgnoreCase))
				{
					//get type from parent type
					foreach (ModelItem ancestor in modelItem.Ancestors)
					{
						if (ancestor.ClassDisplayName.Equals("family", StringComparison.InvariantCultureIgnoreCase))
						{
							familyName = GenericSourceFile.CleanName(ancestor.DisplayName);
						}

					}
				}
				foreach (ModelItem child in children)
				{
					// Every child of a "segment" item reuses the id, handle and name generated
					// before the loop, so all of them share one Id and UniqueId. Every other item
					// gets a fresh id and the child's own name for each child.
					if (!modelItem.ClassDisplayName.Equals("segment", StringComparison.InvariantCultureIgnoreCase))
					{
						lid = _objectIdGenerator.GenerateId();
						hashedHandle = $"{lid:X}";
						itemName = child.GetItemName();
					}



					var parameters = new List<IParameter>();

					foreach (Parameter property in properties)
					{
						if (string.IsNullOrEmpty(property.Name) || property.Name.Equals("Type Id") || property.Name.Equals("Source Id") || property.Name.Equals("Source Document Id"))
						{
							//dont' add
						}
						else
						{
							parameters.Add(property);
						}
					}

					// These identity parameters are built here directly rather than through
					// GetIdentityProperties. The layer is read from the parent item, not from the
					// child.
					parameters.Add(new EditableParameter("Handle", hashedHandle, ParameterType.Text, "", "Identity Data"));
					parameters.Add(new EditableParameter("Layer", modelItem.GetPropertyValueString("LcOaNode", "LcOaNodeLayer"), ParameterType.Text, "", "Identity Data"));
					parameters.Add(new EditableParameter("Name", itemName, ParameterType.Text, "", "Identity Data"));
					parameters.Add(new EditableParameter("File Name", this.SourceFileName, ParameterType.Text, "", "Identity Data"));
					parameters.Add(new EditableParameter("Source Document Id", this.SourceDocumentId, ParameterType.Number, "", "Identity Data"));
					if (assembleType != null)
					{
						parameters.Add(new EditableParameter("Type Name", assembleType.Name, ParameterType.Text, "", "Identity Data"));
						parameters.Add(new EditableParameter("Unique Type Id", assembleType.Id, ParameterType.Text, "", null));
					}
					if (!string.IsNullOrEmpty(familyName))
					{
						parameters.Add(new EditableParameter("Family Name", familyName, ParameterType.Text, "", null));
					}

					int geometryId = child.InstanceHashCode;

					// The child's transform chain follows the same rules as the geometry branch
					// above, so both paths place their meshes the same way.
					Matrix3D geometryTransform = child.Transform.ToMatrix3D();
					foreach (ModelItem ancestor in child.Ancestors)
					{
						if (!ancestor.ClassDisplayName.Equals("file", StringComparison.OrdinalIgnoreCase))
						{
							if (ancestor.Transform != null)
							{
								geometryTransform.Append(ancestor.Transform.ToMatrix3D());
							}
						}
					}

					geometryTransform.Append(this.ModelTransform);

					bool offsetApplied = false;
					if (!geometryTransform.IsIdentity)
					{
						//shift all model geoms for offset - using drawing offset.
						offsetApplied = true;
						geometryTransform.OffsetX -= OffsetX;
						geometryTransform.OffsetY -= OffsetY;
						geometryTransform.OffsetZ -= OffsetZ;
					}

                    Matrix3D destTransform = geometryTransform;
                    destTransform.Scale(new Vector3D(Scale, Scale, Scale));

					// The lambda captures this iteration's child, so each Lazy extracts its own
					// child's mesh even when it is read after the loop ends.
					NavisworksObject assembleInstance =
					new NavisworksObject
					{
						Id = lid,
						Name = itemName,
						IsType = false,
						UniqueId = hashedHandle,
						TypeId = typeId,
						TypeParameterNames = assembleType?.Parameters.Select(p => p.Name) ?? new string[0],
						Parameters = parameters,
						SourceDocumentId = SourceDocumentId,
						GeometryId = geometryId,
						GeometryTransform = destTransform,   //alreay transformed - should have scale applied already
						Geometry = new Lazy<Mesh>(() => this.GeometryExtractor?.GetGeometry(child.GetGeometry3D(), child.Transform.ToMatrix3D(), offsetApplied, OffsetX, OffsetY, OffsetZ, false, 1.0f))
					};
					objs.Add(assembleInstance);
				}
			}

			return objs;
		}

		/// <summary>
		/// Hidden children are skipped together with their whole subtrees. The descent stops at the
		/// first node that has geometry, so geometry nested under another geometry node is not
		/// collected. The node passed in is never itself included.
		/// </summary>
		private List<ModelItem> GetGeometryModelItems(ModelItem modelItem)
		{
			//get the geometry nodes and their trasnfomrs
			List<ModelItem> geometryItems = new List<ModelItem>();
			foreach (var child in modelItem.Children.Where(c => !c.IsHidden))
			{
				if (child.HasGeometry)
				{
					geometryItems.Add(child);
				}
				else
				{
					List<ModelItem> recurseChildren = GetGeometryModelItems(child);
					geometryItems.AddRange(recurseChildren);
				}
			}

			return geometryItems;
		}
		/// <summary>
		/// These filters keep the Item, Transform, Material, TimeLiner and Geometry property
		/// categories out of instance parameters.
		/// </summary>
		private static IEnumerable<PropertyFilter> InstancePropertyFilters()
		{
			yield return PropertyFilter.ExludeCategory("Item");
			yield return PropertyFilter.ExludeCategory("Transform");
			yield return PropertyFilter.ExludeCategory("Material");
			yield return PropertyFilter.ExludeCategory("TimeLiner");
			yield return PropertyFilter.ExludeCategory("Geometry");
		}
	}
}
