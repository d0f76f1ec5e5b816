/*
 * Reads and writes Model rows in a T-SQL database through Dapper, keeping each model's completed
 * versions, its project and its published urns together. Every finder passes a where clause to one
 * of two private loaders. The loader appends that clause to a shared select, runs a multi-mapped
 * query and folds the flat rows into one Model per id, with versions listed newest first.
 * Inserting a model also creates a schema and a version-number sequence named after the new id,
 * all inside one transaction. Deleting removes the versions through the model version repository,
 * drops that schema and then deletes the row. The injected connection is shared by all calls and
 * carries every transaction they begin.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Assemble.Data.Interfaces;
using Assemble.Data.SqlBuilder;
using Assemble.Domain.Entities;
using Dapper;
using Newtonsoft.Json;
using Model = Assemble.Domain.Entities.Model;

namespace Assemble.Data.Repositories
{
    /// <summary>
    /// Most operations come in a synchronous and an asynchronous form that run the same SQL, so a
    /// change to one form normally has to be mirrored in its twin.
    /// </summary>
    public class ModelRepository : IModelRepository
    {
        /// <summary>
        /// Shared by every query and transaction here. BeginTransaction is called on it directly,
        /// so it has to be open before Insert, or a delete without a caller transaction, runs.
        /// </summary>
        private readonly IDbConnection _connection;
        /// <summary>
        /// Used only by the delete paths, which pass it the current transaction so version rows are
        /// removed in the same unit of work as the model.
        /// </summary>
        private readonly IModelVersionRepository _modelVersionRepository;
        /// <summary>
        /// Base select that each loader appends a where and order clause to. With Dapper's default
        /// split on columns named Id, the columns from m.* up to v.Id fill Model, so HasVersions,
        /// PublishedUrn, LatestRemoteUrn and LineageUrn land on the model. The columns from v.* up
        /// to p.Id fill ModelVersion, including HasGeometry and the catalog flags, and p.* fills
        /// Project. Only versions with PublishStatus 'Completed' join; a model with none still
        /// returns one row with null version columns. The INFORMATION_SCHEMA joins test whether the
        /// version's schema holds the catalog tables.
        /// </summary>
        private const string SqlGetDapper = @"
                select m.*  
                    ,HasVersions = case when v.Id is null then 0 else 1 end
                    ,CASE WHEN E.TABLE_NAME IS NULL AND EL.TABLE_NAME IS NULL THEN 0 ELSE 1 END as HasSourceColumnCatalog 
                    ,cpm.LatestPublishedUrn as PublishedUrn
                    ,cpm.LatestRemoteUrn
                    ,cpm.LineageUrn
                    ,v.*
                    ,CASE WHEN v.GeometryResourceId IS NULL THEN 0  ELSE 1 END as HasGeometry
                    ,CASE WHEN E.TABLE_NAME IS NULL AND EL.TABLE_NAME IS NULL THEN 0 ELSE 1 END as HasSourceColumnCatalog
                    ,CASE WHEN EL.TABLE_NAME IS NULL THEN 0 ELSE 1 END as HasSourceColumnCatalogLookup                   
                    ,p.*
                from Model m
                    inner join Project p on p.Id = m.ProjectId                       
                    left join ModelVersion v on v.ModelId = m.Id and v.PublishStatus = 'Completed'
                    left join INFORMATION_SCHEMA.TABLES as e on e.TABLE_SCHEMA = v.SchemaName AND e.TABLE_NAME = 'SourceColumnCatalog'
                    left join INFORMATION_SCHEMA.TABLES as EL on EL.TABLE_SCHEMA = v.SchemaName AND EL.TABLE_NAME = 'SourceColumnCatalogLookup'
                    left join CloudPublishModel as cpm on cpm.ModelId = m.Id
                ";
        /// <summary>
        /// Writes only Name, Description and ActiveVersionId, matched by Id; every other column
        /// keeps its stored value.
        /// </summary>
        private const string SaveSql = @"update dbo.Model 
                                set Name = @Name, 
                                Description = @Description,
                                ActiveVersionId = @ActiveVersionId                        
                                where Id = @Id";

        /// <summary>
        /// Points ActiveVersionId at the highest Id among the model's Completed versions. If the
        /// model has no completed version, the inner join yields no row and nothing is updated. For
        /// example, completed versions 7 and 9 with a pending version 11 set ActiveVersionId to 9.
        /// </summary>
        private const string UPDATE_ACTIVE_VERSION_LATEST_SQL = @"
                UPDATE m
	                SET ActiveVersionId = activeVersion.Id
                FROM Model m
                INNER JOIN (
	                SELECT 
		                MAX(Id) as Id,
		                ModelId
	                FROM ModelVersion mv
	                WHERE mv.ModelId = @modelId
		                AND PublishStatus = 'Completed'
	                GROUP BY mv.ModelId
                ) as activeVersion on activeVersion.ModelId = m.Id
                WHERE m.Id = @modelId";

        /// <summary>
        /// OUTPUT inserted.* returns the new row, including its identity Id, so the generated id
        /// comes back in the same round trip as the insert.
        /// </summary>
        private const string InsertModelSql = @"
            INSERT INTO dbo.[Model] ([ProjectId], [CreatedDate], [CreatedBy], [Name], [Description], [ActiveVersionId], [Datasource], [Guid], [PublishSource])
            OUTPUT inserted.*
            VALUES (@projectId, @createdDate, @createdBy, @name, @description, @ActiveVersionId, @dataSource, @Guid, @publishSource)";

        private const string DropModelVersionSequenceSql = @"
            IF EXISTS(SELECT * FROM sys.objects WHERE object_id = OBJECT_ID(N'Model{0}.VersionNumberSequence') AND type = 'SO')
                DROP SCHEMA [Model{0}.VersionNumberSequence]";

        private const string DropModelSchemaSql = @"
            IF EXISTS (SELECT * FROM sys.schemas WHERE name = N'Model{0}')
                DROP SCHEMA [Model{0}]";

        public ModelRepository(IDbConnection connection, IModelVersionRepository modelVersionRepository)
        {
            this._connection = connection;
            this._modelVersionRepository = modelVersionRepository;
        }

        /// <summary>
        /// Returns null when no model has that id.
        /// </summary>
        public Model? FindById(int modelId)
        {
            return QueryModelsChildrenHydrated($@"
                where m.Id = @modelId", new { modelId })
                .FirstOrDefault();
        }

        /// <summary>
        /// Dapper expands the in-list into one parameter per id. An empty array matches no rows,
        /// and duplicate ids still give one model each. Results follow m.Id order, not the order of
        /// the arguments.
        /// </summary>
        public IEnumerable<Model> FindAllById(params int[] modelIds)
        {
            return QueryModelsChildrenHydrated($@"
                where m.Id in @modelIds", new { modelIds });
        }

        public async Task<Model?> FindByIdAsync(int modelId)
        {
            var result = await
                 QueryModelsChildrenHydratedAsync($@"
                where m.Id = @modelId", new { modelId })
                .ConfigureAwait(false);

            return result.FirstOrDefault();
        }

        /// <summary>
        /// When several models share a name, the default order by m.Id makes the one with the
        /// lowest Id the result.
        /// </summary>
        public Model? FindByName(string name)
        {
            return QueryModelsChildrenHydrated($@"
                where m.Name = @name", new { name })
                .FirstOrDefault();
        }

        public async Task<Model?> FindByNameAsync(string name)
        {
            var result = await
                QueryModelsChildrenHydratedAsync($@"
                where m.Name = @name", new { name })
                .ConfigureAwait(false);

            return result.FirstOrDefault();
        }

        public async Task<IEnumerable<Model>> FindAllByIdAsync(params int[] modelIds)
        {
            var result = await QueryModelsChildrenHydratedAsync($@"
                where m.Id in @modelIds", new { modelIds })
                .ConfigureAwait(false);

            return result;
        }

        /// <summary>
        /// The where clause carries its own order by, so the loader drops its default "order by
        /// m.Id, v.Id desc" and rows come sorted by VersionNumber descending instead.
        /// </summary>
        public async Task<Model?> FindByGuidAsync(Guid id, CancellationToken cancellationToken = default)
        {
            var result = await
                QueryModelsChildrenHydratedAsync($@"
                where m.Guid = @modelGuid
                order by VersionNumber desc", new { modelGuid = id })
                .ConfigureAwait(false);

            return result.FirstOrDefault();
        }

        /// <summary>
        /// Filters on the joined project id, which equals m.ProjectId through the inner join.
        /// </summary>
        public IEnumerable<Model> FindAllByProjectId(int projectId)
        {
            return QueryModelsChildrenHydrated($@"
                where p.Id = @projectId", new { projectId });
        }

        public async Task<IEnumerable<Model>> FindAllByProjectIdAsync(int projectId,
            CancellationToken cancellationToken = default)
        {
            var result = await QueryModelsChildrenHydratedAsync($@"
                where p.Id = @projectId", new { projectId })
                .ConfigureAwait(false);

            return result;
        }

        /// <summary>
        /// With an empty where clause, this loads every model together with its project and its
        /// completed versions.
        /// </summary>
        public IEnumerable<Model> FindAll()
        {
            return QueryModelsChildrenHydrated();
        }

        /// <summary>
        /// Dapper calls the lambda once per row, and each row repeats the model columns.
        /// modelDictionary keeps the first instance per Id, and later rows only add to it. Because
        /// every row of a model returns that same instance, Distinct at the end leaves one entry
        /// per model. The default order groups a model's rows and lists versions by descending Id.
        /// For example, rows (5,9), (5,7), (6,null) give model 5 with versions [9,7] and model 6
        /// with none.
        /// </summary>
        private IEnumerable<Model> QueryModelsChildrenHydrated(string whereClause = "", object? parameters = null,
            IDbTransaction? transaction = null)
        {
            // The check is case-insensitive, so a caller clause with ORDER BY in any casing
            // replaces the default order instead of producing two order clauses.
            var orderByClause =
                whereClause.ToLowerInvariant().Contains("order by") ? string.Empty : "order by m.Id, v.Id desc";

            var sql = $@"
                {SqlGetDapper} 
                {whereClause}
                {orderByClause}";

            // Both dictionaries live only for this call, so model instances are never shared
            // between two queries.
            var modelDictionary = new System.Collections.Generic.Dictionary<int, Model>();
            // Holds, per model, the version ids already attached. A version can come back on more
            // than one row when a left join such as CloudPublishModel matches several rows, and
            // this set keeps it from being added twice.
            var modelVersionDictionary = new System.Collections.Generic.Dictionary<int, HashSet<int>>();
            return _connection.Query<Model, ModelVersion, Project, Model>(
                    sql, (m, v, p) =>
                    {
                        // track the current taken off and add the current node if it doesn't exist
                        Model modelEntry;
                        // On the first row for an id, the row's own instance becomes the entry and
                        // gets the project and an empty version list. Later rows for that id bring
                        // fresh instances that are only read.
                        if (!modelDictionary.TryGetValue(m.Id, out modelEntry))
                        {
                            modelEntry = m;
                            modelEntry.Project = p;
                            modelEntry.ModelVersions = new List<ModelVersion>();
                            modelDictionary.Add(modelEntry.Id, modelEntry);
                        }

                        if (!modelVersionDictionary.ContainsKey(modelEntry.Id))
                        {
                            modelVersionDictionary.Add(modelEntry.Id, new HashSet<int>());
                        }

                        // v is null when the left join found no completed version, so models
                        // without versions keep an empty list.
                        if (v != null && !modelVersionDictionary[modelEntry.Id].Contains(v.Id))
                        {
                            modelEntry.ModelVersions.Add(v);
                            // Links the version back to the shared model entry rather than to the
                            // row's own copy.
                            v.SetModel(modelEntry);
                            modelVersionDictionary[modelEntry.Id].Add(v.Id);

                            // The published urn is taken from the active version's JSON data only
                            // when the row carries no PublishedUrn; otherwise the value from
                            // CloudPublishModel stands.
                            if (m.ActiveVersionId == v.Id && string.IsNullOrEmpty(m.PublishedUrn) &&
                                !string.IsNullOrEmpty(v.Data))
                            {
                                // Any exception from parsing or reading urn is swallowed, leaving
                                // PublishedUrn as it was.
                                try
                                {
                                    modelEntry.PublishedUrn = ((dynamic)JsonConvert.DeserializeObject(v.Data)!).urn;
                                }
                                catch
                                {
                                }
                            }
                        }

                        // The first comparison holds for every row, because the entry was looked
                        // up by m.Id. The second is trivially true on the first row, where m is
                        // the entry. On later rows it fails if the entry's urn was filled from
                        // version JSON while the row's urn stayed empty.
                        if (m.Id == modelEntry.Id && m.PublishedUrn == modelEntry.PublishedUrn)
                        {
                            modelEntry.LatestRemoteUrn = m.LatestRemoteUrn;
                            modelEntry.LineageUrn = m.LineageUrn;
                        }

                        return modelEntry;
                    },
                    parameters, transaction)
                .Distinct();
        }

        /// <summary>
        /// Folds rows exactly as QueryModelsChildrenHydrated does, but through QueryAsync, which
        /// buffers the mapped rows before they are returned.
        /// </summary>
        private async Task<IEnumerable<Model>> QueryModelsChildrenHydratedAsync(string whereClause = "",
            object? parameters = null, IDbTransaction? transaction = null)
        {
            var orderByClause =
                whereClause.ToLowerInvariant().Contains("order by") ? string.Empty : "order by m.Id, v.Id desc";

            var sql = $@"
                {SqlGetDapper} 
                {whereClause}
                {orderByClause}";

            var modelDictionary = new System.Collections.Generic.Dictionary<int, Model>();
            var modelVersionDictionary = new System.Collections.Generic.Dictionary<int, HashSet<int>>();
            // Unlike the synchronous version, this mapping does not copy LatestRemoteUrn and
            // LineageUrn per row.
            var result = await _connection.QueryAsync<Model, ModelVersion, Project, Model>(
                    sql, (m, v, p) =>
                    {
                        // track the current taken off and add the current node if it doesn't exist
                        Model modelEntry;
                        if (!modelDictionary.TryGetValue(m.Id, out modelEntry))
                        {
                            modelEntry = m;
                            modelEntry.Project = p;
                            modelEntry.ModelVersions = new List<ModelVersion>();
                            modelDictionary.Add(modelEntry.Id, modelEntry);
                        }

                        if (!modelVersionDictionary.ContainsKey(modelEntry.Id))
                        {
                            modelVersionDictionary.Add(modelEntry.Id, new HashSet<int>());
                        }

                        if (v != null && !modelVersionDictionary[modelEntry.Id].Contains(v.Id))
                        {
                            modelEntry.ModelVersions.Add(v);
                            v.SetModel(modelEntry);
                            modelVersionDictionary[modelEntry.Id].Add(v.Id);

                            // As in the synchronous version, the active version's JSON data gives
                            // the published urn when the row carries none.
                            if (m.ActiveVersionId == v.Id && string.IsNullOrEmpty(m.PublishedUrn) &&
                                !string.IsNullOrEmpty(v.Data))
                            {
                                try
                                {
                                    modelEntry.PublishedUrn = ((dynamic)JsonConvert.DeserializeObject(v.Data)!).urn;
                                }
                                catch
                                {
                                }
                            }
                        }

                        return modelEntry;
                    },
                    parameters, transaction)
                .ConfigureAwait(false);

            // Distinct runs over the already materialised rows, so each model appears once, in
            // mapping order.
            return result.Distinct();
        }

        public IEnumerable<TakeoffView> GetViews<TId>(TId id)
        {
            Model? model = null;
            return _connection.Query<TakeoffView, Model, Project, TakeoffView>(@"
                SELECT V.*, M.*, P.*               
                FROM dbo.TakeoffView as V
                INNER JOIN dbo.Model as M on M.Id = V.ModelId or (V.Datasource = M.DataSource AND V.IsDefault = 1)
                INNER JOIN dbo.Project as P on P.Id = M.ProjectId
                WHERE M.Id = @id", (jv, jm, jp) =>
            {
                // Only the first row's model instance receives the project.
                if (model == null)
                {
                    model = jm;
                    model.Project = jp;
                }

                jv.Model = jm;
                return jv;
            }, new { id });
        }

        public async Task<IEnumerable<TakeoffView>> GetViewsAsync<TId>(TId id)
        {
            Model? model = null;
            var result = await _connection.QueryAsync<TakeoffView, Model, Project, TakeoffView>(@"
                SELECT V.*, M.*, P.*               
                FROM dbo.TakeoffView as V
                INNER JOIN dbo.Model as M on M.Id = V.ModelId or (V.Datasource = M.DataSource AND V.IsDefault = 1)
                INNER JOIN dbo.Project as P on P.Id = M.ProjectId
                WHERE M.Id = @id", (jv, jm, jp) =>
            {
                if (model == null)
                {
                    model = jm;
                    model.Project = jp;
                }

                jv.Model = jm;
                return jv;
            }, new { id });

            return result;
        }

        /// <summary>
        /// Returns false when no row has item.Id, which includes an unsaved model with Id 0.
        /// </summary>
        public bool Update(Model item)
        {
            var result = _connection.Execute(SaveSql, item);
            return result > 0;
        }

        public async Task<bool> UpdateAsync(Model item)
        {
            var result = await _connection.ExecuteAsync(SaveSql, item);
            return result > 0;
        }

        /// <summary>
        /// Returns the reloaded model so the caller sees the new ActiveVersionId; the result is
        /// null if no model has that id.
        /// </summary>
        public Model UpdateActiveVersionToLatestCompleted(Model model, IDbTransaction? transaction = null)
        {
            // The update and the following reload are separate calls; both use the transaction
            // passed in.
            _connection.Execute(UPDATE_ACTIVE_VERSION_LATEST_SQL, new { modelId = model.Id }, transaction);

            return QueryModelsChildrenHydrated($@"
                where m.Id = @modelId", new { modelId = model.Id }, transaction)
                .FirstOrDefault();
        }

        public async Task<Model> UpdateActiveVersionToLatestCompletedAsync(Model model,
            IDbTransaction? transaction = null)
        {
            await _connection.ExecuteAsync(UPDATE_ACTIVE_VERSION_LATEST_SQL, new { modelId = model.Id }, transaction);

            var result = await QueryModelsChildrenHydratedAsync($@"
                where m.Id = @modelId", new { modelId = model.Id }, transaction)
                .ConfigureAwait(false);

            return result.FirstOrDefault();
        }

        public async Task<bool> PartialUpdateByGuidAsync(Model item, CancellationToken cancellationToken = default)
        {
            var setClauses = new List<string>();
            if (item.Name != null)
            {
                setClauses.Add("Name = @Name");
            }

            if (item.Description != null)
            {
                setClauses.Add("Description = @Description");
            }

            if (setClauses.Count > 0)
            {
                var setClause = string.Join(", ", setClauses);
                // Only the fixed column fragments are concatenated; the values themselves still
                // travel as Dapper parameters taken from item.
                var sql = "UPDATE dbo.Model SET " + setClause + " WHERE Guid = @Guid";
                var result = await _connection.ExecuteAsync(sql, item).ConfigureAwait(false);
                return result > 0;
            }

            return true;
        }

        /// <summary>
        /// An Id of 0 marks an unsaved model. Any other Id goes through Update, which reports false
        /// if that row is missing.
        /// </summary>
        public bool InsertOrUpdate(Model item)
        {
            return item.Id != 0 ? this.Update(item) : this.Insert(item);
        }

        public async Task<bool> InsertOrUpdateAsync(Model item)
        {
            return item.Id == 0
                ? await this.InsertAsync(item)
                : await this.UpdateAsync(item);
        }

        /// <summary>
        /// A call that passes only the model binds to the overload above, because C# prefers the
        /// candidate that needs no default arguments; this one is chosen when a token is passed.
        /// </summary>
        public async Task<bool> InsertOrUpdateAsync(Model item, CancellationToken cancellationToken = default)
        {
            return item.Id == 0
                ? await this.InsertAsync(item).ConfigureAwait(false)
                : await this.UpdateAsync(item).ConfigureAwait(false);
        }

        /// <summary>
        /// Inserts the row, then creates schema Model{Id} and the sequence
        /// Model{Id}.VersionNumberSequence starting at 1. All three run in one transaction, so the
        /// row and its schema objects commit together; a new Id of 42 yields schema Model42.
        /// item.Id is overwritten with the generated id. The commit happens only when the insert
        /// returned a row.
        /// </summary>
        public bool Insert(Model item)
        {
            using (var transaction = _connection.BeginTransaction())
            {
                var model = InsertModel(item, transaction);
                if (model != null)
                {
                    item.Id = model.Id;
                    // Object names in DDL can't be passed as parameters, which is why the id is
                    // interpolated into the statement text.
                    _connection.Execute($"create schema Model{item.Id} authorization dbo", null, transaction);
                    _connection.Execute(
                        $"create sequence Model{item.Id}.VersionNumberSequence as int start with 1 increment by 1", null,
                        transaction);
                    transaction.Commit();
                }

                return true;
            }
        }


        /// <summary>
        /// Assigns a fresh Guid when none was set and writes it back onto item, so the caller holds
        /// the same Guid that was stored.
        /// </summary>
        private Model? InsertModel(Model item, IDbTransaction? transaction = null)
        {
            item.Guid = item.Guid == Guid.Empty ? Guid.NewGuid() : item.Guid;
            return _connection.QueryFirstOrDefault<Model?>(InsertModelSql, item, transaction);
        }

        /// <summary>
        /// Same steps and commit rule as Insert, run through the async Dapper calls.
        /// </summary>
        public async Task<bool> InsertAsync(Model item)
        {
            using (var transaction = _connection.BeginTransaction())
            {
                var model = await InsertModelAsync(item, transaction).ConfigureAwait(false);
                if (model != null)
                {
                    item.Id = model.Id;
                    await _connection.ExecuteAsync($"create schema Model{item.Id} authorization dbo", null, transaction)
                        .ConfigureAwait(false);
                    await _connection.ExecuteAsync(
                            $"create sequence Model{item.Id}.VersionNumberSequence as int start with 1 increment by 1",
                            null,
                            transaction)
                        .ConfigureAwait(false);
                    transaction.Commit();
                }

                return true;
            }
        }

        private async Task<Model?> InsertModelAsync(Model item, IDbTransaction? transaction = null)
        {
            item.Guid = item.Guid == Guid.Empty ? Guid.NewGuid() : item.Guid;
            var result = await _connection.QueryFirstOrDefaultAsync<Model?>(InsertModelSql, item, transaction)
                .ConfigureAwait(false);

            return result;
        }


        /// <summary>
        /// A transaction supplied by the caller is used as is and left uncommitted, so the caller
        /// decides when the delete becomes permanent. Without one, a local transaction wraps the
        /// delete and commits it.
        /// </summary>
        public bool DeleteById(int modelId, IDbTransaction? transaction = null)
        {
            bool result;
            if (transaction != null)
                result = DeleteModel(modelId, transaction);
            else
                using (transaction = _connection.BeginTransaction())
                {
                    result = DeleteModel(modelId, transaction);
                    transaction.Commit();
                }

            return result;
        }

        /// <summary>
        /// Order matters: versions go first through the version repository, then the per-model
        /// schema is dropped, then the Model row is deleted. The drop uses SQL that SchemaBuilder
        /// builds for the connection's database type, and all three steps share the transaction.
        /// Returns true only when the Model row itself was deleted.
        /// </summary>
        private bool DeleteModel(int modelId, IDbTransaction transaction)
        {
            _modelVersionRepository.DeleteByModelId(modelId, transaction);
            var schemaBuilder = SchemaBuilder.Create(_connection.GetDatabaseType());
            _connection.Execute(schemaBuilder.DropSchema($"Model{modelId}"), null, transaction);
            var result = _connection.Execute("DELETE FROM dbo.Model WHERE Id = @modelId", new { modelId }, transaction);
            return result > 0;
        }

        private async Task<bool> DeleteModelAsync(int modelId, IDbTransaction transaction)
        {
            await _modelVersionRepository.DeleteByModelIdAsync(modelId, transaction).ConfigureAwait(false);
            var schemaBuilder = SchemaBuilder.Create(_connection.GetDatabaseType());
            await _connection.ExecuteAsync(schemaBuilder.DropSchema($"Model{modelId}"), null, transaction)
                .ConfigureAwait(false);
            var result = await _connection
                .ExecuteAsync("DELETE FROM dbo.Model WHERE Id = @modelId", new { modelId }, transaction)
                .ConfigureAwait(false);
            return result > 0;
        }

        /// <summary>
        /// Follows the same transaction ownership rule as DeleteById.
        /// </summary>
        public async Task<bool> DeleteByIdAsync(int modelId, IDbTransaction? transaction = null,
            CancellationToken cancellationToken = default)
        {
            bool result;
            if (transaction != null)
                result = await DeleteModelAsync(modelId, transaction).ConfigureAwait(false);
            else
                using (transaction = _connection.BeginTransaction())
                {
                    result = await DeleteModelAsync(modelId, transaction).ConfigureAwait(false);
                    transaction.Commit();
                }

            return result;
        }

        /// <summary>
        /// Returns false without deleting when no model has the Guid. Otherwise the delete goes
        /// through DeleteByIdAsync, which starts and commits its own transaction when none was
        /// passed.
        /// </summary>
        public async Task<bool> DeleteByGuidAsync(Guid modelGuid, IDbTransaction? transaction = null,
            CancellationToken cancellationToken = default)
        {
            // The guid lookup and the delete both run in the caller's transaction.
            var foundModel = await _connection.QueryFirstOrDefaultAsync<Model?>(
                    "select * from dbo.Model where Guid = @modelGuid", new { modelGuid }, transaction)
                .ConfigureAwait(false);

            if (foundModel == null)
            {
                return false;
            }

            var result = await DeleteByIdAsync(foundModel.Id, transaction, cancellationToken).ConfigureAwait(false);
            return result;
        }

        /// <summary>
        /// Passing buffered true reads every id before the loop, so the reader is closed before
        /// each delete runs commands on the same connection. With a null transaction, each model is
        /// deleted and committed in its own transaction, so a failure midway leaves the earlier
        /// models deleted. The method returns true however many models were removed.
        /// </summary>
        public bool DeleteByProjectId(int projectId, IDbTransaction? transaction = null)
        {
            var sql = "select Id from [dbo].[Model] where ProjectId = @projectId";
            var ids = _connection.Query<int>(sql, new { projectId }, transaction, true);
            foreach (var id in ids)
            {
                DeleteById(id, transaction);
            }

            return true;
        }

        /// <summary>
        /// QueryAsync buffers by default, so here too the ids are fully read before the deletes
        /// start.
        /// </summary>
        public async Task<bool> DeleteByProjectIdAsync(int projectId, IDbTransaction? transaction = null)
        {
            var sql = "select Id from [dbo].[Model] where ProjectId = @projectId";
            var ids = await _connection.QueryAsync<int>(sql, new { projectId }, transaction).ConfigureAwait(false);
            foreach (var id in ids)
            {
                await DeleteByIdAsync(id, transaction).ConfigureAwait(false);
            }

            return true;
        }
    }
}
