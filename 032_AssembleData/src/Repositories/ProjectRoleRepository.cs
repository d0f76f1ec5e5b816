/*
 * Checks whether a user holds any of a given set of role names on the project that owns a target
 * resource. UserHasAccess picks one SQL text per resource kind through ResourceQuery and runs it
 * as a single scalar query. Each query joins UserRole to Role, filtered by the role names. It then
 * walks from the resource to its owning project, so access is always granted at project level. The
 * result is 1 when at least one matching row exists and 0 otherwise, which is read back as a bool.
 */
using Assemble.Data.Interfaces;
using Dapper;
using System.Data;
using Assemble.Public.Data;

namespace Assemble.Data.Repositories;

public class ProjectRoleRepository : IProjectRoleRepository
{
    private readonly IDbConnection _connection;
    /// <summary>
    /// Here the id is matched directly against ur.ProjectId. The count always yields one row, even
    /// when nothing matches, so the scalar comes back as 0 rather than null.
    /// </summary>
    private const string ProjectQuery = @"
            select case when count(ur.ProjectId) > 0 then 1 else 0 end
            from UserRole ur
            inner join Role r
                on ur.RoleId = r.Id
                and r.Name in @roleNames
            where ur.ProjectId = @id
                and ur.UserId = @userId";
    /// <summary>
    /// A model id is resolved to its project through Model.ProjectId before the user's roles are
    /// checked.
    /// </summary>
    private const string ModelQuery = @"
            select case when count(ur.ProjectId) > 0 then 1 else 0 end
            from UserRole ur
            inner join Role r
                on ur.RoleId = r.Id
                and r.Name in @roleNames
            inner join Model m
                on m.ProjectId = ur.ProjectId
            where m.Id = @id
                and ur.UserId = @userId";
    /// <summary>
    /// This is a two-step chain: ModelVersion to Model, then Model.ProjectId to the user's project
    /// role.
    /// </summary>
    private const string ModelVersionQuery = @"
            select case when count(ur.ProjectId) > 0 then 1 else 0 end
            from UserRole ur
            inner join Role r
                on ur.RoleId = r.Id
                and r.Name in @roleNames
            inner join Model m
                on m.ProjectId = ur.ProjectId
            inner join ModelVersion mv
                on mv.ModelId = m.Id
            where mv.Id = @id
                and ur.UserId = @userId";
    /// <summary>
    /// A federated view grants access through its own ProjectId column.
    /// </summary>
    private const string FederatedViewQuery = @"
            select case when count(ur.ProjectId) > 0 then 1 else 0 end
            from UserRole ur
            inner join Role r
                on ur.RoleId = r.Id
                and r.Name in @roleNames
			inner join FederatedView fv
				on fv.ProjectId = ur.ProjectId
            where fv.Id = @id
                and ur.UserId = @userId";
    /// <summary>
    /// LegacyView is served from the TakeoffView table, matched on its ProjectId.
    /// </summary>
    private const string LegacyViewQuery = @"
            select case when count(ur.ProjectId) > 0 then 1 else 0 end
            from UserRole ur
            inner join Role r
                on ur.RoleId = r.Id
                and r.Name in @roleNames
			inner join TakeoffView tv
				on tv.ProjectId = ur.ProjectId
            where tv.Id = @id
                and ur.UserId = @userId";

    public ProjectRoleRepository(IDbConnection connection)
    {
        _connection = connection;
    }

    /// <summary>
    /// Dapper expands the roles list into the IN list. For example, roles ["Admin", "Editor"] with
    /// userId 7 returns true if user 7 holds either role on the resource's project. Id is passed as
    /// a string and compared by the database against the integer-looking Id columns.
    /// </summary>
    public async Task<bool> UserHasAccess(TargetResource target, List<string> roles, string id, int userId)
    {
        return await _connection.ExecuteScalarAsync<bool>(ResourceQuery(target), new { roleNames = roles, id, userId });
    }

    /// <summary>
    /// An enum value without a case here throws NotImplementedException, so adding a TargetResource
    /// member needs a matching query.
    /// </summary>
    private string ResourceQuery(TargetResource target)
    {
        return target switch
        {
            TargetResource.Project => ProjectQuery,
            TargetResource.Model => ModelQuery,
            TargetResource.ModelVersion => ModelVersionQuery,
            TargetResource.FederatedView => FederatedViewQuery,
            TargetResource.LegacyView => LegacyViewQuery,
            _ => throw new NotImplementedException($"No query specified for target resource type '{target}'.")
        };
    }

}
