/*
 * Inserts, updates and deletes objects in a model version's tables, and runs grouping, item,
 * detail and instance queries against them. Bulk inserts pass the rows to a BulkObjectInserter
 * once the lightweight column catalog has been checked. Updates and deletes get command text from
 * ObjectModificationBuilder and a SourceId condition from BuildWhereCondition, joined with
 * string.Format. They bind parameters and run in their own transaction, and can read back
 * (sourceId, sourceDocumentId) pairs. The read methods check the query type, write SQL with
 * SqlQueryVisitor from the column catalog and hand the data reader to a reader for that result
 * type. Unique index violations during insert and update surface as BucketObjectException.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Assemble.Common.Caching;
using Assemble.Common.Dto;
using Assemble.Common.Environment;
using Assemble.Data.Core;
using Assemble.Data.Interfaces;
using Assemble.Data.Readers;
using Assemble.Data.SqlBuilder;
using Assemble.Domain.Entities;
using Assemble.Domain.Entities.Takeoff;
using Assemble.Domain.Exceptions;
using Assemble.Domain.Interfaces;

namespace Assemble.Data.Repositories
{
    public partial class TakeoffRepository : ITakeoffRepository, IMergeInstances
    {
        /// <summary>
        /// Keeps only the (metadata, value) pairs whose value is non-null and checks that they
        /// cover RequiredColumnsForInsertObject by column name. Only SourceId and SourceDocumentId
        /// may be left out. Example: required {Name, SourceId, SourceDocumentId} with Name set and
        /// both ids null leaves two missing, which is accepted. A 0 is appended for
        /// SourceDocumentId when the catalog has that column. Any other gap throws
        /// ArgumentOutOfRangeException.
        /// </summary>
        private async Task<List<(LightweightPropertyMetadata, object)>> ValidateAndFindPropertiesWithValueAsync(
            ModelVersion modelVersion,
            IEnumerable<(LightweightPropertyMetadata, object)> objectToInsert,
            CancellationToken cancellationToken)
        {
            // Columns required for insert
            var missingColumns = new HashSet<string>(RequiredColumnsForInsertObject);

            // Calculate properties that have a value
            var propertiesWithValue = new List<(LightweightPropertyMetadata, object)>();
            foreach(var property in objectToInsert)
            {
                // A required column whose value is null counts as missing, because null pairs are
                // never added.
                if(property.Item2 != null)
                {
                    propertiesWithValue.Add(property);
                    // Removing a name that is not required does nothing, so optional columns pass
                    // through without affecting the check.
                    missingColumns.Remove(property.Item1.ColumnName);
                }
            }

            // Check that the properties that have a value represent a complete row
            if(missingColumns.Count > 0)
            {
                bool acceptableColumnsMissing = false;

                // More than two missing columns can never be acceptable, since only the two id
                // columns can be excused.
                if(missingColumns.Count <= 2)
                {
                    var sourceDocumentIdMissing = missingColumns.Contains("SourceDocumentId");
                    var sourceIdMissing = missingColumns.Contains("SourceId");

                    var lightweightColumnCatalog = await GetLightweightColumnCatalogAsync(modelVersion, cancellationToken).ConfigureAwait(false);
                    // Null when the catalog has no SourceDocumentId column; this decides both
                    // whether a lone missing SourceDocumentId is accepted and whether the default
                    // 0 is added.
                    var lightweightSourceDocumentIdColumnQuantity = lightweightColumnCatalog.Metadata.Where(c => c.ColumnName == "SourceDocumentId").FirstOrDefault(); // May be null

                    // Traced cases: missing {SourceId} is accepted. Missing {SourceDocumentId} is
                    // accepted only if the catalog lacks that column. Missing {SourceId,
                    // SourceDocumentId} is always accepted. Missing {SourceId, Name} fails.
                    acceptableColumnsMissing = (missingColumns.Count == 2 && sourceDocumentIdMissing && sourceIdMissing) || // SourceId and SourceDocumentId are missing
                        (missingColumns.Count == 1 && (sourceIdMissing || (sourceDocumentIdMissing && lightweightSourceDocumentIdColumnQuantity == null))); // SourceId is missing or SourceDocumentId is missing and the extra property 'SourceDocumentId' is not present

                    // The default is only supplied when both ids are absent; if only SourceId is
                    // missing, SourceDocumentId already has a value in the list.
                    if(sourceDocumentIdMissing && sourceIdMissing && lightweightSourceDocumentIdColumnQuantity != null)
                    {
                        // Supply default value for SourceDocumentId of 0
                        propertiesWithValue.Add((lightweightSourceDocumentIdColumnQuantity, 0));
                    }
                }

                if(!acceptableColumnsMissing)
                {
                    // The message lists the remaining missing names joined by commas, for example
                    // "SourceId,Name".
                    throw new ArgumentOutOfRangeException(
                        nameof(objectToInsert),
                        "Required columns are missing or values are null: " + string.Join(",", missingColumns));
                }
            }

            return propertiesWithValue;
        }

        /// <summary>
        /// Runs a prepared insert command inside the caller's transaction and returns the first
        /// column of the first result row as a long. Every column name in propertiesWithValue must
        /// be a key of propertyParameterNameMap, or the dictionary lookup throws
        /// KeyNotFoundException.
        /// </summary>
        private async Task<long> InsertSingleObjectAsync(
            AssembleSqlConnection connection,
            string insertCommand,
            Dictionary<string, string> propertyParameterNameMap,
            List<(LightweightPropertyMetadata, object)> propertiesWithValue,
            SqlTransaction transaction,
            CancellationToken cancellationToken = default)
        {
            using(var command = connection.CreateCommand(insertCommand))
            {
                // A null transaction throws here, before any parameter is bound or the command is
                // executed.
                command.Transaction = transaction ?? throw new ArgumentNullException(nameof(transaction));

                // Bind values
                foreach(var (property, value) in propertiesWithValue)
                {
                    var parameterName = propertyParameterNameMap[property.ColumnName];
                    // ADO.NET treats a null parameter value as not supplied, so DBNull.Value is
                    // needed to send SQL NULL.
                    command.Parameters.AddWithValue(parameterName, value ?? DBNull.Value);
                }

                command.CommandTimeout = CommandTimeout;
                try
                {
                    var id = await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false);
                    // Convert.ToInt64 turns a null scalar, which is what a result with no rows
                    // gives, into 0.
                    return Convert.ToInt64(id);
                }
                catch(SqlException ex)
                {
                    // A primary key violation is reported as ObjectWithSourceIdAlreadyExists;
                    // every other SQL error is rethrown unchanged with its stack trace.
                    if(ex.Number == (int)SqlServerErrorCode.PrimaryKeyConstraintViolation)
                    {
                        // The row was already inserted because the source id already exists
                        throw new BucketObjectException("The object's source id already existed",
                            BucketObjectExceptionCode.ObjectWithSourceIdAlreadyExists);
                    }
                    throw;
                }
            }
        }

        /// <summary>
        /// Validates the arguments, then inserts one object through InsertObjectAsync or several
        /// through the bulk inserter. A unique index violation from either path becomes a
        /// BucketObjectException.
        /// </summary>
        public async Task<List<long>> InsertObjectsAsync(
            ModelVersion modelVersion,
            IList<IList<(LightweightPropertyMetadata, object)>> objectsToInsert,
            bool isSequencing = false,
            CancellationToken cancellationToken = default)
        {
            #region Parameter validation

            if(modelVersion == null)
            {
                throw new ArgumentNullException(nameof(modelVersion));
            }
            if(string.IsNullOrWhiteSpace(modelVersion.SchemaName))
            {
                throw new ArgumentOutOfRangeException(
                    nameof(modelVersion), "Model version schema does not exist.");
            }
            if (objectsToInsert == null)
            {
                throw new ArgumentNullException(nameof(objectsToInsert));
            }
            // An empty list returns null rather than an empty list, unlike UpdateObjectsAsync and
            // DeleteObjectsAsync, so callers must handle null.
            if (objectsToInsert.Count == 0)
            {
                return null;
            }
            // A null entry throws ArgumentException before anything is written.
            if(objectsToInsert.Any(o => o == null))
            {
                throw new ArgumentException("List must not contain null object.", nameof(objectsToInsert));
            }

            #endregion Parameter validation

            try
            {
                if (objectsToInsert.Count == 1)
                {
                    // If only one instance is to be inserted, this instance is inserted
                    // by a slightly different method which will result in a better performance.
                    var id = await InsertObjectAsync(modelVersion, objectsToInsert.First(), isSequencing, cancellationToken).ConfigureAwait(false);
                    return new List<long>() { id };
                }

                // Only reached with two or more objects, because the single-object branch returns
                // above.
                await CheckLightweightColumnCatalogAsync(modelVersion, cancellationToken).ConfigureAwait(false);

                // Use BulkObjectInserter to insert the instances in bulk
                using (var inserter = BulkObjectInserter.Create(Connection.GetDatabaseType()))
                {
                    // The inserter gets the underlying connection and no explicit transaction from
                    // this method; the using block disposes it after the awaited insert finishes.
                    return await inserter.InsertAsync(
                        Connection.Underlying,
                        modelVersion,
                        objectsToInsert,
                        isSequencing,
                        null,
                        cancellationToken).ConfigureAwait(false);
                }
            }
            catch(SqlException ex)
            {
                // Only UniqueIndexViolation is translated. Any other SqlException, from the single
                // or the bulk path, is rethrown by the bare throw below.
                switch ((SqlServerErrorCode)ex.Number)
                {
                    case SqlServerErrorCode.UniqueIndexViolation:
                        throw new BucketObjectException("Cannot insert duplicate key in property with unique state.", ex,
                            BucketObjectExceptionCode.UniquePropertyInsertionViolation);
                    default:
                        break;
                }

                throw;
            }
        }

        /// <summary>
        /// Sets the given properties on every row whose SourceId is in sourceIds and, when
        /// sourceDocumentId has a value, whose SourceDocumentId equals it. It returns the affected
        /// (sourceId, sourceDocumentId) pairs, or null when returnUpdatedIds is false.
        /// </summary>
        public async Task<List<(long sourceId, long? sourceDocumentId)>> UpdateObjectsAsync(
            ModelVersion modelVersion,
            IEnumerable<(LightweightPropertyMetadata, object)> propertiesToUpdate,
            IEnumerable<long> sourceIds,
            long? sourceDocumentId,
            bool returnUpdatedIds = true,
            bool isChangeSequencing = false,
            CancellationToken cancellationToken = default)
        {
            #region Parameter validation

            if (modelVersion == null)
            {
                throw new ArgumentNullException(nameof(modelVersion));
            }
            if (propertiesToUpdate == null)
            {
                throw new ArgumentNullException(nameof(propertiesToUpdate));
            }
            if (sourceIds == null)
            {
                throw new ArgumentNullException(nameof(sourceIds));
            }

            // Materialised so counts and index access work. With no properties or no ids, the
            // method returns before any catalog check or database call.
            var propertiesAndValues = propertiesToUpdate.ToList();
            var sourceIdsToUpdate = sourceIds.ToList();

            // Return immediately if there is nothing to do
            if (propertiesAndValues.Count == 0 || sourceIdsToUpdate.Count == 0)
            {
                // Matches the non-empty result shape: an empty list when ids are requested, null
                // otherwise.
                return returnUpdatedIds ? new List<(long sourceId, long? sourceDocumentId)>() : null;
            }

            #endregion Parameter validation

            // Build update command text
            var databaseType = Connection.GetDatabaseType();
            var modificationBuilder = ObjectModificationBuilder.Create(databaseType);
            await CheckLightweightColumnCatalogAsync(modelVersion, cancellationToken).ConfigureAwait(false);
            // The builder sees only the metadata, not the values, and outputs a map from column
            // name to parameter name; values are bound later through that same map.
            var commandText = modificationBuilder.BuildUpdateCommand(
                modelVersion,
                propertiesAndValues.Select(x => x.Item1),
                returnUpdatedIds,
                isChangeSequencing,
                out var propertyParameterNameMap);

            // The map's keys are passed as the names BuildWhereCondition must avoid when it
            // chooses the id and document id parameter names.
            var (conditionText, sourceIdParameterNames, sourceDocumentIdParameterName) = BuildWhereCondition(
                propertyParameterNameMap.Keys, sourceIdsToUpdate.Count, sourceDocumentId.HasValue);

            // string.Format places the condition at the command text's {0} slot; any other braces
            // in the command text are also read by Format.
            var sql = string.Format(commandText, conditionText);

            List<(long, long?)> updatedIds;
            try
            {
                // Use transaction
                using(var transaction = Connection.Underlying.BeginTransaction())
                {
                    using(var command = Connection.CreateCommand(sql))
                    {
                        command.Transaction = transaction;

                        // Assign values to the parameters
                        foreach(var (property, value) in propertiesToUpdate)
                        {
                            var parameterName = propertyParameterNameMap[property.ColumnName];
                            command.Parameters.AddWithValue(parameterName, value ?? DBNull.Value);
                        }

                        // The i-th chosen parameter name binds the i-th source id, so both lists
                        // must stay in the same order.
                        for(int i = 0; i < sourceIdsToUpdate.Count; i++)
                        {
                            command.Parameters.AddWithValue(sourceIdParameterNames[i], sourceIdsToUpdate[i]);
                        }

                        if(sourceDocumentId.HasValue)
                        {
                            command.Parameters.AddWithValue(sourceDocumentIdParameterName, sourceDocumentId.Value);
                        }

                        // Column 0 is read as the source id and column 1 as a nullable document
                        // id, so the command built with returnUpdatedIds must return those columns
                        // in that order.
                        if(returnUpdatedIds)
                        {
                            updatedIds = new List<(long, long?)>();
                            using(var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false))
                            {
                                while(await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
                                {
                                    var sourceId = reader.GetInt64(0);
                                    var documentId = reader.GetNullableInt64(1);
                                    updatedIds.Add((sourceId, documentId));
                                }
                            }
                        }
                        else
                        {
                            await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
                            updatedIds = null;
                        }
                    }
                    transaction.Commit();
                }
            }
            catch(SqlException ex)
            {
                // Uses the same exception code as the insert path, so callers cannot tell an
                // update conflict from an insert conflict by code alone.
                switch((SqlServerErrorCode)ex.Number)
                {
                    case SqlServerErrorCode.UniqueIndexViolation:
                        throw new BucketObjectException("Cannot update value in property with unique state.", ex,
                            BucketObjectExceptionCode.UniquePropertyInsertionViolation);
                    default:
                        break;
                }

                throw;
            }

            return updatedIds;
        }

        /// <summary>
        /// Builds the WHERE condition for selecting objects by their <c>SourceId</c> column.
        /// </summary>
        /// <returns>
        /// WHERE condition, parameter names for the source ids, and the source document id parameter name.
        /// </returns>
        private (string, List<string>, string) BuildWhereCondition(
            IEnumerable<string> existingParameterNames,
            int sourceIdCount,
            bool includeDocumentId)
        {
            // Names already used by the command, so the id parameter names chosen below can be
            // checked against them.
            var existingParameterNamesSet = new HashSet<string>(existingParameterNames);
            var condition = new StringBuilder();
            var sourceIdParameterNames = new List<string>(sourceIdCount);

            // The condition fragments are written with the SQL Server fragment builder.
            var fragmentBuilder = FragmentBuilder.Create(DatabaseType.SqlServer);
            fragmentBuilder.AppendColumnName("SourceId", condition);

            // Example: one id gives SourceId = followed by a parameter based on "id". Three ids
            // give SourceId in (...) with names based on "id1", "id2", "id3". A count of 0 would
            // produce an empty in (), but both callers return before calling with zero ids.
            if (sourceIdCount == 1)
            {
                condition.Append('=');
                sourceIdParameterNames.Add(fragmentBuilder.ChooseDataParameterName("id", existingParameterNamesSet));
                fragmentBuilder.AppendParameterName(sourceIdParameterNames[0], condition);
            }
            else
            {
                condition.Append(" in (");
                for (int i = 0; i < sourceIdCount; i++)
                {
                    sourceIdParameterNames.Add(fragmentBuilder.ChooseDataParameterName($"id{i + 1}", existingParameterNamesSet));
                }
                fragmentBuilder.AppendParameterNameList(sourceIdParameterNames, ",", false, condition);
                condition.Append(')');
            }

            // The third tuple element is null here; callers only bind the document id parameter
            // when sourceDocumentId has a value, which is the same flag.
            if (!includeDocumentId)
            {
                return (condition.ToString(), sourceIdParameterNames, null);
            }

            // The document id test is joined with "and", so only rows matching both the id list
            // and the document id are selected.
            condition.Append(" and ");
            fragmentBuilder.AppendColumnName("SourceDocumentId", condition);
            condition.Append('=');
            var parameterName = fragmentBuilder.ChooseDataParameterName("documentid", existingParameterNamesSet);
            fragmentBuilder.AppendParameterName(parameterName, condition);

            return (condition.ToString(), sourceIdParameterNames, parameterName);
        }

        /// <summary>
        /// Removes rows by SourceId and, optionally, SourceDocumentId in one transaction. It
        /// returns the deleted (sourceId, sourceDocumentId) pairs, or null when returnDeletedIds is
        /// false. Unlike insert and update, SqlExceptions here propagate unchanged.
        /// </summary>
        public async Task<List<(long sourceId, long? sourceDocumentId)>> DeleteObjectsAsync(
            ModelVersion modelVersion,
            IEnumerable<long> sourceIds,
            long? sourceDocumentId,
            bool returnDeletedIds = true,
            CancellationToken cancellationToken = default)
        {
            #region Parameter validation

            if (modelVersion == null)
            {
                throw new ArgumentNullException(nameof(modelVersion));
            }
            if (string.IsNullOrWhiteSpace(modelVersion.SchemaName))
            {
                throw new ArgumentOutOfRangeException(
                    nameof(modelVersion), "Model version schema does not exist.");
            }
            if (sourceIds == null)
            {
                throw new ArgumentNullException(nameof(sourceIds));
            }

            var sourceIdsToDelete = sourceIds.ToList();

            // Return immediately if there is nothing to do
            if (sourceIdsToDelete.Count == 0)
            {
                // Returns before any catalog check or database call, with the same result shape as
                // a real delete.
                return returnDeletedIds ? new List<(long sourceId, long? sourceDocumentId)>() : null;
            }

            #endregion Parameter validation

            // Build delete command text
            var databaseType = Connection.GetDatabaseType();
            var modificationBuilder = ObjectModificationBuilder.Create(databaseType);
            await CheckLightweightColumnCatalogAsync(modelVersion, cancellationToken).ConfigureAwait(false);
            // Only the model version and the return flag go to the builder, because a delete binds
            // no property values.
            var commandText = modificationBuilder.BuildDeleteCommand(modelVersion, returnDeletedIds);

            // An empty name set is passed because the delete command has no other parameters the
            // chosen names could clash with.
            var (conditionText, sourceIdParameterNames, sourceDocumentIdParameterName) = BuildWhereCondition(
                Array.Empty<string>(), sourceIdsToDelete.Count, sourceDocumentId.HasValue);

            var sql = string.Format(commandText, conditionText);

            List<(long, long?)> deletedIds;

            // Use transaction
            using(var transaction = Connection.Underlying.BeginTransaction())
            {
                using(var command = Connection.CreateCommand(sql))
                {
                    command.Transaction = transaction;

                    for(int i = 0; i < sourceIdsToDelete.Count; i++)
                    {
                        command.Parameters.AddWithValue(sourceIdParameterNames[i], sourceIdsToDelete[i]);
                    }

                    if(sourceDocumentId.HasValue)
                    {
                        command.Parameters.AddWithValue(sourceDocumentIdParameterName, sourceDocumentId.Value);
                    }

                    // Column 0 is read as the source id and column 1 as a nullable document id, as
                    // in UpdateObjectsAsync.
                    if(returnDeletedIds)
                    {
                        deletedIds = new List<(long, long?)>();
                        using(var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false))
                        {
                            while(await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
                            {
                                var sourceId = reader.GetInt64(0);
                                var documentId = reader.GetNullableInt64(1);
                                deletedIds.Add((sourceId, documentId));
                            }
                        }
                    }
                    else
                    {
                        await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
                        deletedIds = null;
                    }
                }
                transaction.Commit();
            }

            return deletedIds;
        }

        /// <summary>
        /// Produces, as out parameters, the quantity metadata and the SQL text for an AllObjects
        /// query on this model version. Callers execute the SQL and read the rows with the
        /// metadata.
        /// </summary>
        private void GetAllObjectsForModelVersionCommon(ModelVersion modelVersion,
            out Dictionary<string, PropertyMetadata> metadata, out string sql)
        {
            var columnCatalog = modelVersion.ColumnCatalog;

            // Pass quantity metadata to the caller.
            metadata = columnCatalog.QuantityMetadata;

            // Build query for retrieving all objects
            var query = new Query()
            {
                QueryType = QueryType.AllObjects,
                Datasource = modelVersion.ModelDatasource,
                AssemblyCodeMaxLevel = AssemblyCodeDepth(modelVersion),
                AssemblyCodeProjectId = modelVersion.ProjectId,
                TurnOffCurtainWallGhostFilter = _environmentService.GetSettingBool("turn-off-curtain-wall-ghost-filter", false)
            };

            // The curtain wall ghost filter setting defaults to false when the environment does
            // not define it.
            sql = SqlQueryVisitor.Write(query, columnCatalog);
        }

        /// <summary>
        /// Returns true only when every field of the grouping is known for the model version. A
        /// field is known if it is a catalog metadata key, a custom assembly code column name or
        /// AssemblyCodeLevel1 to AssemblyCodeLevelN, where N is the assembly code depth. A missing
        /// schema or an IfcOpenShell model whose grouping mentions AssemblyCodeLevel returns false.
        /// </summary>
        public bool GroupingValid(TakeoffGrouping grouping, ModelVersion modelVersion)
        {
            if (modelVersion == null || string.IsNullOrWhiteSpace(modelVersion.SchemaName))
            {
                return false;
            }

            if (modelVersion.ModelDatasource == Datasource.IfcOpenShell && grouping.Properties.Contains("AssemblyCodeLevel"))
            {
                return false;
            }

            CheckColumnCatalog(modelVersion);
            var columnCatalog = modelVersion.ColumnCatalog;

            // Example: depth 3 adds AssemblyCodeLevel1 to AssemblyCodeLevel3, so a grouping using
            // AssemblyCodeLevel4 fails. Union removes duplicate names, which keeps ToDictionary
            // from throwing on a repeated key.
            var validGroupings = columnCatalog.MetadataDictionary.Keys
                .Union(columnCatalog.AssemblyCodeCustomColumns.Select(column => column.Name))
                .Union(Enumerable.Range(1, AssemblyCodeDepth(modelVersion))
                    .Select(num => "AssemblyCodeLevel" + num))
                .ToDictionary(s => s);
            
            // A grouping with no fields passes, because All is true on an empty sequence.
            return grouping.GetFieldList().All(validGroupings.ContainsKey);
        }
        
        /// <summary>
        /// Async counterpart of GroupingValid with the same rules; it awaits the catalog check and
        /// the assembly code depth instead of blocking.
        /// </summary>
        public async Task<bool> GroupingValidAsync(TakeoffGrouping grouping, ModelVersion modelVersion)
        {
            if (modelVersion == null || string.IsNullOrWhiteSpace(modelVersion.SchemaName))
            {
                return false;
            }

            if (modelVersion.ModelDatasource == Datasource.IfcOpenShell && grouping.Properties.Contains("AssemblyCodeLevel"))
            {
                return false;
            }

            await CheckColumnCatalogAsync(modelVersion, true, default(CancellationToken)); // Since this logic is also present in the non-async variant it is rather ok to not perform cancellation.
            var columnCatalog = modelVersion.ColumnCatalog;

            // The depth is awaited inside the expression, so the catalog is already loaded by the
            // time the level names are built.
            var validGroupings = columnCatalog.MetadataDictionary.Keys
                .Union(columnCatalog.AssemblyCodeCustomColumns.Select(column => column.Name))
                .Union(Enumerable.Range(1,
                        await AssemblyCodeDepthAsync(modelVersion))
                    .Select(num => "AssemblyCodeLevel" + num))
                .ToDictionary(s => s);

            return grouping.GetFieldList().All(validGroupings.ContainsKey);
        }

        /// <summary>
        /// Runs a GroupBy query and reads the groups with the catalog's quantity metadata. A
        /// missing schema returns an empty list before the query type is checked; any other query
        /// type throws InvalidOperationException.
        /// </summary>
        public IEnumerable<TakeoffGroup> GetGroupByForModelVersion(Query query, ModelVersion modelVersion)
        {
            if (modelVersion == null || string.IsNullOrWhiteSpace(modelVersion.SchemaName))
            {
                return new List<TakeoffGroup>();
            }

            if (query.QueryType != QueryType.GroupBy)
            {
                throw new InvalidOperationException("Query type must be 'GroupBy'.");
            }

            CheckColumnCatalog(modelVersion);
            var columnCatalog = modelVersion.ColumnCatalog;

            var metadata = columnCatalog.QuantityMetadata;
            // The same column catalog supplies both the SQL text and the metadata the reader uses,
            // so columns in the result line up with the metadata.
            var sql = SqlQueryVisitor.Write(query, columnCatalog);

            using (var sqlCommand = Connection.CreateCommand(sql))
            {
                sqlCommand.CommandTimeout = CommandTimeout;
                using (var dataReader = sqlCommand.ExecuteReader())
                {
                    return TakeoffGroupReader.Read(dataReader, metadata);
                }
            }
        }

        /// <summary>
        /// Runs an Items query for a group and reads the items, using the same guard order as
        /// GetGroupByForModelVersion: an empty list for a missing schema, then the query type
        /// check.
        /// </summary>
        public IEnumerable<TakeoffItem> GetItemsForGroupBy(Query query, ModelVersion modelVersion)
        {
            if (modelVersion == null || string.IsNullOrWhiteSpace(modelVersion.SchemaName))
            {
                return new List<TakeoffItem>();
            }

            if (query.QueryType != QueryType.Items)
            {
                throw new InvalidOperationException("Query type must be 'Items'.");
            }

            CheckColumnCatalog(modelVersion);
            var columnCatalog = modelVersion.ColumnCatalog;
            var metadata = columnCatalog.QuantityMetadata;
            var sql = SqlQueryVisitor.Write(query, columnCatalog);

            using (var sqlCommand = Connection.CreateCommand(sql))
            {
                sqlCommand.CommandTimeout = CommandTimeout;
                using (var dataReader = sqlCommand.ExecuteReader())
                {
                    return TakeoffItemReader.Read(dataReader, metadata);
                }
            }
        }

        /// <summary>
        /// Runs a Details query. It builds a new ModelVersionColumnCatalog from metadata scoped to
        /// the query and a second catalog for the model version, instead of using
        /// modelVersion.ColumnCatalog.
        /// </summary>
        public IEnumerable<TakeoffDetail> GetDetailsForInstance(Query query, ModelVersion modelVersion)
        {
            if (modelVersion == null || string.IsNullOrWhiteSpace(modelVersion.SchemaName))
            {
                return new List<TakeoffDetail>();
            }

            if (query.QueryType != QueryType.Details)
            {
                throw new InvalidOperationException("Query type must be 'Details'.");
            }

            var scopedMetadata = GetScopedMetadata(query, modelVersion);
            // Both the SQL writer and the metadata passed to the reader come from this scoped
            // catalog.
            var columnCatalog = new ModelVersionColumnCatalog(Connection, modelVersion, scopedMetadata,
                new ModelVersionColumnCatalog(Connection, modelVersion), _cacheService);

            var metadata = columnCatalog.QuantityMetadata;
            var sql = SqlQueryVisitor.Write(query, columnCatalog);

            using (var sqlCommand = Connection.CreateCommand(sql))
            {
                sqlCommand.CommandTimeout = CommandTimeout;
                using (var dataReader = sqlCommand.ExecuteReader())
                {
                    return TakeoffDetailReader.Read(dataReader, metadata);
                }
            }
        }

        /// <summary>
        /// Runs an Instances query and reads the instances with the quantity metadata that includes
        /// currency, passing the model version to the reader as well.
        /// </summary>
        public IEnumerable<TakeoffInstance> GetInstancesForItem(Query query, ModelVersion modelVersion)
        {
            if (modelVersion == null || string.IsNullOrWhiteSpace(modelVersion.SchemaName))
            {
                return new List<TakeoffInstance>();
            }

            if (query.QueryType != QueryType.Instances)
            {
                throw new InvalidOperationException("Query type must be 'Instances'.");
            }

            CheckColumnCatalog(modelVersion);
            
            var metadata = modelVersion.ColumnCatalog.QuantityMetadataWithCurrency;
            var sql = SqlQueryVisitor.Write(query, modelVersion.ColumnCatalog);

            using (var sqlCommand = Connection.CreateCommand(sql))
            {
                sqlCommand.CommandTimeout = CommandTimeout;
                using (var dataReader = sqlCommand.ExecuteReader())
                {
                    // The metadata is turned into a new Dictionary with the same keys and values
                    // before it is passed to the reader.
                    return TakeoffInstanceReader.Read(dataReader, metadata.ToDictionary(k => k.Key, v => v.Value), modelVersion);
                }
            }
        }
    }
}
