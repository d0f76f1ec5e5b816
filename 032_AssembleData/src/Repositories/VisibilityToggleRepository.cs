/*
 * Works out, for one user, the effective visibility toggle for each definition and keeps the last
 * result in memory. One batched query returns the definitions, the user's own toggles stamped
 * Level 2 and the user-less toggles stamped Level 1. The merge prefers the user's toggle, then the
 * user-less one, and otherwise builds a Hardcoded toggle from the definition's own IsVisible.
 * ReadEffective and ReadEffectiveAsync share the cache fields and run the same merge. GetAllFlags
 * queries definitions on every call without the cache.
 */
using Assemble.Domain.BusinessObjects;
using Assemble.Domain.Interfaces;
using Assemble.Public.Data;
using Dapper;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Threading.Tasks;

namespace Assemble.Data.Repositories;

/// <summary>
/// The effective toggles are cached for the last userId passed; a call for another user reads
/// them again.
/// </summary>
public class VisibilityToggleRepository(IDbConnection connection) : IVisibilityToggleRepository
{
    /// <summary>
    /// The three result sets have to be read in this order: definitions, then user rows, then
    /// user-less rows. The constant Level column tells the two toggle sets apart once mapped.
    /// </summary>
    const string ReadAllSql = @"
            select
                Id,
                Name,
                IsVisible
            from VisibilityToggleDefinition

            select 
	            2 as [Level],
                Id,
                VisibilityToggleDefinitionId,
	            [IsVisible]
            from VisibilityToggle
                where UserId = @userId

            select 
	            1 as [Level],
                Id,
                VisibilityToggleDefinitionId,
	            [IsVisible]
            from VisibilityToggle
                where UserId is null";

    /// <summary>
    /// Shared by both read paths. The cache is filled on a miss and replaced only when a different
    /// userId is asked for, so repeated calls for one user return the same list without querying
    /// again.
    /// </summary>
    private List<IToggle>? _cached = null;
    private int? _cachedUserId = null;

    public IEnumerable<IToggle> ReadEffective(int userId)
    {
        // A null cache covers the first call, and the Id check covers a change of user. Calls for
        // users 3, 3 and 4 query twice.
        if (_cached == null || _cachedUserId != userId)
        {
            _cached = GetEffective(userId).ToList();
            _cachedUserId = userId;
        }

        return _cached;
    }

    public async Task<IEnumerable<IToggle>> ReadEffectiveAsync(int userId)
    {
        if (_cached == null || _cachedUserId != userId)
        {
            _cached = (await GetEffectiveAsync(userId)).ToList();
            _cachedUserId = userId;
        }

        return _cached;
    }

    /// <summary>
    /// Every definition, with the hardcoded level as its default strategy and its own visibility as seed.
    /// </summary>
    public IEnumerable<(string flag, string defaultStrategy, object seeds)> GetAllFlags() =>
        connection.Query<VisibilityToggleDefinition>("select Id, Name, IsVisible from VisibilityToggleDefinition")
            .Select(definition => (definition.Name, nameof(VisibilityToggleLevel.Hardcoded), (object)definition.IsVisible));

    /// <summary>
    /// Merges by definition Id. Definition 5 with a hidden user row and a visible user-less row
    /// ends hidden at Level 2. Definition 6 with only a user-less row takes that row. Definition 7
    /// with neither gets a new toggle with Id 0 and the definition's IsVisible.
    /// </summary>
    private IEnumerable<IToggle> GetEffective(int userId)
    {
        using var multi = connection.QueryMultiple(ReadAllSql, new { userId });

        var resultingToggles = new Dictionary<int, VisibilityToggle>();
        // Read(true) buffers each set fully before the reader moves on to the next result set.
        var definitions = multi.Read<VisibilityToggleDefinition>(true).ToDictionary(definition => definition.Id);

        foreach (var toggle in multi.Read<VisibilityToggle>(true))
        {
            // The indexer throws KeyNotFoundException when a toggle names a definition missing
            // from the first set, and Add throws if the user has two rows for one definition.
            toggle.Definition = definitions[toggle.VisibilityToggleDefinitionId];
            resultingToggles.Add(toggle.VisibilityToggleDefinitionId, toggle);
        }

        // Here, unlike the user loop, a second row for the same definition is skipped rather than
        // thrown, because ContainsKey guards the Add.
        foreach (var toggle in multi.Read<VisibilityToggle>(true))
        {
            // Do not override a User Level toggle with a Model Level toggle
            if (!resultingToggles.ContainsKey(toggle.VisibilityToggleDefinitionId))
            {
                toggle.Definition = definitions[toggle.VisibilityToggleDefinitionId];
                resultingToggles.Add(toggle.VisibilityToggleDefinitionId, toggle);
            }
        }

        // Fills in every definition still missing, so the result holds exactly one toggle per
        // definition.
        foreach (var definition in definitions.Values)
        {
            if (!resultingToggles.ContainsKey(definition.Id))
            {
                resultingToggles.Add(definition.Id, new VisibilityToggle
                {
                    VisibilityToggleDefinitionId = definition.Id,
                    Definition = definition,
                    Level = VisibilityToggleLevel.Hardcoded,
                    Id = 0,
                    IsVisible = definition.IsVisible
                });
            }
        }

        // Values come out in dictionary order, which is not guaranteed to follow definition Id.
        return resultingToggles.Values;
    }

    /// <summary>
    /// The same merge as GetEffective using Dapper's async reads, so a rule changed in one has to
    /// be changed in the other.
    /// </summary>
    private async Task<IEnumerable<IToggle>> GetEffectiveAsync(int userId)
    {
        using var multi = await connection.QueryMultipleAsync(ReadAllSql, new { userId });

        var resultingToggles = new Dictionary<int, VisibilityToggle>();
        var definitions = (await multi.ReadAsync<VisibilityToggleDefinition>(true)).ToDictionary(definition => definition.Id);

        foreach (var toggle in await multi.ReadAsync<VisibilityToggle>(true))
        {
            toggle.Definition = definitions[toggle.VisibilityToggleDefinitionId];
            resultingToggles.Add(toggle.VisibilityToggleDefinitionId, toggle);
        }

        // Each ReadAsync moves to the next result set, so the order of these loops has to match
        // ReadAllSql.
        foreach (var toggle in await multi.ReadAsync<VisibilityToggle>(true))
        {
            // Do not override a User Level toggle with a Model Level toggle
            if (!resultingToggles.ContainsKey(toggle.VisibilityToggleDefinitionId))
            {
                toggle.Definition = definitions[toggle.VisibilityToggleDefinitionId];
                resultingToggles.Add(toggle.VisibilityToggleDefinitionId, toggle);
            }
        }

        // Definitions without any toggle row get a synthesized Hardcoded toggle with Id 0, as in
        // the synchronous path.
        foreach (var definition in definitions.Values)
        {
            if (!resultingToggles.ContainsKey(definition.Id))
            {
                resultingToggles.Add(definition.Id, new VisibilityToggle
                {
                    VisibilityToggleDefinitionId = definition.Id,
                    Definition = definition,
                    Level = VisibilityToggleLevel.Hardcoded,
                    Id = 0,
                    IsVisible = definition.IsVisible
                });
            }
        }

        return resultingToggles.Values;
    }
}
