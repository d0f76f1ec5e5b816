using System.Collections.Generic;
using System.Linq;
using Assemble.Domain.Interfaces;
using Assemble.Dto.Contracts;
using Assemble.Dto.Contracts.Interfaces;

namespace Assemble.Publisher.Common.Mappers
{
    /// <summary>
    /// Maps an object's parameters, its own then the additional ones, to DTOs keyed by name. A
    /// later parameter of the same name from another source parameter type is keyed
    /// "Name (SourceParameterType)", the form the sync matches keys on; one from the same source
    /// type is dropped. Parameters named in TypeParameterNames are marked as inherited from the type.
    /// </summary>
    public class ParameterMapper
    {
        public Dictionary<string, ParameterDto> Map(IObject @object)
        {
            var result = new Dictionary<string, ParameterDto>();
            var typeParameterNames = new HashSet<string>(@object.TypeParameterNames ?? Enumerable.Empty<string>());
            var parameters = (@object.Parameters ?? Enumerable.Empty<IParameter>()).Concat(@object.AdditionalParameters ?? Enumerable.Empty<IParameter>());
            foreach (var parameter in parameters.Where(p => p != null))
            {
                var key = parameter.Name;
                if (result.TryGetValue(key, out var existing))
                {
                    key = $"{parameter.Name} ({parameter.SourceParameterType})";
                    if (existing.SourceParameterType == parameter.SourceParameterType || result.ContainsKey(key))
                    {
                        continue;
                    }
                }

                result[key] = new ParameterDto
                {
                    Key = key,
                    Name = parameter.Name,
                    Value = parameter.Value,
                    UnitType = parameter.UnitType,
                    EnumId = parameter.EnumId,
                    Type = parameter.Type,
                    IsCustom = parameter.IsCustom,
                    IsAssemble = parameter.IsAssemble,
                    IsReadOnly = parameter.IsReadOnly,
                    InheritedFromType = parameter.InheritedFromType || typeParameterNames.Contains(parameter.Name),
                    SourceParameterType = parameter.SourceParameterType,
                    SourceParameterGroup = parameter.SourceParameterGroup,
                    SourceStorageType = parameter.SourceStorageType,
                    ReferencedCategory = parameter.ReferencedCategory
                };
            }
            return result;
        }
    }
}
