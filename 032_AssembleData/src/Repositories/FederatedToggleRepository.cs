/*
 * Merges the toggles from several toggle repositories into one set per user, matching names
 * without regard to case. Repositories are read in the order the injected sequence yields them,
 * and that order decides which toggle survives a name clash. Flag definitions come from the first
 * repository that supports listing them.
 */
using Assemble.Data.Interfaces;
using Assemble.Domain.Interfaces;
using Assemble.Public.Data;

namespace Assemble.Data.Repositories;

/// <summary>
/// Federates multiple IVisibilityToggleRepository implementations.
/// When two repositories provide a toggle with the same Name,
/// the one whose IsOn is true wins.
/// </summary>
public class FederatedToggleRepository : IFederatedToggleRepository
{
    private readonly IEnumerable<IVisibilityToggleRepository> _toggleRepositories;

    public FederatedToggleRepository(IEnumerable<IVisibilityToggleRepository> toggleRepositories)
    {
        _toggleRepositories = toggleRepositories;
    }

    public IEnumerable<IToggle> ReadEffective(int userId)
    {
        var dict = new Dictionary<string, IToggle>();

        foreach (var repo in _toggleRepositories)
        {
            foreach (var toggle in repo.ReadEffective(userId))
            {
                // The first toggle seen for a name is kept unless a later one is on, so among
                // several on toggles the last repository's wins; e.g. A gives off "Beta" and B
                // gives on "beta", so B's toggle is stored under "beta".
                if (!dict.ContainsKey(toggle.Name.ToLowerInvariant()) || toggle.IsOn)
                    dict[toggle.Name.ToLowerInvariant()] = toggle;
            }
        }

        return dict.Values;
    }

    public async Task<IEnumerable<IToggle>> ReadEffectiveAsync(int userId)
    {
        var dict = new Dictionary<string, IToggle>();

        foreach (var repo in _toggleRepositories)
        {
            // Repositories are awaited one at a time, keeping the same precedence as the
            // synchronous path.
            foreach (var toggle in await repo.ReadEffectiveAsync(userId))
            {
                if (!dict.ContainsKey(toggle.Name.ToLowerInvariant()) || toggle.IsOn)
                    dict[toggle.Name.ToLowerInvariant()] = toggle;
            }
        }

        return dict.Values;
    }

    public IEnumerable<(string Name, string Type, object DefaultValue)> GetAllFlags()
    {
        foreach (var repo in _toggleRepositories)
        {
            try
            {
                // The first repository whose call does not throw NotImplementedException supplies
                // all the flags; any other exception propagates.
                return repo.GetAllFlags();
            }
            catch (NotImplementedException)
            {
                // Try the next repository if this one doesn't implement GetAllFlags
            }
        }
        // Reached when there are no repositories or every one throws NotImplementedException.
        return Enumerable.Empty<(string Name, string Type, object DefaultValue)>();
    }
}
