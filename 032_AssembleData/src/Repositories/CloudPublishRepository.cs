/*
 * Tracks published-model origins and per-project webhooks in the CloudPublishModel and
 * CloudPublishWebhook tables using hand-written Dapper SQL on the inherited connection. Model rows
 * are matched by project, model and a base URN, the URN text before its first '?', so URNs that
 * differ only in their query part share a row. Saves run an update and insert only when @@rowcount
 * shows no row changed, giving an upsert in one batch. UpdateModelOrigin later sets the remote and
 * lineage URNs on every row of the project with that base URN.
 */
using System;
using System.Data;
using System.Threading.Tasks;
using Assemble.Data.Interfaces;
using Assemble.Domain.Entities;
using Dapper;
using MicroOrm.Dapper.Repositories;

namespace Assemble.Data.Repositories;

public class CloudPublishRepository : DapperRepository<CloudPublishModel>, ICloudPublishRepository
{
    public CloudPublishRepository(IDbConnection connection) : base(connection)
    {
    }

    public async Task SaveModelOrigin(int projectId, int modelId, string publishedUrn)
    {
        var baseUrn = BaseUrn(publishedUrn);

        // For "abc?v=2" the row is matched on base "abc"; a new row starts with the published URN
        // as both its latest published and latest remote URN.
        var sql = @"update CloudPublishModel SET LatestPublishedUrn = @publishedUrn where ProjectId = @projectId and BaseUrn = @baseUrn and ModelId = @modelId
                        if @@rowcount = 0
                            insert into CloudPublishModel (ProjectId, ModelId, BaseUrn, LatestPublishedUrn, LatestRemoteUrn) 
                                values (@projectId, @modelId, @baseUrn, @publishedUrn, @publishedUrn)";

        await Connection.ExecuteAsync(sql, new
        {
            projectId,
            modelId,
            baseUrn,
            publishedUrn
        });
    }

    public CloudPublishModel GetModelOrigin(int modelId)
    {
        var sql = "select * from CloudPublishModel where ModelId = @modelId";

        // Without ORDER BY, if several projects hold rows for this model, which row comes first is
        // not defined; null when none exist.
        return Connection.Query<CloudPublishModel>(sql, new
        {
            modelId
        }).FirstOrDefault();
    }

    public async Task UpdateModelOrigin(int projectId, string latestRemoteUrn, string lineageUrn)
    {
        // The base of the remote URN selects the row, so "abc?v=3" updates a row saved from
        // "abc?v=2".
        var baseUrn = BaseUrn(latestRemoteUrn);

        // Not limited by ModelId, so every model row in the project sharing that base URN is
        // updated.
        var sql = "update CloudPublishModel set LatestRemoteUrn = @latestRemoteUrn, LineageUrn = @lineageUrn where ProjectId = @projectId and BaseUrn = @baseUrn";

        await Connection.ExecuteAsync(sql, new
        {
            baseUrn,
            projectId,
            latestRemoteUrn,
            lineageUrn
        });
    }

    public async Task DeleteModelOrigin(int modelId)
    {
        var sql = "delete from CloudPublishModel where ModelId = @modelId";
        
        await Connection.ExecuteAsync(sql, new
        {
            modelId
        });
    }

    public async Task SaveWebhook(int projectId, string webhookId, string location)
    {
        // Keeps at most one webhook row per project by updating in place before falling back to an
        // insert.
        var sql = @"update CloudPublishWebhook SET WebhookId = @webhookId, Location = @location where ProjectId = @projectId
                        if @@rowcount = 0
                            insert into CloudPublishWebhook (ProjectId, WebhookId, Location) values (@projectId, @webhookId, @location)";

        await Connection.ExecuteAsync(sql, new
        {
            projectId,
            webhookId,
            location
        });
    }

    public CloudPublishWebhook GetWebhook(int projectId)
    {
        var sql = "select * from CloudPublishWebhook where ProjectId = @projectId";

        // Returns null when the project has no webhook row.
        return Connection.Query<CloudPublishWebhook>(sql, new
        {
            projectId
        }).FirstOrDefault();
    }

    public async Task DeleteWebhook(int projectId)
    {
        var sql = "delete from CloudPublishWebhook where ProjectId = @projectId";

        await Connection.ExecuteAsync(sql, new
        {
            projectId
        });
    }

    /// <summary>
    /// Takes the text before the first '?'; for "abc?v=2" it returns "abc", and a URN with no '?'
    /// is returned whole.
    /// </summary>
    private static string BaseUrn(string urn)
    {
        var index = urn.IndexOf('?');
        return index < 0 ? urn : urn.Substring(0, index);
    }
}
