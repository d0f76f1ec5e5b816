/*
 * Turns a list of Navisworks model items into publishable type and instance objects for one
 * generic category. Objects walks the items lazily. For each item it derives a type name, creates
 * and yields a type when the shared NullTypesManager does not know that name yet, and then yields
 * the instances built by CreateAssembleInstance. An item with geometry becomes one instance, and
 * an item without geometry becomes one instance per visible geometry descendant found by
 * GetGeometryModelItems. Each instance carries filtered properties, identity parameters, a world
 * transform that is offset and multiplied by Scale, and a mesh that is extracted lazily.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Assemble.Domain.Interfaces;
using Assemble.Dto.Contracts.Interfaces;
using Assemble.Public.Data.Geometry;
using Assemble.Publisher.Common.Publishing;
using Assemble.Publisher.Navisworks.Document;
using Autodesk.Navisworks.Api;
using NavisworksApi = Autodesk.Navisworks.Api;
using Matrix3D = System.Windows.Media.Media3D.Matrix3D;

namespace Assemble.Publisher.Navisworks.Extractors
{
    internal class GenericCategory : NavisworksCategory
    {
        /// <summary>
        /// The items are copied at construction, so later changes to the caller's sequence do not
        /// affect this category.
        /// </summary>
        private readonly List<ModelItem> _categoryModelItems;
        private GenericSourceFile _sourceFile;
        private readonly IdGenerator _objectIdGenerator;
        private readonly NullTypesManager _nullTypeManager;

        public GenericCategory(string name, IEnumerable<ModelItem> categoryModelItems, NavisworksPropertyFactory propertyFactory, GenericSourceFile sourceFile, IdGenerator objectIdGenerator, NullTypesManager nullTypeManager)
        {
            _categoryModelItems = new List<ModelItem>(categoryModelItems);
            Name = name;
            PropertyFactory = propertyFactory;
            _sourceFile = sourceFile;
            _objectIdGenerator = objectIdGenerator;
            _nullTypeManager = nullTypeManager;
        }

        /// <summary>
        /// For each item, counts the visible geometry descendants that GetGeometryModelItems finds,
        /// or 1 when it finds none. An item that has geometry but no geometry children therefore
        /// counts as 1.
        /// </summary>
        public override int GetObjectCount(bool excludeHidden)
        {
            var count = 0;
            foreach (var modelItem in _categoryModelItems)
            { 
                var childGeometry = this.GetGeometryModelItems(modelItem);
                if(childGeometry.Count > 0 )
                    count += childGeometry.Count;
                else
                    count++;
            }
            return count;
        }
        /// <summary>
        /// This is an iterator, so nothing runs until it is enumerated, and each enumeration draws
        /// new ids from the shared generator.
        /// </summary>
        public override IEnumerable<IObject> Objects
        {
            get
            {
                foreach (var instance in _categoryModelItems)
                {
                    IObject? assembleType = null;

                    // An item with geometry is named after its parent, so geometry pieces under
                    // one parent resolve to the same type name.
                    var newname = instance.DisplayName;
                    //Sets naming so that it uses the parent model item for identifying objects, if it has geometry.
                    if (instance.HasGeometry && instance.Parent != null)
                    {
                        newname = instance.Parent.DisplayName;
                    }

                    // Segments take the name of their type ancestor
                    if (instance.ClassDisplayName.Equals("segment", StringComparison.InvariantCultureIgnoreCase))
                    {
                        // The loop has no break, so when several ancestors have class type, the
                        // last one in Ancestors order wins.
                        foreach(var ancestor in instance.Ancestors)
                        {
                            if (ancestor.ClassDisplayName.Equals("type", StringComparison.InvariantCultureIgnoreCase))
                            {
                                newname = GenericSourceFile.CleanName(ancestor.DisplayName);
                            }
                        }
                    }

                    // A null name leaves assembleType null, so its instances get TypeId 0. A name
                    // the manager already knows returns that type through the out parameter, and
                    // the type is not yielded here.
                    if (newname != null && !_nullTypeManager.TryGetType(newname, out assembleType))
                    {
                       
                        //passes the newname to the type declaration to use for type identification when publishing
                        assembleType = _nullTypeManager.CreateType(newname, SourceDocumentId, GetTypeProperties(newname), _objectIdGenerator);
                        // The type id is registered with the same generator that issues instance
                        // ids.
                        _objectIdGenerator.RegisterId(assembleType.Id);
                        
                        // The type is yielded before the instances that refer to it.
                        yield return assembleType;
                    }
                    var assembleInstances = CreateAssembleInstance(instance, assembleType);
                    foreach(var assembleInstance in assembleInstances)
                    {
                        if(assembleInstance != null)
                            yield return assembleInstance;

                    }

                    assembleType = null;
                }
            }
        }

        /// <summary>
        /// Yields nothing, so types created from this class get no parameters from it.
        /// </summary>
        private IEnumerable<IParameter> GetTypeProperties(string typeName)
        {
            yield break;
        }

        /// <summary>
        /// Returns one object for an item with geometry, or one object per visible geometry
        /// descendant otherwise. It returns an empty list when an item without geometry has no such
        /// descendants.
        /// </summary>
        private List<IObject> CreateAssembleInstance(ModelItem modelItem, IObject? assembleType)
        {
            // A TypeId of 0 marks an instance with no type.
            var assembleTypeID = assembleType?.Id ?? 0;
            // The properties are read once from the item itself and reused for every object built
            // below.
            var properties = PropertyFactory.GetAllProperties(modelItem, InstancePropertyFilters().ToList(), 1).OfType<EditableParameter>().ToList();
            var AssembleInstances = new List<IObject>();
            // An id is drawn here even on the path without geometry, where non-segment items
            // replace it for each child. The unique id is the id in hex, so id 255 gives "FF".
            var objectId = _objectIdGenerator.GenerateId();
            var objectUniqueId = $"{objectId:X}";
            var objectName = modelItem.GetItemName();
            if (modelItem.HasGeometry)
            {
             
                var geometryId = modelItem.InstanceHashCode;

                var parameters = new List<IParameter>();
                foreach (var property in properties)
                {
                    // Properties with blank names and the Type Id, Source Id and Source Document
                    // Id properties are dropped, and identity values are added separately below.
                    if (!string.IsNullOrWhiteSpace(property.Name) && !property.Name.Equals("Type Id") && !property.Name.Equals("Source Id") && !property.Name.Equals("Source Document Id"))
                        parameters.Add(property);
                }
                // Only the last ancestor of class insert, in Ancestors order, contributes extra
                // properties, using the same filters and exclusions.
                var insertNode = modelItem.Ancestors.LastOrDefault(x => x.ClassDisplayName.Equals("insert", StringComparison.OrdinalIgnoreCase));
                
                if(insertNode != null)
                {
                    var inInserts = PropertyFactory.GetAllProperties(insertNode, InstancePropertyFilters().ToList(), 1).OfType<EditableParameter>().ToList();
                    foreach (var property in inInserts)
                    {
                        if (!string.IsNullOrWhiteSpace(property.Name) && !property.Name.Equals("Type Id") && !property.Name.Equals("Source Id") && !property.Name.Equals("Source Document Id"))
                            parameters.Add(property);
                    }
                }
                var extension = CustomRibbonCommandHandler.GetFileExtension(SourceFileName, "");
                var layerName = GetLayerName(modelItem);
               
                parameters.AddRange(PropertyFactory.GetIdentityProperties(objectUniqueId, layerName, SourceDocumentId, SourceFileName, extension,
                    objectName, assembleType));

                // The world transform is the item's own transform, then each ancestor's transform
                // except those of class file, then ModelTransform.
                Matrix3D geometryTransform = modelItem.Transform.ToMatrix3D();
                foreach (var ancestor in modelItem.Ancestors)
                {
                    if(!ancestor.ClassDisplayName.Equals("file", StringComparison.OrdinalIgnoreCase) && ancestor.Transform != null)
                        geometryTransform.Append(ancestor.Transform.ToMatrix3D());
                }
                geometryTransform.Append(ModelTransform);

                // An identity transform gets no offset and offsetApplied stays false. The flag is
                // passed to GetGeometry together with the offsets.
                var offsetApplied = false;
                if (!geometryTransform.IsIdentity)
                {
                    offsetApplied = true;
                    geometryTransform.OffsetX -= OffsetX;
                    geometryTransform.OffsetY -= OffsetY;
                    geometryTransform.OffsetZ -= OffsetZ;
                }
                // Matrix3D is a struct, so scaledTransform is a copy; scaling it leaves geometryTransform
                // untouched.
                var scaledTransform = geometryTransform;
                // Scaling also multiplies the translation. With Scale 3.28084, a translation X of
                // 100 and an OffsetX of 40 give 60, which becomes about 196.85.
                scaledTransform.Scale(new System.Windows.Media.Media3D.Vector3D(Scale, Scale, Scale));
                AssembleInstances.Add(new NavisworksObject
                {
                    Id = objectId,
                    Name = objectName,
                    IsType = false,
                    UniqueId = objectUniqueId,
                    TypeId = assembleTypeID,
                    TypeParameterNames = assembleType?.Parameters.Select(p => p.Name) ?? Array.Empty<string>(),
                    Parameters = parameters,
                    SourceDocumentId = SourceDocumentId,
                    GeometryId = geometryId,
                    GeometryTransform = scaledTransform,
                    Geometry = new Lazy<Mesh?>(() =>
                    {
                        // The mesh is only extracted when Geometry.Value is first read. The
                        // extractor receives the item's own transform, not geometryTransform, and
                        // the result is null when GeometryExtractor is null.
                        return GeometryExtractor?.GetGeometry(modelItem.GetGeometry3D(), modelItem.Transform.ToMatrix3D(), offsetApplied, OffsetX, OffsetY, OffsetZ,false, 1,null);
                    })
                });
            }
            else
            {
                //Check for child geometry modelitems and create an instances from them. These will allow you to share the family types between them.
                var childGeometry = GetGeometryModelItems(modelItem);
                var family = "";
                // The last ancestor of class family, in Ancestors order, gives the family name. An
                // empty name means no Family Name parameter is added.
                if (modelItem.ClassDisplayName.Equals("segment", StringComparison.InvariantCultureIgnoreCase))
                {
                    foreach (var ancestor in modelItem.Ancestors)
                    {
                        if (ancestor.ClassDisplayName.Equals("family",StringComparison.InvariantCultureIgnoreCase))
                        {
                            family = GenericSourceFile.CleanName(ancestor.DisplayName);
                        }
                    }

                }
                foreach (var childGeo in childGeometry)
                {
                   
                    // Segments keep the id, unique id and name drawn above for every child, so all
                    // objects from one segment share them. Other items draw a fresh id and take
                    // the child's name.
                    if (!modelItem.ClassDisplayName.Equals("segment", StringComparison.InvariantCultureIgnoreCase))
                    {
                        objectId = _objectIdGenerator.GenerateId();
                        objectUniqueId = $"{objectId:X}";
                        objectName = childGeo.GetItemName();
                    }

                    var parameters = new List<IParameter>();
                    foreach (var property in properties)
                    {
                        if(!string.IsNullOrWhiteSpace(property.Name) && !property.Name.Equals("Type Id") && !property.Name.Equals("Source Id") && !property.Name.Equals("Source Document Id"))
                            parameters.Add(property);
                    }

                    // The identity parameters are built by hand here rather than through
                    // GetIdentityProperties. Layer is read from the LcOaNode LcOaNodeLayer
                    // property of the parent item, not the child.
                    parameters.Add(new EditableParameter("Handle", objectUniqueId, ParameterType.Text, "", "Identity Data"));
                    parameters.Add(new EditableParameter("Layer", modelItem.GetPropertyValueString("LcOaNode", "LcOaNodeLayer"), ParameterType.Text, "", "Identity Data"));
                    parameters.Add(new EditableParameter("Name", objectName, ParameterType.Text, "", "Identity Data"));
                    parameters.Add(new EditableParameter("File Name", SourceFileName, ParameterType.Text,"", "Identity Data"));
                    parameters.Add(new EditableParameter("Source Document Id", SourceDocumentId, ParameterType.Number, "", "Identity Data"));

                    // Type Name and Unique Type Id are added only when a type was resolved for the
                    // item.
                    if (assembleType != null)
                    {
                        parameters.Add(new EditableParameter("Type Name", assembleType.Name, ParameterType.Text, "", "Identity Data"));
                        parameters.Add(new EditableParameter("Unique Type Id", assembleType.Id, ParameterType.Text));
                    }
                    if(!String.IsNullOrWhiteSpace(family))
                    {
                        parameters.Add(new EditableParameter("Family Name", family, ParameterType.Text));
                    }

                    var geometryId = childGeo.InstanceHashCode;
                    // The child's transform is built and offset the same way as on the geometry
                    // branch, but starting from the child's own transform and ancestors.
                    Matrix3D geometryTransform = childGeo.Transform.ToMatrix3D();
                    foreach (var ancestor in childGeo.Ancestors)
                    {
                        if (!ancestor.ClassDisplayName.Equals("file", StringComparison.OrdinalIgnoreCase) && ancestor.Transform !=null)
                            geometryTransform.Append(ancestor.Transform.ToMatrix3D());
                    }


                    geometryTransform.Append(ModelTransform);

                    var offsetApplied = false;
                    if (!geometryTransform.IsIdentity)
                    {
                        offsetApplied = true;
                        geometryTransform.OffsetX -= OffsetX;
                        geometryTransform.OffsetY -= OffsetY;
                        geometryTransform.OffsetZ -= OffsetZ;
                    }
                    var scaledTransform = geometryTransform;
                    scaledTransform.Scale(new System.Windows.Media.Media3D.Vector3D(Scale, Scale, Scale));

                    AssembleInstances.Add(new NavisworksObject
                    {
                        Id = objectId,
                        Name = objectName,
                        IsType = false,
                        UniqueId = objectUniqueId,
                        TypeId = assembleTypeID,
                        TypeParameterNames = assembleType?.Parameters.Select(p => p.Name) ?? Array.Empty<string>(),
                        Parameters = parameters,
                        SourceDocumentId = SourceDocumentId,
                        GeometryId = geometryId,
                        GeometryTransform = scaledTransform,
                        Geometry = new Lazy<Mesh?>(() =>
                        {
                            // Each child's mesh is extracted lazily, from the child's own geometry
                            // and transform.
                            return GeometryExtractor?.GetGeometry(childGeo.GetGeometry3D(), childGeo.Transform.ToMatrix3D(), offsetApplied, OffsetX, OffsetY, OffsetZ,false, 1, null);
                        })
                    });
                }
            }
            return AssembleInstances;
        }

        /// <summary>
        /// Searches visible children depth first. A child with geometry is collected and not
        /// descended into, a child without geometry is searched recursively, and a hidden child is
        /// skipped along with its whole subtree. The item itself is never included. For example, if
        /// item A has a hidden child B and a visible child C without geometry, and C holds geometry
        /// items D and E, the result is [D, E].
        /// </summary>
        private List<ModelItem> GetGeometryModelItems(ModelItem modelItem)
        {
            var geometryModelItems = new List<ModelItem>();
            foreach (var child in modelItem.Children.Where(c => !c.IsHidden))
            {
                if (child.HasGeometry)
                {
                    geometryModelItems.Add(child);
                }
                else
                {
                    var childGeometry = GetGeometryModelItems(child);
                    geometryModelItems.AddRange(childGeometry);
                }
            }
            return geometryModelItems;
        }

        /// <summary>
        /// Builds a fresh sequence on each call that excludes five property categories from
        /// instance parameters.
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
