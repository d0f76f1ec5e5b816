/*
 * Stores and reads document attachment rows in the ProjectDocuments table, and a per-project
 * metadata string in a mapping table, through Dapper on one injected connection. Each method first
 * builds its SQL text, binding lists and strings as Dapper parameters, then makes a single Query
 * or QueryAsync call. Attachment rows travel as string arrays: callers pass seven values per row
 * to add, and loads return eight values per row with the project id first. Most methods log and
 * swallow database errors, and the loads then return null or "{}", while the detach methods let
 * exceptions reach the caller.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using Assemble.Data.Interfaces;
using Assemble.Public.Logging;
using Dapper;
using Microsoft.Extensions.Logging;
using ILogger = Microsoft.Extensions.Logging.ILogger;

namespace Assemble.Data.Repositories
{
    public class DocumentsRepository : IDocumentsRepository
    {
        /// <summary>
        /// Static, so every repository instance writes to the same class logger.
        /// </summary>
        private static readonly ILogger Logger = LoggerFactoryWrapper.GetCurrentClassLogger();
        /// <summary>
        /// Every method runs on this one connection; nothing here opens, closes or disposes it.
        /// </summary>
        private readonly IDbConnection _connection;

        public DocumentsRepository(IDbConnection connection)
        {
            _connection = connection;
        }

        /// <summary>
        /// Batches one insert per attachment into a single SQL text. Each insert takes seven named
        /// parameters filled from that array's first seven entries, so two attachments produce
        /// p0_0..p0_6 and p1_0..p1_6. The project id is written into each statement as the first
        /// column value. Null entries are stored as empty strings. An array shorter than seven
        /// throws IndexOutOfRangeException while the parameters are built, outside the try block,
        /// so that exception reaches the caller.
        /// </summary>
        public void AddBimDocumentAttachments(int projectid, List<string[]> attachments)
        {
            var sqlQuery = new System.Text.StringBuilder();
            var parameters = new DynamicParameters();
            for (int i = 0; i < attachments.Count; i++)
            {
                sqlQuery.AppendLine($"insert into ProjectDocuments values ({projectid}, @p{i}_0, @p{i}_1, @p{i}_2, @p{i}_3, @p{i}_4, @p{i}_5, @p{i}_6);");
                for (int j = 0; j < 7; j++)
                {
                    parameters.Add($"p{i}_{j}", attachments[i][j] ?? string.Empty);
                }
            }

            try
            {
                // Any database failure is logged and swallowed, so callers get no signal that the
                // rows were not saved.
                _connection.Query(sqlQuery.ToString(), parameters);
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "Failed to save BIM documents.");
            }
        }
        /// <summary>
        /// Builds the same batch as AddBimDocumentAttachments and awaits it, with the same null
        /// handling and the same logged, swallowed failures.
        /// </summary>
        public async Task AddBimDocumentAttachmentsAsync(int projectid, List<string[]> attachments)
        {
            var sqlQuery = new System.Text.StringBuilder();
            var parameters = new DynamicParameters();
            for (int i = 0; i < attachments.Count; i++)
            {
                sqlQuery.AppendLine($"insert into ProjectDocuments values ({projectid}, @p{i}_0, @p{i}_1, @p{i}_2, @p{i}_3, @p{i}_4, @p{i}_5, @p{i}_6);");
                for (int j = 0; j < 7; j++)
                {
                    parameters.Add($"p{i}_{j}", attachments[i][j] ?? string.Empty);
                }
            }

            try
            {
                await _connection.QueryAsync(sqlQuery.ToString(), parameters);
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "Failed to save BIM documents.");
            }
        }

        /// <summary>
        /// With source ids, one delete per source id is appended, each limited to that source and
        /// to the doc ids. With no source ids, a single delete removes those doc ids across every
        /// source in the project. Dapper expands docids into an IN list. For example, sourceids [3,
        /// 5] and docids ["a"] give two deletes, one for source 3 and one for source 5, each
        /// matching doc "a".
        /// </summary>
        public void DetachBimDocument(int projectId, List<int> sourceids, List<string> docids)
        {
            var sqlQuery = new System.Text.StringBuilder();
            if (sourceids.Count > 0)
            {
                for (int i = 0; i < sourceids.Count; i++)
                {
                    sqlQuery.AppendLine($"delete from ProjectDocuments where project_id = {projectId} and source_id = {sourceids[i]} and doc_id in @docids;");
                }
            }
            else
            {
                sqlQuery.AppendLine($"delete from ProjectDocuments where project_id = {projectId} and doc_id in @docids");
            }
            try
            {
                // Unlike the add and load methods, errors are rethrown to the caller unchanged.
                _connection.Query(sqlQuery.ToString(), new { docids });
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Awaited form of DetachBimDocument, with the same choice of statements and the same
        /// rethrow on failure.
        /// </summary>
        public async Task DetachBimDocumentAsync(int projectId, List<int> sourceids, List<string> docids)
        {
            var sqlQuery = new System.Text.StringBuilder();
            if (sourceids.Count > 0)
            {
                for (int i = 0; i < sourceids.Count; i++)
                {
                    sqlQuery.AppendLine($"delete from ProjectDocuments where project_id = {projectId} and source_id = {sourceids[i]} and doc_id in @docids;");
                }
            }
            else
            {
                sqlQuery.AppendLine($"delete from ProjectDocuments where project_id = {projectId} and doc_id in @docids");
            }
            try
            {
                await _connection.QueryAsync(sqlQuery.ToString(), new { docids });
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Loads distinct attachment rows for the project, narrowed to the given source ids when
        /// any are passed; an empty list returns all of the project's rows. Each row becomes an
        /// eight-string array in the select's column order, so index 2 is source_id, index 4 is
        /// doc_id and index 7 is doc_urn. Null columns become empty strings through interpolation.
        /// </summary>
        public List<string[]> LoadBimDocumentAttachments(int projectid, List<string> instances)
        {
            string sqlQuery = "";
            if (instances.Count > 0)
            {
                sqlQuery = $"select distinct project_id, version_id, source_id, source_document_id, doc_id, doc_name, doc_thumbnail, doc_urn from ProjectDocuments where project_id = {projectid} and source_id in @instances";
            }
            else
            {
                sqlQuery = $"select distinct project_id, version_id, source_id, source_document_id, doc_id, doc_name, doc_thumbnail, doc_urn from ProjectDocuments where project_id = {projectid}";
            }

            try
            {
                var fileList = _connection.Query(sqlQuery.ToString(), new { instances });
                var attachmentList = new List<string[]>();
                foreach (dynamic res in fileList)
                {
                    attachmentList.Add(new string[] { $"{res.project_id}", $"{res.version_id}", $"{res.source_id}", $"{res.source_document_id}", $"{res.doc_id}", $"{res.doc_name}", $"{res.doc_thumbnail}", $"{res.doc_urn}" });
                }
                return attachmentList;
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "Failed to load BIM documents.");
                // Returns null rather than an empty list, so callers can tell a failed load from a
                // project with no attachments.
                return null;
            }
        }
        /// <summary>
        /// Awaited form of LoadBimDocumentAttachments, with the same filter choice, row shape and
        /// null result on failure.
        /// </summary>
        public async Task<List<string[]>> LoadBimDocumentAttachmentsAsync(int projectid, List<string> instances)
        {
            string sqlQuery = "";
            if (instances.Count > 0)
            {
                sqlQuery = $"select distinct project_id, version_id, source_id, source_document_id, doc_id, doc_name, doc_thumbnail, doc_urn from ProjectDocuments where project_id = {projectid} and source_id in @instances";
            }
            else
            {
                sqlQuery = $"select distinct project_id, version_id, source_id, source_document_id, doc_id, doc_name, doc_thumbnail, doc_urn from ProjectDocuments where project_id = {projectid}";
            }
            try
            {
                var fileList = await _connection.QueryAsync(sqlQuery.ToString(), new { instances });
                var attachmentList = new List<string[]>();
                foreach (dynamic res in fileList)
                {
                    attachmentList.Add(new string[] { $"{res.project_id}", $"{res.version_id}", $"{res.source_id}", $"{res.source_document_id}", $"{res.doc_id}", $"{res.doc_name}", $"{res.doc_thumbnail}", $"{res.doc_urn}" });
                }
                return attachmentList;
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "Failed to load BIM documents.");
                return null;
            }
        }

        /// <summary>
        /// Upserts in one statement: if a row for the project exists, its Metadata is updated;
        /// otherwise a row is inserted with the project id, null in the second column and the
        /// metadata third. A null metadata is stored as an empty string. Failures are logged and
        /// swallowed.
        /// </summary>
        public void SaveProjectMapping(int projectId, string mapMetadata)
        {
            string sqlQuery = $@"if exists(select ProjectId from ProjectKenestoMap where ProjectId = {projectId})
                            update ProjectKenestoMap set Metadata = @mapMetadata where ProjectId = {projectId}
                        else
                            insert into ProjectKenestoMap values ({projectId}, null, @mapMetadata)";

            try
            {
                _connection.Query(sqlQuery, new { mapMetadata = mapMetadata ?? string.Empty });
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "Failed to save project documents mapping.");
            }
        }

        public string LoadProjectMapping(int projectId)
        {
            string sqlQuery = $@"select Metadata from ProjectKenestoMap where ProjectId = {projectId}";

            try
            {
                // A missing row or an error yields "{}". When a row exists, the first row's
                // Metadata is returned as stored, so a null Metadata column comes back as null.
                var results = _connection.Query(sqlQuery);
                if (results.Count() > 0)
                    return results.First().Metadata;
                else
                    return "{}";

            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "Failed to load project documents mapping.");
                return "{}";
            }
        }
        /// <summary>
        /// Awaited form of LoadProjectMapping, with the same "{}" result for a missing row or an
        /// error.
        /// </summary>
        public async Task<string> LoadProjectMappingAsync(int projectId)
        {
            string sqlQuery = $@"select Metadata from ProjectKenestoMap where ProjectId = {projectId}";

            try
            {
                var results = await _connection.QueryAsync(sqlQuery);
                if (results.Count() > 0)
                    return results.First().Metadata;
                else
                    return "{}";

            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "Failed to load project documents mapping.");
                return "{}";
            }
        }
    }
}
