/*
 * Removes every parameter whose name matches any of the given regular expressions. A pattern can
 * match anywhere in the name unless it is anchored.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Assemble.Domain.Interfaces;

namespace Assemble.Publisher.AutoCAD.Wrappers.ParameterTransformation
{
    public class RegexDeleteParameterTransformer : IParameterTransformer
    {
        private readonly Regex[] _parameterRegularExpressions;

        public RegexDeleteParameterTransformer(params string[] parameterNames)
        {
            _parameterRegularExpressions = parameterNames.Select(p => new Regex(p, RegexOptions.Compiled)).ToArray();
        }

        public void Transform(ICollection<IParameter> parameters)
        {
            // Matches are copied to an array first, because removing items from the collection
            // while enumerating it would break the enumeration.
            var parametersToDelete = parameters.Where(p => _parameterRegularExpressions.Any(regex => regex.IsMatch(p.Name))).ToArray();
            foreach(var param in parametersToDelete)
            {
                parameters.Remove(param);
            }
        }
    }
}
