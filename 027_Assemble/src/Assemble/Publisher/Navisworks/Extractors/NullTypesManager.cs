/*
 * Builds and caches placeholder type objects keyed by type name. It takes their ids from the top
 * of the long range and registers them with the instance id generator, so generated instance ids
 * cannot collide with them. Also holds a model item filter that accepts only the direct children
 * of one target item.
 */
namespace Assemble.Publisher.Navisworks.Extractors
{
    using System.Collections.Generic;
    using Assemble.Domain.Interfaces;
    using Assemble.Publisher.Common.Publishing;
    using Assemble.Publisher.Navisworks.Document;
    using Assemble.Wcf.Contracts.Interfaces;
    using Autodesk.Navisworks.Api;
    using ModelItem = Autodesk.Navisworks.Api.ModelItem;

    internal class NullTypesManager
    {
        private readonly Dictionary<string, IObject> _assembleTypes = new Dictionary<string, IObject>();

        public bool TryGetType(string typeName, out IObject assembleType)
        {
            return _assembleTypes.TryGetValue(typeName, out assembleType);
        }

        public IObject CreateType(string typeName, long sourceDocumentId, IEnumerable<IParameter> typeProperties, IdGenerator instanceIdGenerator)
        {
            // Type ids count down from long.MaxValue: the first type gets long.MaxValue and the
            // second gets long.MaxValue - 1. If that id is already registered, a generated id is
            // used instead.
            long id = long.MaxValue - _assembleTypes.Count;
            if (instanceIdGenerator.RegisterId(id) == false)
            {
                id = instanceIdGenerator.GenerateId();
            }

            var properties = new List<IParameter>()
            {
                new EditableParameter("Source Document Id", sourceDocumentId, ParameterType.Integer)
            };
            properties.AddRange(typeProperties);

            var type = new NavisworksObject
            {
                Id = id,
                Name = typeName,
                UniqueId = id.ToString(),
                TypeId = id,
                IsType = true,
                IsNullType = true,
                Parameters = properties,
                SourceDocumentId = sourceDocumentId,
            };

            // A later call with the same name replaces the cached entry.
            _assembleTypes[typeName] = type;
            return type;
        }
    }

    public class ChildOnlyFilter : IModelItemFilter
    {
        ModelItem targetItem;
        bool isAutoCAD;

        public ChildOnlyFilter(ModelItem target, bool AutoCAD=false)
        {
            targetItem = target;
            isAutoCAD = AutoCAD;
        }

        public bool Accept(ModelItem modelItem)
        {
            // In AutoCAD mode a direct child is accepted only when its lowercased class display
            // name appears in AutoCadSourceFile.GeometryItemsToSkip.
            if(modelItem?.Parent == targetItem)
            {
                if (!isAutoCAD)
                    return true;
                if (AutoCadSourceFile.GeometryItemsToSkip.Contains(modelItem.ClassDisplayName.ToLowerInvariant()))
                    return true;
            }
            return false;
        }
    }
}
