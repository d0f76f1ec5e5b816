/*
 * Stores and reads links between projects and RFIs in two SQL tables: ProjectRfiJson keeps one
 * JSON payload per RFI link string, and ProjectRfi ties a project, version and source to that link
 * and to the JSON row's Id. Writes build a single multi-statement SQL batch as text, with text
 * values quoted through EscapeString, and send it over the shared connection in one call. Reads
 * use Dapper's untyped rows and copy the fields into domain objects. Each public operation has a
 * synchronous and an async form whose SQL is identical. Every failure is logged and rethrown
 * unchanged.
 */
using Assemble.Data.Interfaces;
using Assemble.Domain.Entities;
using Dapper;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Assemble.Public.Logging;
using ILogger = Microsoft.Extensions.Logging.ILogger;

namespace Assemble.Data.Repositories
{
    /// <summary>
    /// Repository for RFI operations.
    /// </summary>
    public class RfiRepository : IRfiRepository
    {
        /// <summary>
        /// One logger shared by all instances; each catch block writes to it before rethrowing with
        /// a bare throw, so callers still get the original exception and stack trace.
        /// </summary>
        private static readonly ILogger Logger = LoggerFactoryWrapper.GetCurrentClassLogger();

        /// <summary>
        /// Injected connection used by every method; this class never opens, closes or disposes it,
        /// so its lifetime belongs to the caller.
        /// </summary>
        private readonly IDbConnection _connection;
        public RfiRepository(IDbConnection connection)
        {
            _connection = connection;
        }
        /// <summary>
        /// Upserts the JSON row for each link, then adds a project link row if one is not already
        /// there, all within one SQL batch.
        /// </summary>
        public void SaveProjectRfiLinks(int projectId, List<ProjectRfiLink> rfiLinks)
        {
            StringBuilder sqlSb = new StringBuilder();

            // An empty list returns before any SQL is sent, so no database call happens at all. A
            // null list throws on Count.
            if (rfiLinks.Count == 0)
            {
                return;
            }

            // The variable is declared once for the whole batch, because T-SQL does not allow a
            // variable to be declared twice in one batch. Each item's statements reassign it.
            sqlSb.AppendLine("declare @jsonid int");
            
            for(int i = 0; i < rfiLinks.Count; i++)
            {
                // A null RfiLink becomes an empty string before escaping. RfiJSON is escaped
                // without that guard, so it must be non-null or Replace throws.
                string rfiLink = EscapeString(rfiLinks[i].RfiLink ?? string.Empty);
                // The select sets @jsonid to null when no row has this link, which clears the
                // previous item's Id. SCOPE_IDENTITY then gives the Id of the row just inserted.
                // The ProjectRfi insert is skipped when a row with the same project, source and
                // link exists. So if the same link and source appear twice in the list, the second
                // pass finds both rows and adds nothing. The insert is positional, with null as
                // the fourth value, so it depends on the table's column order.
                sqlSb.AppendLine($@"set @jsonid = (select Id from ProjectRfiJson where RfiLink = '{rfiLink}')

                                if @jsonid is null
                                begin
	                                insert into ProjectRfiJson values ('{rfiLink}', '{EscapeString(rfiLinks[i].RfiJSON)}')
	                                set @jsonid = SCOPE_IDENTITY()
                                end
                                begin
	                                update ProjectRfiJson set RfiJSON = '{EscapeString(rfiLinks[i].RfiJSON)}' where Id = @jsonid
                                end

                                if not exists(select ProjectId from ProjectRfi where ProjectId = {projectId} and SourceId = {rfiLinks[i].SourceId} and RfiLink = '{rfiLink}')
                                   insert ProjectRfi values ({projectId}, {rfiLinks[i].VersionId}, {rfiLinks[i].SourceId}, null, {rfiLinks[i].RfiId}, '{rfiLink}', @jsonid)");
            }

            try
            {
                // The whole batch is sent as one command. buffered: true drains any result rows,
                // since none are used here.
                _connection.Query(sqlSb.ToString(), buffered: true);
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "Failed to save RFI Links");
                throw;
            }
        }
        /// <summary>
        /// Async twin of SaveProjectRfiLinks, with the same empty-list return and the same
        /// generated batch.
        /// </summary>
        public async Task SaveProjectRfiLinksAsync(int projectId, List<ProjectRfiLink> rfiLinks)
        {
            StringBuilder sqlSb = new StringBuilder();

            if (rfiLinks.Count == 0)
            {
                return;
            }

            sqlSb.AppendLine("declare @jsonid int");

            for (int i = 0; i < rfiLinks.Count; i++)
            {
                string rfiLink = EscapeString(rfiLinks[i].RfiLink ?? string.Empty);
                sqlSb.AppendLine($@"set @jsonid = (select Id from ProjectRfiJson where RfiLink = '{rfiLink}')

                                if @jsonid is null
                                begin
	                                insert into ProjectRfiJson values ('{rfiLink}', '{EscapeString(rfiLinks[i].RfiJSON)}')
	                                set @jsonid = SCOPE_IDENTITY()
                                end
                                begin
	                                update ProjectRfiJson set RfiJSON = '{EscapeString(rfiLinks[i].RfiJSON)}' where Id = @jsonid
                                end

                                if not exists(select ProjectId from ProjectRfi where ProjectId = {projectId} and SourceId = {rfiLinks[i].SourceId} and RfiLink = '{rfiLink}')
                                   insert ProjectRfi values ({projectId}, {rfiLinks[i].VersionId}, {rfiLinks[i].SourceId}, null, {rfiLinks[i].RfiId}, '{rfiLink}', @jsonid)");
            }

            try
            {
                // Dapper's QueryAsync buffers by default, so this matches the synchronous call's
                // buffered: true.
                await _connection.QueryAsync(sqlSb.ToString());
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "Failed to save RFI Links");
                throw;
            }
        }
        /// <summary>
        /// Doubles each single quote so a value stays inside its SQL string literal. For example,
        /// it's becomes it''s. Only single quotes are changed, and a null argument throws.
        /// </summary>
        private string EscapeString(string text)
        {
            return text.Replace("'", "''");
        }
        /// <summary>
        /// Returns the project's links joined to their JSON payload, optionally limited to the
        /// given source ids.
        /// </summary>
        public List<ProjectRfiLink> LoadProjectRfiLinks(int projectId, List<string> sourceIds)
        {
            string sql = "";
            // A non-empty list filters by source. An empty list takes the other branch and returns
            // links from every source of the project. A null list throws here.
            if (sourceIds.Count > 0)
            {
                sql = $@"select ProjectId, VersionId, SourceId, SourceDocumentId, RfiId, A.RfiLink, B.RfiJSON 
                         from ProjectRfi A
	                     inner join ProjectRfiJson B on B.Id = A.RfiJSONId
                         where ProjectId = {projectId} and SourceId in @sourceIds";
            }
            else
            {
                sql = $@"select ProjectId, VersionId, SourceId, SourceDocumentId, RfiId, A.RfiLink, B.RfiJSON 
                         from ProjectRfi A
	                     inner join ProjectRfiJson B on B.Id = A.RfiJSONId
                         where ProjectId = {projectId}";

            }

            try
            {
                // Dapper expands the list bound to @sourceIds into one parameter per element for
                // the in clause. For example, two ids become two parameters.
                var links = _connection.Query(sql.ToString(), new { sourceIds }, buffered: true);
                List<ProjectRfiLink> results = new List<ProjectRfiLink>();
                foreach (var link in links)
                {
                    // ProjectId comes from the argument rather than the row; the where clause
                    // makes them equal. SourceDocumentId is selected but not copied into the
                    // result.
                    results.Add(new ProjectRfiLink
                    {
                        ProjectId = projectId,
                        VersionId = link.VersionId,
                        SourceId = link.SourceId,
                        RfiId = link.RfiId,
                        RfiLink = link.RfiLink,
                        RfiJSON = link.RfiJSON,
                    });
                }
                return results;
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "Failed to load RFI links");
                throw;
            }
        }
        /// <summary>
        /// Async twin of LoadProjectRfiLinks with the same branch on sourceIds and the same
        /// mapping.
        /// </summary>
        public async Task<List<ProjectRfiLink>> LoadProjectRfiLinksAsync(int projectId, List<string> sourceIds)
        {
            string sql = "";
            if (sourceIds.Count > 0)
            {
                sql = $@"select ProjectId, VersionId, SourceId, SourceDocumentId, RfiId, A.RfiLink, B.RfiJSON 
                         from ProjectRfi A
	                     inner join ProjectRfiJson B on B.Id = A.RfiJSONId
                         where ProjectId = {projectId} and SourceId in @sourceIds";
            }
            else
            {
                sql = $@"select ProjectId, VersionId, SourceId, SourceDocumentId, RfiId, A.RfiLink, B.RfiJSON 
                         from ProjectRfi A
	                     inner join ProjectRfiJson B on B.Id = A.RfiJSONId
                         where ProjectId = {projectId}";

            }

            try
            {
                // QueryAsync returns buffered dynamic rows, so the loop below reads from memory
                // rather than from an open reader.
                var links = await _connection.QueryAsync(sql.ToString(), new { sourceIds });
                List<ProjectRfiLink> results = new List<ProjectRfiLink>();
                foreach (var link in links)
                {
                    results.Add(new ProjectRfiLink
                    {
                        ProjectId = projectId,
                        VersionId = link.VersionId,
                        SourceId = link.SourceId,
                        RfiId = link.RfiId,
                        RfiLink = link.RfiLink,
                        RfiJSON = link.RfiJSON,
                    });
                }
                return results;
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "Failed to load RFI links");
                throw;
            }
        }
        /// <summary>
        /// Load all RFI meta data for a given project.
        /// </summary>
        /// <param name="projectId">Project ID to load.</param>
        /// <returns>List of unique Rfi ids with their Json ids belonging to the given project.</returns>
        public List<ProjectRfiMeta> LoadProjectRfisMeta(int projectId)
        {
            List<ProjectRfiMeta> data = new List<ProjectRfiMeta>();
            // distinct applies to the whole selected row, so the result holds one entry for each
            // distinct pair of RfiId and RfiJSONId in the project.
            string sql = $"select distinct(RfiId), RfiJSONId from ProjectRfi where ProjectId = {projectId}";

            try
            {
                var rows = _connection.Query(sql, buffered: true);
                // The count check only guards the loop; when there are no rows, the method returns
                // the empty list created above.
                if (rows.Count() > 0)
                {
                    foreach (var row in rows)
                    {
                        data.Add(new ProjectRfiMeta
                        {
                            RfiId = row.RfiId,
                            RfiJSONId = row.RfiJSONId,
                        });
                    }
                }
                return data;
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "Failed to load unique project RFIs");
                throw;
            }
        }
        /// <summary>
        /// Load all RFI meta data for a given project.
        /// </summary>
        /// <param name="projectId">Project ID to load.</param>
        /// <returns>List of unique Rfi ids with their Json ids belonging to the given project.</returns>
        public async Task<List<ProjectRfiMeta>> LoadProjectRfisMetaAsync(int projectId)
        {
            List<ProjectRfiMeta> data = new List<ProjectRfiMeta>();
            // Same query as the synchronous version; the only project filter is ProjectId.
            string sql = $"select distinct(RfiId), RfiJSONId from ProjectRfi where ProjectId = {projectId}";

            try
            {
                var rows = await _connection.QueryAsync(sql);
                if (rows.Count() > 0)
                {
                    foreach (var row in rows)
                    {
                        data.Add(new ProjectRfiMeta
                        {
                            RfiId = row.RfiId,
                            RfiJSONId = row.RfiJSONId,
                        });
                    }
                }
                return data;
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "Failed to load unique project RFIs");
                throw;
            }
        }
        /// <summary>
        /// Update rfi meta.
        /// </summary>
        /// <param name="projectId">Project id to update.</param>
        /// <param name="rfiMeta">Rfi meta data to update</param>
        public void UpdateProjectRfiMeta(int projectId, List<ProjectRfiMeta> rfiMeta)
        {
            // Builds one update per item, keyed only by the JSON row Id, so the projectId argument
            // does not appear in the SQL.
            StringBuilder sb = new StringBuilder();
            for(int i = 0; i < rfiMeta.Count; i++)
            {
                // The JSON text is escaped, and the Id is an integer written directly into the
                // statement. For example, the values 7 and a'b produce update ... set RfiJSON =
                // 'a''b' where Id = 7.
                sb.AppendLine($"update ProjectRfiJson set RfiJSON = '{EscapeString(rfiMeta[i].RfiJSON)}' where Id = {rfiMeta[i].RfiJSONId}");
            }

            try
            {
                _connection.Query(sb.ToString(), buffered: true);
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "Failed to update unique project RFIs");
                throw;
            }
        }
        /// <summary>
        /// Update rfi meta.
        /// </summary>
        /// <param name="projectId">Project id to update.</param>
        /// <param name="rfiMeta">Rfi meta data to update</param>
        public async Task UpdateProjectRfiMetaAsync(int projectId, List<ProjectRfiMeta> rfiMeta)
        {
            // Async twin of UpdateProjectRfiMeta; it builds the same statements.
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < rfiMeta.Count; i++)
            {
                sb.AppendLine($"update ProjectRfiJson set RfiJSON = '{EscapeString(rfiMeta[i].RfiJSON)}' where Id = {rfiMeta[i].RfiJSONId}");
            }

            try
            {
                await _connection.QueryAsync(sb.ToString());
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "Failed to update unique project RFIs");
                throw;
            }
        }
        /// <summary>
        /// Deletes ProjectRfi rows for each given link with one delete per item in a single batch.
        /// ProjectRfiJson rows are left in place.
        /// </summary>
        public void UnlinkRfis(int projectId, ProjectRfiUnlink rfiUnlink)
        {
            StringBuilder sqlSb = new StringBuilder();

            // When isAll is set, each delete also matches VersionId and SourceId, so only that
            // exact version and source row goes. Otherwise a delete matches project and link alone
            // and removes the link for every version and source.
            if (rfiUnlink.isAll)
            {
                for (int i = 0; i < rfiUnlink.rfiLinks.Count; i++)
                {
                    sqlSb.AppendLine($@"delete from ProjectRfi where ProjectId = {projectId} and VersionId = {rfiUnlink.rfiLinks[i].VersionId} and SourceId = {rfiUnlink.rfiLinks[i].SourceId} and RfiLink = '{EscapeString(rfiUnlink.rfiLinks[i].RfiLink)}'");
                }
            }
            else
            {
                // Each RfiLink is escaped but not null-coalesced here, unlike in the save path.
                for (int i = 0; i < rfiUnlink.rfiLinks.Count; i++)
                {
                    sqlSb.AppendLine($@"delete from ProjectRfi where ProjectId = {projectId} and RfiLink = '{EscapeString(rfiUnlink.rfiLinks[i].RfiLink)}'");
                }
            }

            try
            {
                _connection.Query(sqlSb.ToString(), buffered: true);
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "Failed to unlink project RFIs");
                throw;
            }
        }
        /// <summary>
        /// Async twin of UnlinkRfis with the same isAll branching.
        /// </summary>
        public async Task UnlinkRfisAsync(int projectId, ProjectRfiUnlink rfiUnlink)
        {
            StringBuilder sqlSb = new StringBuilder();

            if (rfiUnlink.isAll)
            {
                for (int i = 0; i < rfiUnlink.rfiLinks.Count; i++)
                {
                    sqlSb.AppendLine($@"delete from ProjectRfi where ProjectId = {projectId} and VersionId = {rfiUnlink.rfiLinks[i].VersionId} and SourceId = {rfiUnlink.rfiLinks[i].SourceId} and RfiLink = '{EscapeString(rfiUnlink.rfiLinks[i].RfiLink)}'");
                }
            }
            else
            {
                for (int i = 0; i < rfiUnlink.rfiLinks.Count; i++)
                {
                    sqlSb.AppendLine($@"delete from ProjectRfi where ProjectId = {projectId} and RfiLink = '{EscapeString(rfiUnlink.rfiLinks[i].RfiLink)}'");
                }
            }

            try
            {
                // An empty rfiLinks list leaves the builder empty, and that empty text is still
                // passed to the query.
                await _connection.QueryAsync(sqlSb.ToString());
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "Failed to unlink project RFIs");
                throw;
            }
        }
    }
}
