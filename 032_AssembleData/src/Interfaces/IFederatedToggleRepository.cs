/*
 * Reads the toggles effective for one user id, and lists flags as name, type and default value
 * tuples.
 */
using Assemble.Public.Data;

namespace Assemble.Data.Interfaces;

public interface IFederatedToggleRepository
{
    IEnumerable<IToggle> ReadEffective(int userId);
    Task<IEnumerable<IToggle>> ReadEffectiveAsync(int userId);
    IEnumerable<(string Name, string Type, object DefaultValue)> GetAllFlags();
}
