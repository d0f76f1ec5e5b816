/*
 * Reads and upserts project reference rows through one injected database connection, using Dapper
 * for parameter binding and row mapping. Lookups filter by project id and, optionally, by
 * reference type, and each sync method has an async twin that runs the same SQL. Saving goes
 * through a MERGE keyed on project id plus reference type, then writes the returned row id back
 * onto the caller's object. Batch lookups return serialized data keyed by project id.
 */
using System.Data;
using System.Diagnostics.CodeAnalysis;
using Assemble.Data.Core;
using Assemble.Data.Interfaces;
using Assemble.Public.Data.Projects;
using Dapper;

namespace Assemble.Data.Repositories;

public class ProjectReferenceRepository(IDbConnection connection) : DatabaseRepository(connection), IProjectReferenceRepository
{
    /// <summary>
    /// The inner join to Project means a project id with no Project row, or with no references,
    /// yields an empty sequence rather than an error.
    /// </summary>
    private const string GetByProject = @"
select pr.*
from dbo.ProjectReference pr
inner join dbo.Project p on p.Id = pr.ProjectId
where p.Id = @projectId
";

    private const string GetByProjectAndType = @"
select pr.*
from dbo.ProjectReference pr
inner join dbo.Project p on p.Id = pr.ProjectId
where p.Id = @projectId
and pr.ReferenceType = @type
";

    public IEnumerable<ProjectReference> Get(int projectId, string type)
    {
        return Connection.Query<ProjectReference>(GetByProjectAndType, new { projectId, type });
    }

    public async Task<IEnumerable<ProjectReference>> GetAsync(int projectId, string type)
    {
        return await Connection.QueryAsync<ProjectReference>(GetByProjectAndType, new { projectId, type });
    }

    public async Task<ProjectReference?> GetFirstAsync(int projectId, string type)
    {
        // Returns null when nothing matches. The query has no order by, so when several rows share
        // a project and type, which one comes first is up to the database.
        return await Connection.QueryFirstOrDefaultAsync<ProjectReference>(GetByProjectAndType, new { projectId, type });
    }

    public IEnumerable<ProjectReference> Get(int projectId)
    {
        return Connection.Query<ProjectReference>(GetByProject, new { projectId });
    }

    public async Task<IEnumerable<ProjectReference>> GetAsync(int projectId)
    {
        return await Connection.QueryAsync<ProjectReference>(GetByProject, new { projectId });
    }

    [SuppressMessage("ReSharper", "PossibleNullReferenceException")]
    [SuppressMessage("ReSharper", "AssignNullToNotNullAttribute")]
    public Dictionary<int, object?> GetSerializedData(IEnumerable<int> projectIds, string referenceType)
    {
        // Dapper expands the IN @projectIds list into one parameter per element, so a call with
        // ids 3 and 7 sends two parameters.
        var references = Connection.Query<dynamic>(@"
                select p.Id, pr.SerializedData
                from dbo.ProjectReference pr
                right join dbo.Project p on p.Id = pr.ProjectId
                where p.Id IN @projectIds AND pr.ReferenceType = @referenceType", new
        {
            projectIds, referenceType
        });

        // ToDictionary throws if the query returns the same project id twice. The cast to object?
        // keeps a null SerializedData value as a null entry.
        return references.ToDictionary(x => (int)x.Id, x => (object?)x.SerializedData);
    }

    [SuppressMessage("ReSharper", "PossibleNullReferenceException")]
    [SuppressMessage("ReSharper", "AssignNullToNotNullAttribute")]
    public async Task<Dictionary<int, object?>> GetSerializedDataAsync(IEnumerable<int> projectIds, string referenceType)
    {
        var references = await Connection.QueryAsync<dynamic>(@"
                select p.Id, pr.SerializedData
                from dbo.ProjectReference pr
                right join dbo.Project p on p.Id = pr.ProjectId
                where p.Id IN @projectIds AND pr.ReferenceType = @referenceType", new
        {
            projectIds, referenceType
        });

        return references.ToDictionary(x => (int)x.Id, x => (object?)x.SerializedData);
    }
    
    public void Save(ProjectReference reference)
    {
        // The MERGE matches on project id and reference type, so each pair has at most one row
        // written by this path. OUTPUT INSERTED.Id yields the row id on both the update and insert
        // branches, and ExecuteScalar reads that single value. SerializedData is stored as its
        // ToString form.
        reference.Id = Connection.ExecuteScalar<int>(MergeSql, new
        {
            projectId = reference.ProjectId,
            referenceType = reference.ReferenceType,
            serializedData = reference.SerializedData.ToString()
        });
    }

    public async Task SaveAsync(ProjectReference reference)
    {
        // Shares MergeSql with Save, so both paths upsert the same way.
        reference.Id = await Connection.ExecuteScalarAsync<int>(MergeSql, new
        {
            projectId = reference.ProjectId,
            referenceType = reference.ReferenceType,
            serializedData = reference.SerializedData.ToString()
        });
    }

    // ReSharper disable once StringLiteralTypo
    private const string MergeSql = @"
            MERGE INTO dbo.ProjectReference as Target
            USING (VALUES(@projectId, @referenceType, @serializedData)) as Source (ProjectId, ReferenceType, SerializedData)
            ON Target.ProjectId = Source.ProjectId and Target.ReferenceType = Source.ReferenceType
            WHEN MATCHED THEN
	            UPDATE SET 
		            Target.SerializedData = Source.SerializedData
            WHEN NOT MATCHED THEN
	            INSERT (ProjectId, ReferenceType, SerializedData) VALUES (Source.ProjectId, Source.ReferenceType, Source.SerializedData)
            OUTPUT INSERTED.Id;";
}
