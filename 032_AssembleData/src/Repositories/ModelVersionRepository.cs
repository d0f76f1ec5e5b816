/*
 * Reads, updates, inserts and deletes model version rows with Dapper over one injected connection.
 * Every read builds a WHERE text in GetWhereClause and passes it to QueryModelVersions or its
 * async twin, which join each version to its model and project and check INFORMATION_SCHEMA for
 * the version's catalog tables. Insert draws the version number from a sequence kept per model and
 * names the schema after the new identity, then re-reads the row. Deletes drop the version's
 * schema and remove its row. When that row was the model's active version, they point the model at
 * its highest completed version, inside the caller's transaction or one opened here.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Assemble.Common.Extensions;
using Assemble.Data.Interfaces;
using Assemble.Data.SqlBuilder;
using Assemble.Domain.BusinessObjects;
using Assemble.Domain.Entities;
using Assemble.Domain.Exceptions;
using Dapper;
using System.Threading;
using System.Threading.Tasks;

namespace Assemble.Data.Repositories
{
    /// <summary>
    /// The only state is the injected connection, and every query and command runs on it, so all
    /// calls on one instance share that connection.
    /// </summary>
    public class ModelVersionRepository : IModelVersionRepository
    {
        private readonly IDbConnection _connection;

        /// <summary>
        /// Holds the same select list and joins as the text written out in QueryModelVersions and
        /// QueryModelVersionsAsync, so a column change has to be made in each of the three places
        /// to keep them matching.
        /// </summary>
        private const string SqlGetDapper = @"select mv.*
              ,case when mv.GeometryResourceId IS NULL THEN 0 ELSE 1 END as HasGeometry
              ,CASE WHEN E.TABLE_NAME IS NULL AND EL.TABLE_NAME IS NULL THEN 0 ELSE 1 END as HasSourceColumnCatalog
              ,CASE WHEN EL.TABLE_NAME IS NULL THEN 0 ELSE 1 END as HasSourceColumnCatalogLookup
              ,m.Id as ModelId, m.Name as ModelName, m.ActiveVersionId as ModelActiveVersionId, m.Datasource as ModelDatasource
              ,p.Id as ProjectId, p.Name as ProjectName
            from dbo.ModelVersion as mv
            inner join dbo.Model as m on m.Id = mv.ModelId
            inner join dbo.Project as p on p.Id = m.ProjectId
            left join INFORMATION_SCHEMA.TABLES as E on E.TABLE_SCHEMA = MV.SchemaName AND E.TABLE_NAME = 'SourceColumnCatalog'
            LEFT JOIN INFORMATION_SCHEMA.TABLES as EL on EL.TABLE_SCHEMA = MV.SchemaName AND EL.TABLE_NAME = 'SourceColumnCatalogLookup'";

        /// <summary>
        /// GetWhereClause adds this as a final AND term when only completed versions are wanted;
        /// the status is matched against the literal string 'Completed'.
        /// </summary>
        private const string PublishStatusIsCompletedSql = "mv.PublishStatus = 'Completed'";

        /// <summary>
        /// Sets the model's active version to the highest Id among its completed versions, which is
        /// not necessarily the highest VersionNumber. Example: completed versions with Ids 7 and 12
        /// give ActiveVersionId 12. When no completed version is left, MAX yields NULL and
        /// ActiveVersionId becomes NULL.
        /// </summary>
        private const string UPDATE_ACTIVE_VERSION_LATEST_SQL = @"
            DECLARE @newActiveVersionId int
            SET @newActiveVersionId = (
	            SELECT TOP 1 
		            MAX(Id) as Id
	            FROM ModelVersion mv
	            WHERE mv.ModelId = @modelId
		            AND PublishStatus = 'Completed'
            )

            UPDATE m
	            SET ActiveVersionId = @newActiveVersionId
            FROM Model m
            WHERE m.Id = @modelId";


        /// <summary>
        /// The connection is stored as given with no null check, so a null connection fails only at
        /// the first query or command.
        /// </summary>
        public ModelVersionRepository(IDbConnection connection)
        {
            _connection = connection;
        }

        #region Read

        /// <summary>
        /// Runs the same IN query as FindAllById with one id and ignores publish status; returns
        /// null when no row matches.
        /// </summary>
        public ModelVersion FindById(int versionId)
        {
            return FindAllById(versionId).FirstOrDefault();
        }

        public async Task<ModelVersion> FindByIdAsync(int versionId)
        {
            var results = await FindAllByIdAsync(versionId).ConfigureAwait(false);
            return results.FirstOrDefault();
        }

        public IEnumerable<ModelVersion> FindAllById(params int[] versionIds)
        {
            var whereClause = GetWhereClause(completedStatusOnly: false, filters: "mv.Id in @versionIds");
            return QueryModelVersions(whereClause, new { versionIds });
        }

        public async Task<IEnumerable<ModelVersion>> FindAllByIdAsync(params int[] versionIds)
        {
            var whereClause = GetWhereClause(completedStatusOnly: false, filters: "mv.Id in @versionIds");
            var results = await QueryModelVersionsAsync(whereClause, new { versionIds }).ConfigureAwait(false);
            return results;
        }

        /// <summary>
        /// The token comes first because a params array has to be the last parameter. It is carried
        /// into the CommandDefinition so the running query can be cancelled.
        /// </summary>
        public async Task<IEnumerable<ModelVersion>> FindAllByIdAsync(CancellationToken cancellation, params int[] versionIds)
        {
            var whereClause = GetWhereClause(completedStatusOnly: false, filters: "mv.Id in @versionIds");
            var results = await QueryModelVersionsAsync(whereClause, new { versionIds }, cancellation: cancellation).ConfigureAwait(false);
            return results;
        }

        /// <summary>
        /// Ignores publish status and returns the first matching row, or null when none matches.
        /// </summary>
        public ModelVersion FindByGuid(Guid modelVersionGuid)
        {
            var whereClause = GetWhereClause(completedStatusOnly: false, filters: "mv.Guid = @modelVersionGuid");
            return QueryModelVersions(whereClause, new { modelVersionGuid }).FirstOrDefault();
        }

        public async Task<ModelVersion> FindByGuidAsync(Guid modelVersionGuid)
        {
            var whereClause = GetWhereClause(completedStatusOnly: false, filters: "mv.Guid = @modelVersionGuid");
            var results = await QueryModelVersionsAsync(whereClause, new { modelVersionGuid });
            return results.FirstOrDefault();
        }

        /// <summary>
        /// A call with only a Guid binds to the one-parameter overload above, which does not filter
        /// by status. This overload is chosen only when a flag or token is also passed, and its
        /// default keeps completed versions only.
        /// </summary>
        public async Task<ModelVersion> FindByGuidAsync(Guid guid, bool completedStatusOnly = true, CancellationToken cancellationToken = default)
        {
	        var results = await FindAllByGuidAsync(new[] { guid }, completedStatusOnly, cancellationToken).ConfigureAwait(false);
	        return results.FirstOrDefault();
        }

        /// <summary>
        /// With completedStatusOnly true, a listed Guid whose version is not 'Completed' is left
        /// out of the results rather than reported.
        /// </summary>
        public async Task<IEnumerable<ModelVersion>> FindAllByGuidAsync(Guid[] guids, bool completedStatusOnly = true, CancellationToken cancellation = default)
        {
            var whereClause = GetWhereClause(completedStatusOnly: completedStatusOnly, filters: "mv.Guid in @guids");
            var results = await QueryModelVersionsAsync(whereClause, new { guids }, cancellation: cancellation);
            return results;
        }

        /// <summary>
        /// Passing the transaction lets DeleteByModelId read inside the caller's open transaction.
        /// That caller passes false so versions of every status are found; the default keeps
        /// completed ones only.
        /// </summary>
        public IEnumerable<ModelVersion> FindAllByModelId(int modelId, bool completedStatusOnly = true, IDbTransaction transaction = null)
        {
            var whereClause = GetWhereClause(completedStatusOnly, "m.Id = @modelId");
            return QueryModelVersions(whereClause, new { modelId }, transaction);
        }

        /// <summary>
        /// Filters through the Model join on the project id, so versions of all the project's
        /// models come back; completed only by default.
        /// </summary>
        public IEnumerable<ModelVersion> FindAllByProjectId(int projectId, bool completedStatusOnly = true)
        {
            var whereClause = GetWhereClause(completedStatusOnly, "p.Id = @projectId");
            return QueryModelVersions(whereClause, new { projectId });
        }

        public async Task<IEnumerable<ModelVersion>> FindAllByModelIdAsync(int modelId, bool completedStatusOnly = true, IDbTransaction transaction = null)
        {
            var whereClause = GetWhereClause(completedStatusOnly, "m.Id = @modelId");
            var results = await QueryModelVersionsAsync(whereClause, new { modelId }, transaction);
            return results;
        }

        /// <summary>
        /// Both conditions go into one filter string with no status check; FirstOrDefault keeps the
        /// first row if several match and returns null if none does.
        /// </summary>
        public ModelVersion FindByModelAndVersionNumber(int modelId, int versionNumber)
        {
            var whereClause = GetWhereClause(completedStatusOnly: false, "m.Id = @modelId AND mv.VersionNumber = @versionNumber");
            return QueryModelVersions(whereClause, new { modelId, versionNumber }).FirstOrDefault();
        }


        private static string GetWhereClause(bool completedStatusOnly, params string[] filters)
        {
            if (!filters.Any())
            {
                return "";
            }
            var filterList = completedStatusOnly 
                ? filters.Concat([PublishStatusIsCompletedSql]) 
                : filters;
            return "WHERE " + string.Join("\nAND ", filterList.Where(f => !string.IsNullOrWhiteSpace(f)));
        }

        /// <summary>
        /// The where clause is appended straight after the last join, so it has to be empty or
        /// begin with WHERE. Dapper fills ModelVersion by column name, so aliases such as ModelName
        /// and ProjectId reach only properties of those names.
        /// </summary>
        private IEnumerable<ModelVersion> QueryModelVersions(string whereClause = "", object? parameters = null, IDbTransaction? transaction = null)
        {
            // HasGeometry is 1 when GeometryResourceId is set. HasSourceColumnCatalog is 1 when
            // either catalog table exists in the version's schema, and
            // HasSourceColumnCatalogLookup only when the lookup table exists. Example: a schema
            // holding only SourceColumnCatalogLookup gets 1 for both catalog flags.
            var sql = string.Concat(@"
                select mv.*
              ,case when mv.GeometryResourceId IS NULL THEN 0 ELSE 1 END as HasGeometry
              ,CASE WHEN E.TABLE_NAME IS NULL AND EL.TABLE_NAME IS NULL THEN 0 ELSE 1 END as HasSourceColumnCatalog
              ,CASE WHEN EL.TABLE_NAME IS NULL THEN 0 ELSE 1 END as HasSourceColumnCatalogLookup
              ,m.Id as ModelId, m.Name as ModelName, m.ActiveVersionId as ModelActiveVersionId, m.Datasource as ModelDatasource
              ,p.Id as ProjectId, p.Name as ProjectName
            from dbo.ModelVersion as mv
            inner join dbo.Model as m on m.Id = mv.ModelId
            inner join dbo.Project as p on p.Id = m.ProjectId
            left join INFORMATION_SCHEMA.TABLES as E on E.TABLE_SCHEMA = MV.SchemaName AND E.TABLE_NAME = 'SourceColumnCatalog'
            LEFT JOIN INFORMATION_SCHEMA.TABLES as EL on EL.TABLE_SCHEMA = MV.SchemaName AND EL.TABLE_NAME = 'SourceColumnCatalogLookup'
                ", whereClause);
            // Dapper's Query buffers by default, so all rows are read before the method returns.
            return _connection.Query<ModelVersion>(sql, parameters, transaction);
        }

        /// <summary>
        /// Uses a CommandDefinition so the cancellation token reaches the command. Buffered reads
        /// every row before the task completes, so the returned sequence no longer needs the
        /// connection.
        /// </summary>
        private async Task<IEnumerable<ModelVersion>> QueryModelVersionsAsync(
	        string whereClause = "", 
	        object? parameters = null, 
	        IDbTransaction? transaction = null,
	        CancellationToken cancellation = default)
        {
	        // The space after the last join keeps a clause that starts with WHERE apart from the
	        // table alias.
	        var sql = @"select mv.*
              ,case when mv.GeometryResourceId IS NULL THEN 0 ELSE 1 END as HasGeometry
              ,CASE WHEN E.TABLE_NAME IS NULL AND EL.TABLE_NAME IS NULL THEN 0 ELSE 1 END as HasSourceColumnCatalog
              ,CASE WHEN EL.TABLE_NAME IS NULL THEN 0 ELSE 1 END as HasSourceColumnCatalogLookup
              ,m.Id as ModelId, m.Name as ModelName, m.ActiveVersionId as ModelActiveVersionId, m.Datasource as ModelDatasource
              ,p.Id as ProjectId, p.Name as ProjectName
            from dbo.ModelVersion as mv
            inner join dbo.Model as m on m.Id = mv.ModelId
            inner join dbo.Project as p on p.Id = m.ProjectId
            left join INFORMATION_SCHEMA.TABLES as E on E.TABLE_SCHEMA = MV.SchemaName AND E.TABLE_NAME = 'SourceColumnCatalog'
            LEFT JOIN INFORMATION_SCHEMA.TABLES as EL on EL.TABLE_SCHEMA = MV.SchemaName AND EL.TABLE_NAME = 'SourceColumnCatalogLookup' " + whereClause;
            var results = await _connection.QueryAsync<ModelVersion>(
	            new CommandDefinition(
		            sql,
		            parameters,
		            transaction,
		            commandType: CommandType.Text,
		            flags: CommandFlags.Buffered,
		            cancellationToken: cancellation
	            )).ConfigureAwait(false);
	        return results;
        }


        #endregion

        #region Persist

        /// <summary>
        /// Writes the fields listed in PrepareSaveParameters to the row with item.Id and returns
        /// false when no row has that Id. ModelId, VersionNumber, Guid and CreatedDate are not
        /// written.
        /// </summary>
        public bool Save(ModelVersion item)
        {
            PrepareSaveParameters(item, out var sql, out var saveParameter);

            var result = _connection.Execute(sql, saveParameter);
            return result > 0;
        }

        /// <summary>
        /// Runs the same UPDATE as Save with the same result rule.
        /// </summary>
        public async Task<bool> SaveAsync(ModelVersion item, CancellationToken cancellationToken = default)
        {
	        PrepareSaveParameters(item, out var sql, out var saveParameter);
	        var result = await _connection.ExecuteAsync(sql, saveParameter).ConfigureAwait(false);
	        return result > 0;
        }

        private static void PrepareSaveParameters(ModelVersion item, out string sql, out object saveParameter)
        {
			sql = @"
                    update dbo.ModelVersion 
                    set Name = @name, 
                    SchemaName = @schemaName,
                    PublishStatus = @publishStatus,
                    IsMerged = @isMerged,
                    Comments = @comments,
                    SerializedUserAlignment = @serializedUserAlignment,
                    GeometryResourceId = @geometryResourceId,
                    SheetMappingResourceId = @sheetMappingResourceId,
                    Data = @data
                    where Id = @id";

            saveParameter = new
            {
                Name = item.Name,
                SchemaName = item.SchemaName,
                PublishStatus = item.PublishStatus,
                IsMerged = item.IsMerged,
                Comments = item.Comments,
                Id = item.Id,
                SerializedUserAlignment = item.SerializedUserAlignment,
                GeometryResourceId = item.GeometryResourceId,
                SheetMappingResourceId = item.SheetMappingResourceId,
                Data = item.Data
            };
        }

        /// <summary>
        /// Calls the UpdateModelStats stored procedure with the version id, the flag as 0 or 1, and
        /// the version's schema name; the procedure's return is discarded.
        /// </summary>
        public void UpdateStatistics(ModelVersion modelVersion, bool turnOffCurtainWallGhostFilter)
        {
            int turnOffCurtainWallGhostFilterTinyIntValue = 0;
            if (turnOffCurtainWallGhostFilter) turnOffCurtainWallGhostFilterTinyIntValue = 1;

            _ = _connection.Execute("UpdateModelStats",
                new { Id = modelVersion.Id, TurnOffCurtainWallGhostFilter = turnOffCurtainWallGhostFilterTinyIntValue, schema = modelVersion.SchemaName },
                commandType: CommandType.StoredProcedure);
        }

        /// <summary>
        /// Same procedure call as UpdateStatistics, awaited.
        /// </summary>
        public async Task UpdateStatisticsAsync(ModelVersion modelVersion, bool turnOffCurtainWallGhostFilter)
		{
            int turnOffCurtainWallGhostFilterTinyIntValue = 0;
            if (turnOffCurtainWallGhostFilter) turnOffCurtainWallGhostFilterTinyIntValue = 1;

	        await _connection.ExecuteAsync("UpdateModelStats",
                new { Id = modelVersion.Id, TurnOffCurtainWallGhostFilter = turnOffCurtainWallGhostFilterTinyIntValue, schema = modelVersion.SchemaName },
		        commandType: CommandType.StoredProcedure);
        }

		/// <summary>
		/// This overload sends only Id and the flag, with no schema parameter.
		/// </summary>
		public void UpdateStatistics(int id, bool turnOffCurtainWallGhostFilter)
        {
            int turnOffCurtainWallGhostFilterTinyIntValue = 0;
            if (turnOffCurtainWallGhostFilter) turnOffCurtainWallGhostFilterTinyIntValue = 1;

            _ = _connection.Execute("UpdateModelStats",
                new { Id = id, TurnOffCurtainWallGhostFilter = turnOffCurtainWallGhostFilterTinyIntValue },
                commandType: CommandType.StoredProcedure);
        }

        #endregion

        /// <summary>
        /// The ids are joined with commas by StringJoin and written into the SQL text rather than
        /// bound as parameters. Example: [3, 8] gives "where Id in (3,8)". An empty input gives an
        /// empty string, so no query runs and an empty result is returned.
        /// </summary>
        public IEnumerable<VersionDeltaTime> GetVersionDeltaTimes(IEnumerable<int> modelVersionIds)
        {
            var modelVersionIdsStr = modelVersionIds.Select(id => id.ToString()).StringJoin(",");
            if (modelVersionIdsStr.Length > 0)
            {
                var sql = $@"select Id, DeltaTime from ModelVersion where Id in ({modelVersionIdsStr})";

                var deltaTimes = _connection.Query<VersionDeltaTime>(sql);
                return deltaTimes;
            }

            return [];
        }

        /// <summary>
        /// Same rules as GetVersionDeltaTimes, awaited.
        /// </summary>
        public async Task<IEnumerable<VersionDeltaTime>> GetVersionDeltaTimesAsync(IEnumerable<int> modelVersionIds)
        {
	        var modelVersionIdsStr = modelVersionIds.Select(id => id.ToString()).StringJoin(",");
	        if (modelVersionIdsStr.Length > 0)
	        {
		        var sql = $@"select Id, DeltaTime from ModelVersion where Id in ({modelVersionIdsStr})";
		        var deltaTimes = await _connection.QueryAsync<VersionDeltaTime>(sql);
		        return deltaTimes;
	        }

	        return [];
        }

        #region From ExplorerVersionRepository

        /// <summary>
        /// The version number comes from a sequence in a schema named after the model, so that
        /// sequence has to exist before a version of the model is inserted. scope_identity gives
        /// the new Id, and SchemaName is then set from it. Example: ModelId 5 and new Id 42 read
        /// Model5.VersionNumberSequence and set SchemaName to ModelVersion42.
        /// </summary>
        public ModelVersion Insert(ModelVersion modelVersion)
        {
            var sql = $@"
DECLARE @vrsn int = NEXT VALUE FOR Model{modelVersion.ModelId}.VersionNumberSequence  
insert into ModelVersion([ModelId], [CreatedDate], [CreatedBy], [Name], [VersionNumber], [Comments], [Source], [Guid], [PublishStatus], [IsMerged], [SerializedCoordinates], [DeltaTime], [ModelStats], [SerializedUserAlignment], [GeometryResourceId], [SheetMappingResourceId], [Data]) 
values (@ModelId, @CreatedDate, @CreatedBy, @Name, @vrsn, @Comments, @Source, @Guid, @PublishStatus, @IsMerged, @SerializedCoordinates, @DeltaTime, @ModelStats, @SerializedUserAlignment, @GeometryResourceId, @SheetMappingResourceId, @Data)

declare @pk int = cast(scope_identity() as int);

update ModelVersion 
set SchemaName = CONCAT('ModelVersion', @pk)
output inserted.*
where Id = @pk;
";

            try
            {
                // An empty Guid is replaced by a new one and a given one is kept. These values and
                // CreatedDate are written onto the caller's object before the insert.
                modelVersion.Guid = modelVersion.Guid == Guid.Empty ? Guid.NewGuid() : modelVersion.Guid;
                modelVersion.CreatedDate = DateTime.UtcNow;
                
                // The whole ModelVersion is the parameter object, so each @name in the insert
                // reads the property of that name; the UPDATE's output row gives the new Id and
                // version number.
                var result = _connection.QueryFirstOrDefault<ModelVersion>(sql, modelVersion);
                modelVersion.Id = result.Id;
                modelVersion.VersionNumber = result.VersionNumber;
                modelVersion.SchemaName = modelVersion.DefaultSchemaName;
                // The insert's output has no join-derived fields, so the value returned is a fresh
                // read through FindById with the flags and the model and project columns.
                var returnValue = FindById(result.Id);
                return returnValue;
            }
            catch (System.Data.SqlClient.SqlException e)
            {
                // Any unique index violation is reported as a duplicate Guid. Other SQL errors are
                // rethrown with a bare throw, which keeps their stack trace.
                if (e.Number == (int)SqlServerErrorCode.UniqueIndexViolation)
                {
                   throw new ModelVersionException("The provided Guid already exists.");
                }

                throw;
            }
        }

        /// <summary>
        /// Follows the same steps as Insert and maps the same error.
        /// </summary>
        public async Task<ModelVersion> InsertAsync(ModelVersion modelVersion, CancellationToken cancellationToken = default)
        {
            var sql = $@"
DECLARE @vrsn int = NEXT VALUE FOR Model{modelVersion.ModelId}.VersionNumberSequence  
insert into ModelVersion([ModelId], [CreatedDate], [CreatedBy], [Name], [VersionNumber], [Comments], [Source], [Guid], [PublishStatus], [IsMerged], [SerializedCoordinates], [DeltaTime], [ModelStats], [SerializedUserAlignment], [GeometryResourceId], [SheetMappingResourceId], [Data]) 
values (@ModelId, @CreatedDate, @CreatedBy, @Name, @vrsn, @Comments, @Source, @Guid, @PublishStatus, @IsMerged, @SerializedCoordinates, @DeltaTime, @ModelStats, @SerializedUserAlignment, @GeometryResourceId, @SheetMappingResourceId, @Data)

declare @pk int = cast(scope_identity() as int);

update ModelVersion 
set SchemaName = CONCAT('ModelVersion', @pk)
output inserted.*
where Id = @pk;
";
            try
            {
                modelVersion.Guid = modelVersion.Guid == Guid.Empty ? Guid.NewGuid() : modelVersion.Guid;
                modelVersion.CreatedDate = DateTime.UtcNow;

                var result =
                   await _connection.QueryFirstOrDefaultAsync<ModelVersion>(sql, modelVersion).ConfigureAwait(false);
                modelVersion.Id = result.Id;
                modelVersion.SchemaName = modelVersion.DefaultSchemaName;
                modelVersion.VersionNumber = result.VersionNumber;

                var returnValue = await FindByIdAsync(result.Id);
                return returnValue;
            }
            catch (System.Data.SqlClient.SqlException e)
            {
                if (e.Number == (int)SqlServerErrorCode.UniqueIndexViolation)
                {
                    throw new ModelVersionException("The provided Guid already exists.");
                }

                throw;
            }
        }

        // Delete in chunks causes deadlocking in MS SQL. Also, deadlocks are calculated based on how much data you are deleting,
        // not how quickly - so this effectively makes the statement run in the background and try to avoid deadlocks by virtue
        // of going slowly and not getting in the way of other users.
        private async Task DeleteSchemaAsync(string schema, IDbTransaction? trans = null)
        {
            // On SQL Server the session is set to low deadlock priority before the drop. The
            // finally block restores NORMAL even when the drop throws; other database types run
            // neither command. The drop text comes from SchemaBuilder for the detected database
            // type.
            var databaseType = _connection.GetDatabaseType();
            string cleanupCommand = null;
            try
            {
                if (databaseType == DatabaseType.SqlServer)
                {
                    await _connection.ExecuteAsync("SET DEADLOCK_PRIORITY LOW", transaction: trans).ConfigureAwait(false);
                    // cleanupCommand is set only after the SET has run, so the finally block
                    // resets priority only when it was actually lowered.
                    cleanupCommand = "SET DEADLOCK_PRIORITY NORMAL";
                }

                var sqlBuilder = SchemaBuilder.Create(databaseType);
                var deleteElementsSql = sqlBuilder.DropSchema(schema);
                await _connection.ExecuteAsync(deleteElementsSql, transaction: trans).ConfigureAwait(false);
            }
            finally
            {
                if (cleanupCommand != null)
                {
                    await _connection.ExecuteAsync(cleanupCommand, transaction: trans).ConfigureAwait(false);
                }
            }
        }

        /// <summary>
        /// Drops the schema through SchemaBuilder without changing deadlock priority.
        /// </summary>
        private void DeleteSchema(string schema, IDbTransaction? transaction = null)
        {
            var sqlBuilder = SchemaBuilder.Create(_connection.GetDatabaseType());
            var deleteElementsSql = sqlBuilder.DropSchema(schema);
            _connection.Execute(deleteElementsSql, transaction: transaction);
        }

        /// <summary>
        /// First checks that the schema's Data table has a SourceDocumentUniqueId column, then
        /// reads distinct id pairs through dynamic SQL with the schema name wrapped by QUOTENAME.
        /// DISTINCT works over the pair, so one unique id paired with two SourceDocumentIds gives
        /// two rows, and ToDictionary throws on the repeated key.
        /// </summary>
        public Dictionary<string, long> GetSourceDocumentIdDictionary(string modelVersionSchema)
        {
            var sql = @"
                IF EXISTS(
                    SELECT * FROM INFORMATION_SCHEMA.COLUMNS
                    WHERE Table_Schema = @modelVersionSchema
                      AND TABLE_NAME = 'Data'
                      AND COLUMN_NAME = 'SourceDocumentUniqueId')
                BEGIN
                    DECLARE @sourceDocumentSql nvarchar(max) = N'Select Distinct SourceDocumentId, SourceDocumentUniqueId FROM ' + QUOTENAME(@modelVersionSchema) + N'.Data
                                         WHERE SourceDocumentUniqueId is not null'
                    exec sp_executesql @sourceDocumentSql
                END";
            var results = _connection.Query(sql, new { modelVersionSchema });

            var sourceDocumentIdenUniqueDictionary = results.ToDictionary(row => (string)row.SourceDocumentUniqueId,
                row => (long)row.SourceDocumentId);
            return sourceDocumentIdenUniqueDictionary;
        }

        /// <summary>
        /// The schema name goes in brackets with each ']' doubled, so a]b becomes [a]]b]. COUNT
        /// DISTINCT skips NULL ids, so the result is true only when Data holds two or more distinct
        /// non-null SourceDocumentId values.
        /// </summary>
        public bool GetHasMultipleSourceDocumentIds(string modelVersionSchema)
        {
            var sql = "SELECT COUNT(DISTINCT SourceDocumentId) FROM [" + modelVersionSchema?.Replace("]", "]]") + "].Data";
            var count = _connection.QueryFirstOrDefault<int>(sql);
            return count > 1;
        }

        /// <summary>
        /// Same query and rule as GetHasMultipleSourceDocumentIds, awaited.
        /// </summary>
        public async Task<bool> GetHasMultipleSourceDocumentIdsAsync(string modelVersionSchema)
        {
            var sql = "SELECT COUNT(DISTINCT SourceDocumentId) FROM [" + modelVersionSchema?.Replace("]", "]]") + "].Data";
            var count = await _connection.QueryFirstOrDefaultAsync<int>(sql);
            return count > 1;
        }

        /// <summary>
        /// With a caller's transaction the delete joins it and committing is left to the caller.
        /// Otherwise a new transaction is opened, which ADO.NET allows only on an open connection,
        /// and committed after DeleteModelVersion returns. If that call throws, the transaction is
        /// disposed without a commit.
        /// </summary>
        public bool Delete(ModelVersion item, IDbTransaction? transaction = null)
        {
            var deleted = false;
            if (transaction != null)
            {
                deleted = DeleteModelVersion(item, transaction);
            }
            else
            {
                using (transaction = _connection.BeginTransaction())
                {
                    deleted = DeleteModelVersion(item, transaction);
                    transaction.Commit();
                }
            }

            return deleted;
        }

        /// <summary>
        /// Follows the same transaction rule as Delete, with a separate variable for the
        /// transaction it opens.
        /// </summary>
        public async Task<bool> DeleteAsync(ModelVersion item, IDbTransaction? transaction = null)
        {
	        var deleted = false;
	        if (transaction != null)
	        {
		        deleted = await DeleteModelVersionAsync(item, transaction).ConfigureAwait(false);
	        }
	        else
	        {
		        using (var newTransaction = _connection.BeginTransaction())
		        {
			        deleted = await DeleteModelVersionAsync(item, newTransaction).ConfigureAwait(false);
			        newTransaction.Commit();
		        }
	        }

	        return deleted;
        }

        /// <summary>
        /// The schema dropped is DefaultSchemaName, not the stored SchemaName. The result reports
        /// only whether the row was deleted.
        /// </summary>
        private bool DeleteModelVersion(ModelVersion modelVersion, IDbTransaction trans)
        {
            //Delete the schema first.
            DeleteSchema(modelVersion.DefaultSchemaName, transaction: trans);

            var activeVersionId = _connection.QueryFirstOrDefault<int?>("select ActiveVersionId from dbo.Model where Id = @modelId", new { modelId = modelVersion.ModelId }, trans);
            var returnValue = DeleteById(modelVersion.Id, transaction: trans);
            // The active version id is read from the model inside the transaction, before the row
            // is deleted, so earlier deletes in the same transaction are taken into account.
            if (activeVersionId == modelVersion.Id)
            {
                // Runs after the row is deleted so the removed version cannot be picked as the new
                // active one.
                UpdateActiveVersionToLatestCompleted(modelVersion.ModelId, transaction: trans);
            }
            return returnValue;
        }

        /// <summary>
        /// Same order as DeleteModelVersion, but the schema drop lowers deadlock priority on SQL
        /// Server.
        /// </summary>
        private async Task<bool> DeleteModelVersionAsync(ModelVersion modelVersion, IDbTransaction trans)
        {
	        await DeleteSchemaAsync(modelVersion.DefaultSchemaName, trans).ConfigureAwait(false);

	        var activeVersionId = await _connection.QueryFirstOrDefaultAsync<int?>("select ActiveVersionId from dbo.Model where Id = @modelId", new { modelId = modelVersion.ModelId }, trans).ConfigureAwait(false);
	        var deleted = await DeleteByIdAsync(modelVersion.Id, transaction: trans);
	        if (activeVersionId == modelVersion.Id)
	        {
		        await UpdateActiveVersionToLatestCompletedAsync(modelVersion.ModelId, transaction: trans).ConfigureAwait(false);
	        }
	        return deleted;
        }

        /// <summary>
        /// Returns false rather than throwing when no row has this Id.
        /// </summary>
        private bool DeleteById(int id, IDbTransaction? transaction = null)
        {
            var sql = @"DELETE FROM [dbo].[ModelVersion] WHERE Id = @id";
            var rowsAffected = _connection.Execute(sql, new { id }, transaction);
            return rowsAffected > 0;
        }

        private async Task<bool> DeleteByIdAsync(int id, IDbTransaction? transaction = null)
        {
            var sql = @"DELETE FROM [dbo].[ModelVersion] WHERE Id = @id";
            var rowsAffected = await _connection.ExecuteAsync(sql, new { id }, transaction).ConfigureAwait(false);
            return 0 < rowsAffected;
        }

        /// <summary>
        /// Runs the shared active-version SQL, so it leaves ActiveVersionId NULL when no completed
        /// version remains.
        /// </summary>
        private void UpdateActiveVersionToLatestCompleted(int modelId, IDbTransaction? transaction = null)
        {
            _connection.Execute(UPDATE_ACTIVE_VERSION_LATEST_SQL, new { modelId }, transaction);
        }

        private async Task UpdateActiveVersionToLatestCompletedAsync(int modelId, IDbTransaction? transaction = null)
        {
            await _connection.ExecuteAsync(UPDATE_ACTIVE_VERSION_LATEST_SQL, new { modelId }, transaction);
        }

        /// <summary>
        /// Reads every version whatever its status, then deletes each through Delete. With a null
        /// transaction each version gets its own transaction, so a failure partway leaves the
        /// earlier versions deleted. Returns true whenever no exception escapes, whatever each
        /// Delete reported.
        /// </summary>
        public bool DeleteByModelId(int modelId, IDbTransaction? transaction = null)
        {
            var modelVersions = FindAllByModelId(modelId, false, transaction);
            foreach (var modelVersion in modelVersions)
            {
                Delete(modelVersion, transaction);
            }
            return true;
        }

        /// <summary>
        /// Same steps as DeleteByModelId, each delete awaited in turn.
        /// </summary>
        public async Task<bool> DeleteByModelIdAsync(int modelId, IDbTransaction? transaction = null)
        {
	        var modelVersions = await FindAllByModelIdAsync(modelId, false, transaction);
	        foreach (var modelVersion in modelVersions)
	        {
		        await DeleteAsync(modelVersion, transaction);
	        }

	        return true;
        }
        #endregion
    }
}
