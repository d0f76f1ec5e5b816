/*
 * Exposes a container's parameters as a string-keyed dictionary of IParameter.
 */
using System.Collections.Generic;

namespace Assemble.Domain.Interfaces
{
    public interface IParameterContainer
    {
        IDictionary<string, IParameter> Parameters { get; }
    }
}
