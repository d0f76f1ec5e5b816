/*
 * Exposes the parameters of any object that carries them.
 */
using Assemble.Domain.Interfaces;
using System.Collections.Generic;

namespace Assemble.Dto.Contracts.Interfaces
{
    public interface IHasParameters
    {
        IEnumerable<IParameter> Parameters { get; }
    }
}
