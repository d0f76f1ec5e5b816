/*
 * Extension methods read type metadata from an ObjectDto's parameters. A non-type object gets a
 * sentinel. For a type object, the first parameter with the expected name and parameter type
 * supplies the value.
 */
using Assemble.Wcf.Contracts;
using System.Linq;
using Assemble.Domain.Interfaces;

namespace Assemble.Api.Publish;

public static class DtoExtensions
{
    /// <summary>
    /// Returns null if the object is not a type, has no string TypeName parameter, or that
    /// parameter's value is not a string.
    /// </summary>
    public static string? TypeName(this ObjectDto obj)
    {
        if (!obj.IsType)
        {
            return null;
        }

        var typeNameParameter = obj
            .ParameterDtos
            .Values
            .FirstOrDefault(p => p is { Name: "TypeName", Type: ParameterType.String });

        return typeNameParameter?.Value as string;
    }

    public static long TypeId(this ObjectDto obj)
    {
        if (!obj.IsType)
        {
            return -1;
        }

        var typeIdParameter = obj
            .ParameterDtos
            .Values
            .FirstOrDefault(p => p is { Name: "SourceId", Type: ParameterType.Long });

        if (typeIdParameter != null)
        {
            return (long)typeIdParameter.Value;
        }

        // Returns -1 for a non-type object and for a type object with no long SourceId parameter.
        return -1;
    }
}
