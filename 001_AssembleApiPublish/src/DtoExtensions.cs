using Assemble.Wcf.Contracts;
using Assemble.Dto.Contracts;
using System.Linq;

namespace Assemble.Api.Publish
{
    /// <summary>
    /// Reads type details back from the parameters of an ObjectDto.
    /// </summary>
    public static class DtoExtensions
    {
        public static string TypeName(this ObjectDto obj)
        {
            // Only type entries carry a type name; other entries give null.
            if (!obj.IsType) return null;

            return obj.ParameterDtos.Values
                .FirstOrDefault(p => p.Name == "Name" && p.Type == Domain.Interfaces.ParameterType.Text)?.Value as
                string;
        }

        /// <summary>
        /// Returns -1 for entries that are not types or have no RevitId SourceId. The cast only
        /// works if the value is boxed as a long.
        /// </summary>
        public static long TypeId(this ObjectDto obj)
        {
            if (!obj.IsType) return -1;

            var typeSourceId =
                obj.ParameterDtos.Values.FirstOrDefault(p => p.Name == "SourceId" && p.Type == Domain.Interfaces.ParameterType.RevitId);

            return typeSourceId != null ? (long)typeSourceId.Value : -1;
        }
    }
}
