/*
 * Keeps one type object per type name, built with a Source Document Id parameter followed by the
 * given type properties. Type ids count down from long.MaxValue by the number of types held, so
 * the third type gets long.MaxValue - 2. Each id is registered with the instance id generator, and
 * an id that is already taken is replaced by a generated one.
 */
using Assemble.Domain.Interfaces;
using Assemble.Dto.Contracts.Interfaces;
using Assemble.Publisher.Common.Publishing;
using Assemble.Publisher.Navisworks.Document;
using System.Collections.Generic;

namespace Assemble.Publisher.Navisworks.Extractors;

internal class NullTypesManager
{
    private readonly Dictionary<string, IObject> _assembleTypes = new();

    public bool TryGetType(string typeName, out IObject assembleType)
    {
        return _assembleTypes.TryGetValue(typeName, out assembleType);
    }

    public IObject CreateType(string typeName, long sourceDocumentId, IEnumerable<IParameter> typeProperties, IdGenerator instanceIdGenerator)
    {
        var typeId = long.MaxValue - _assembleTypes.Count;
        if (!instanceIdGenerator.RegisterId(typeId))
        {
            typeId = instanceIdGenerator.GenerateId();
        }

        var parameters = new List<IParameter>
        {
            new EditableParameter("Source Document Id", sourceDocumentId)
        };
        parameters.AddRange(typeProperties);

        var assembleType = new NavisworksObject
        {
            Id = typeId,
            Name = typeName,
            UniqueId = typeId.ToString(),
            TypeId = typeId,
            IsType = true,
            IsNullType = true,
            Parameters = parameters,
            SourceDocumentId = sourceDocumentId,
        };

        // A repeated name replaces the earlier cached type.
        _assembleTypes[typeName] = assembleType;
        return assembleType;
    }
}
