/*
 * Reads parameters from a parameter container: lists the names it offers and fetches one parameter
 * by name.
 */
using System.Collections.Generic;

namespace Assemble.Domain.Interfaces
{
    public interface ICategoryHelper
    {
        IEnumerable<string> GetAvailableParameters(IParameterContainer pc);
        IParameter GetParameter(IParameterContainer pc, string parameterName);
    }
}
