/*
 * Reads the toggles in effect for a user id, either synchronously or as a Task. It also lists
 * every flag as a tuple of flag name, default strategy and a seeds value.
 */
using Assemble.Public.Data;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Assemble.Domain.Interfaces
{
#pragma warning disable GAA0002 // Domain interface declares an async method without a CancellationToken parameter. The repository implementation should expose a CancellationToken-accepting overload (GAA_GUIDE.md §4.2 / §5).
    public interface IVisibilityToggleRepository
    {

        IEnumerable<IToggle> ReadEffective(int userId);
        Task<IEnumerable<IToggle>> ReadEffectiveAsync(int userId);

        /// <summary>
        /// seeds is typed as object, so callers must cast it to the type the implementation
        /// returns.
        /// </summary>
        IEnumerable<(string flag, string defaultStrategy, object seeds)> GetAllFlags();
    }
#pragma warning restore GAA0002
}
