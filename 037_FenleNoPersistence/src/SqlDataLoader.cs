/*
 * Builds and fills the SQL Server schema for one model version. LoadModelVersionData drives the
 * synchronous path. LoadInventoryData analyzes sparsity, creates the schema and bulk-copies the
 * inventory into the Data table. It then carries forward assemble column values and DriveLinks
 * from the previous version, fills the Quantity table, and calls FinishCreateModelVersionSchema
 * for the column catalogs, units and DeltaTime triggers. RunPostLoad follows with derived columns,
 * color overrides, catalog optimization, index rebuilds and merged-PK mapping, and a failure
 * anywhere drops the version's schema objects and rethrows. The async methods run schema creation,
 * completion and deletion on their own, and all static methods share the lazily read bulk-copy
 * timeout and the sparse column set threshold that the constructor stores.
 */
using System.Data;
using System.Data.Common;

namespace FenleNo.Persistence
{
    using System;
    using System.Collections.Generic;
    using System.Data.SqlClient;
    using System.Diagnostics;
    using System.Linq;
    using System.Threading;
    using System.Threading.Tasks;
    using Assemble.Common.Core;
    using Assemble.Common.Core.Converters;
    using Assemble.Common.Core.Utility;
    using Assemble.Common.Data;
    using Assemble.Common.Data.Core;
    using Assemble.Common.Extensions;
    using Assemble.Data;
    using Assemble.Data.Interfaces;
    using Assemble.Data.Readers;
    using Assemble.Data.Repositories;
    using Assemble.Domain;
    using Assemble.Domain.BusinessObjects;
    using Assemble.Domain.Entities;
    using Assemble.Domain.Exceptions;
    using Assemble.Domain.Persistence;
    using Assemble.Domain.Transport;
    using Assemble.Domain.Utility;
    using Assemble.Public.Logging;
    using Dapper;
    using Microsoft.Extensions.Logging;
    using Newtonsoft.Json;
    using SourceColumnInformation = Domain.Persistence.SourceColumnInformation;
    using ILogger = Microsoft.Extensions.Logging.ILogger;

    /// <summary>
    /// The constructor, the repository field and GetNumericConfigSettingValue are the only instance
    /// members; everything else is static, so constructing a loader matters only for setting the
    /// shared sparse threshold.
    /// </summary>
    public class SqlDataLoader
    {
	    /// <summary>
	    /// One logger shared by every static method of the class.
	    /// </summary>
	    private static readonly Microsoft.Extensions.Logging.ILogger Logger = LoggerFactoryWrapper.GetCurrentClassLogger();

	    /// <summary>
	    /// Read only while the constructor runs, to look up the sparse threshold setting.
	    /// </summary>
	    private readonly IConfigurationSettingRepository _configurationSettingRepository;
	    public SqlDataLoader(IConfigurationSettingRepository configurationSettingRepository)
	    {
		    _configurationSettingRepository = configurationSettingRepository;
		    // The static threshold is overwritten by each construction, and the static loaders
		    // read whatever value the latest constructor stored. A missing or non-integer setting
		    // falls back to 5500.
		    _sparseColumnSetSizeThreshold = GetNumericConfigSettingValue("SparseColumnSetSizeThreshold") ?? DefaultSparseColumnSetSizeThreshold;
	    }

	    /// <summary>
	    /// Retrieve Numeric Configuration Setting from ConfigurationSettings Table
	    /// </summary>
	    /// <param name="settingName">Setting Key value</param>
	    /// <returns>Integer value or null</returns>
	    private int? GetNumericConfigSettingValue(string settingName)
	    {
		    // Find takes the first setting whose key matches; when none matches it yields null and
		    // the method returns null.
		    var configSetting = _configurationSettingRepository.Find((setting) => setting.SettingKey == settingName);
		    var result = default(int?);
		    if (configSetting != null)
		    {
			    // A value that does not parse also gives null, for example "6000" becomes 6000
			    // while "6k" becomes null, which the constructor then replaces with the default.
			    if (int.TryParse(configSetting.Value, out var temp))
			    {
				    result = temp;
			    }
		    }
			return result;
	    }

		/// <summary>
		/// PublishingCommandTimeout is read on first use and then cached for the life of the
		/// process.
		/// </summary>
		private static readonly Lazy<int> _bulkCopyTimeout = new Lazy<int>(() => AssembleSqlConnection.PublishingCommandTimeout);

		/// <summary>
		/// SqlBulkCopy sends rows to the server in batches of this size; for example 25,000 rows go
		/// as 10,000, 10,000 and 5,000.
		/// </summary>
		private const int BULKCOPY_BATCHSIZE = 10000;

		private const int DefaultSparseColumnSetSizeThreshold = 5500;

		/// <summary>
		/// Static yet assigned in the instance constructor, so it holds zero until a loader has
		/// been constructed.
		/// </summary>
		private static int _sparseColumnSetSizeThreshold;

		/// <summary>
		/// Table names inside each model version schema; loaders combine them with the schema name
		/// as [schema].[table].
		/// </summary>
		private const string DataTableName = "Data";
		private const string QuantityTableName = "Quantity";
		private const string ColumnCatalogTableName = "ColumnCatalog";
		/// <summary>
		/// The old publishing format uses SourceColumnCatalog per version; the newer format loads
		/// SourceColumnCatalogLookup and later links it to a model-level SourceColumnCatalog.
		/// </summary>
		public const string SourceColumnCatalogTableName = "SourceColumnCatalog";
		public const string SourceColumnCatalogLookupTableName = "SourceColumnCatalogLookup";
		private const string SettingType_ColumnPersistence = "ColumnPersistence";
		private const string HostSourceIdColumnName = "HostSourceId";
		private const string SourceDocumentIdColumnName = "SourceDocumentId";

		/// <summary>
		/// Template for a trigger on a version table: {0} is the schema, {1} the table and {2} the
		/// ModelVersion id. When the session's CONTEXT_INFO holds the fixed value in the script,
		/// the trigger returns early; otherwise any insert, update or delete stamps that version's
		/// DeltaTime with the current time.
		/// </summary>
		private const string TriggerSql = "\r\n\t\t\tcreate trigger [tr_{0}_{1}]\r\n\t\t\ton [{0}].[{1}]\r\n\t\t\tafter update, insert, delete\r\n\t\t\tas\r\n\t\t\tbegin\r\n                declare @Cinfo varbinary(128) \r\n                select @Cinfo = Context_Info() \r\n                if @Cinfo = 0xdeadbeef\r\n                begin\r\n                    return\r\n                end\r\n\t\t\t\tupdate ModelVersion set DeltaTime = getdate() where Id = {2}\r\n\t\t\tend";

		/// <summary>
		/// Exposes the lazily cached timeout so both bulk copy setups read the same value.
		/// </summary>
		private static int BULKCOPY_TIMEOUT => _bulkCopyTimeout.Value;

		/// <summary>
		/// Checks that property does not exist in data table before trying to add
		/// Add HasGeometry property in Data table
		/// </summary>
		/// <param name="connection"></param>
		/// <param name="version"></param>
		/// <param name="instances"></param>
		/// <param name="hasSourceDocumentId"></param>
		public static void AddHasGeometryProperty(AssembleSqlConnection connection, ModelVersion version, List<Instance> instances, bool hasSourceDocumentId)
		{
			// Passes the raw SqlConnection under the wrapper to the repository, which does the
			// work.
			TakeoffRepository.AddHasGeometryProperty(version, instances, hasSourceDocumentId, connection.Underlying);
		}

		/// <summary>
		/// Checks that property does not exist in data table before trying to add
		/// Add HasChildren property in Data table
		/// </summary>
		/// <param name="connection"></param>
		/// <param name="version"></param>
		/// <param name="hasSourceDocumentId"></param>
		public static void AddHasChildrenProperty(AssembleSqlConnection connection, ModelVersion version, bool hasSourceDocumentId)
		{
			// Called from RunPostLoad only when the Data table has a HostSourceId column.
			TakeoffRepository.AddHasChildrenProperty(version, hasSourceDocumentId, connection.Underlying);
		}

		/// <summary>
		/// Create Model Version Schema and Load Inventory Data
		/// </summary>
		/// <param name="connection"></param>
		/// <param name="inventory"></param>
		/// <param name="version"></param>
		/// <param name="prevSchemaName"></param>
		/// <param name="builder"></param>
		/// <param name="withExtendedEditing"></param>
		/// <param name="maximizeRowSizeStorage"></param>
		public static void LoadModelVersionData(AssembleSqlConnection connection, IEnumerable<AssembleObject> inventory, ModelVersion version, string prevSchemaName, SchemaBuilder builder, bool withExtendedEditing, bool maximizeRowSizeStorage)
		{
			// The data source is taken from the version itself, while the enum catalog is passed
			// along from version.EnumCatalog.
			var dataSource = version.ModelDatasource;
			try
			{
				// The full load has to finish before the post-load steps, because RunPostLoad
				// rebuilds indexes and updates rows in the tables this call fills.
				LoadInventoryData(connection, inventory, version.EnumCatalog, version, prevSchemaName, builder, dataSource, withExtendedEditing, maximizeRowSizeStorage);
				// Explicitly invoke GC after significant work is done
				GC.Collect(2, GCCollectionMode.Forced);
				// A forced full (generation 2) collection runs after each of the two heavy phases,
				// as the inline comments say.
				RunPostLoad(connection, version, prevSchemaName, builder, withExtendedEditing);
				// Explicitly invoke GC after significant work is done
				GC.Collect(2, GCCollectionMode.Forced);
			}
			catch (Exception exception)
			{
				// Cleanup is best effort: a failure while dropping is logged and swallowed, so the
				// original load exception is the one that propagates.
				try
				{
					Logger.LogError(exception, $"Failed to load inventory for ModelVersion {version.Id}");
					var dropSql = builder.GetDropStatements(version.SchemaName);
					SqlHelper.ExecuteSqlQueries(dropSql, connection);
				}
				catch (Exception ex)
				{
					Logger.LogError(ex, $"Failed to drop schema tables for ModelVersion {version.Id}");
				}

				// A bare throw keeps the original exception and its stack trace after the schema
				// objects are dropped.
				throw;
			}
		}

		/// <summary>
		/// Copy over assemble column values from earlier version using PublishForwardKey to build index
		/// </summary>
		/// <param name="dataTable"></param>
		/// <param name="previousDataTable"></param>
		/// <param name="assembleColumnNames"></param>
		/// <param name="connection"></param>
		public static void PublishForwardAssembleProperties(string dataTable, string previousDataTable, IList<string> assembleColumnNames, IDbConnection connection)
		{
			// Both arguments are schema names; ".Data" is appended to reach the table. Nothing
			// happens when there is no previous schema or no assemble columns to carry.
			if (!string.IsNullOrWhiteSpace(previousDataTable) && assembleColumnNames.Count > 0)
			{
				// For example previousDataTable "ModelVersion41" gives the table name
				// "ModelVersion41.Data" for object_id and col_length.
				var previousDataTableName = previousDataTable + ".Data";
				var sql = @"
                    select name 
                    from sys.columns 
                    where object_id = object_id(@tableName)
	                    and name in @columnNames";

				// Dapper expands the list into an IN clause, so this returns only those requested
				// names that actually exist as columns of the previous Data table.
				var dbColumnsInPreviousDataTableExistingInClause = connection.Query<dynamic>(sql, new { tableName = previousDataTableName, columnNames = assembleColumnNames }).ToList();

				if (dbColumnsInPreviousDataTableExistingInClause.Count > 0)
				{
					var hasColumnSourceDocumentIdCheck = @"select case when col_length(@tableName,'SourceDocumentId') is null then 0 else 1 end as HasSourceDocumentId";
                    // col_length returns null for a missing column, so the flag is 1 only when the
                    // previous Data table has SourceDocumentId; the generated SQL uses it to
                    // decide how rows are matched.
                    bool hasSourceDocumentId = connection.Query<dynamic>(hasColumnSourceDocumentIdCheck, new { tableName = previousDataTableName }).First().HasSourceDocumentId == 1;

                    // Only columns found in the previous table are passed, so the generated copy
                    // never names a column missing from the older schema.
                    var publishForwardSql = SqlQueryVisitor.GetPublishForwardSql(
					    dataTable,
					    previousDataTable,
					    dbColumnsInPreviousDataTableExistingInClause.Select(x => x.name as string),
						DataTableName, 
						hasSourceDocumentId);

				    connection.Execute(publishForwardSql);
				}
			}
		}

	    /// <summary>
	    /// Publish DriveLinks from previous model version
	    /// </summary>
	    /// <param name="modelVersion"></param>
	    /// <param name="connection"></param>
	    public static void PublishForwardDocumentsLinks(ModelVersion modelVersion, IDbConnection connection)
	    {
		    // Finds the newest earlier version of the same model and project whose PublishStatus
		    // is Completed; a lower Id alone is not enough.
		    var prevModelVersion = @"
                select top 1 a.Id from ModelVersion a
                inner join Model b on a.ModelId = b.Id
                where b.ProjectId = {0}
                    and b.Id = {1}
                    and a.Id < {2}
                    and a.PublishStatus = '{3}'
                order by a.Id desc".Formatter(modelVersion.ProjectId, modelVersion.ModelId, modelVersion.Id, ModelVersion.Completed);
		    // A null result means there is no completed predecessor, and no links are copied.
		    var prevModelVersionId = connection.ExecuteScalar<int?>(prevModelVersion);

		    if (prevModelVersionId != null)
		    {
			    string sql;
			    // For Inventor the stored ids are hex strings. Odd-length strings get a leading
			    // zero so CONVERT style 2, which reads hex without a 0x prefix, sees whole bytes;
			    // for example "ABC" becomes "0ABC", then 0x0ABC, then 2748 as bigint.
			    if (modelVersion.ModelDatasource == Datasource.Inventor)
			    {
				    // Old DriveLinks before 2.5.14.3 release has SourceIds in hex.  Need conversion to bigint
				    sql = @"with newDriveLinks (ProjectId, VersionId, FileId, InstanceId, SourceId, SourceDocumentId, SourceIdBigInt, SourceDocumentIdBigInt)
                            as 
                            (
	                            select ProjectId, VersionId, FileId, InstanceId, SourceId, SourceDocumentId,
	                            case 
		                            when len(SourceId) % 2 = 0 then cast(convert(varbinary, SourceId, 2) as bigint)
		                            else cast(convert(varbinary, '0'+SourceId, 2) as bigint)
		                            end as 
	                            SourceIdBigInt,
	                            case 
		                            when len(SourceDocumentId) % 2 = 0 then cast(convert(varbinary, SourceDocumentId, 2) as bigint)
		                            else cast(convert(varbinary, '0'+SourceDocumentId, 2) as bigint)
		                            end as 
	                            SourceDocumentIdBigInt
	                            from DriveLinks
		                            where ProjectId = {0} and VersionId = {1}
                            )".Formatter(modelVersion.ProjectId, prevModelVersionId);
			    }
			    else
			    {
				    // Other data sources store ids as decimal text, so a plain cast to bigint is
				    // used.
				    sql = @"with newDriveLinks (ProjectId, VersionId, FileId, InstanceId, SourceId, SourceDocumentId, SourceIdBigInt, SourceDocumentIdBigInt)
                            as 
                            (
	                            select ProjectId, VersionId, FileId, InstanceId, SourceId, SourceDocumentId,
	                            cast(SourceId as bigint) as SourceIdBigInt,
	                            cast(SourceDocumentId as bigint) as SourceDocumentIdBigInt
	                            from DriveLinks
		                            where ProjectId = {0} and VersionId = {1}
                            )".Formatter(modelVersion.ProjectId, prevModelVersionId);
			    }

			    // The CTE and the insert form one statement. Only links whose SourceId and
			    // SourceDocumentId pair matches a row in the new version's Data table are copied,
			    // re-stamped with the new version id.
			    sql += $@"insert into DriveLinks (ProjectId, VersionId, SourceId, SourceDocumentId, FileId, InstanceId)
	                        select a.ProjectId, {modelVersion.Id}, a.SourceId, a.SourceDocumentId, a.FileId, a.InstanceId
	                        from newDriveLinks a 
			                    inner join ModelVersion{modelVersion.Id}.Data b
			                    on a.SourceIdBigInt = b.SourceId and a.SourceDocumentIdBigInt = b.SourceDocumentId";

			    // The Data table must already be loaded when this runs, which is why
			    // LoadInventoryData calls it after the Data bulk copy.
			    connection.Execute(sql);
		    }
	    }

	    /// <summary>
	    /// Use query to create Model Version Schema in SQL
	    /// </summary>
	    /// <param name="connection"></param>
	    /// <param name="projectId"></param>
	    /// <param name="schemaName"></param>
	    /// <param name="modelSchemaName"></param>
	    /// <param name="builder"></param>
	    /// <param name="columnsToExclude"></param>
	    /// <param name="withExtendedEditing"></param>
	    public static async Task BeginCreateModelVersionSchemaAsync(AssembleSqlConnection connection, int? projectId, string schemaName, string modelSchemaName, SchemaBuilder builder, List<string> columnsToExclude, bool withExtendedEditing, CancellationToken cancellationToken = default)
	    {
		    // Any SqlException drops whatever part of the schema was created before the error is
		    // surfaced, so a failed creation leaves no partial schema. If the drop itself throws,
		    // that exception propagates instead.
		    try
		    {
			    var hasColorOverrides = await HasColorOverridesAsync(connection, projectId, cancellationToken).ConfigureAwait(false);
			    var createSchemaSql = builder.BuildSchema(schemaName, modelSchemaName, DataTableName, columnsToExclude, hasColorOverrides, withExtendedEditing);

				await createSchemaSql.ExecuteSqlQueriesAsync(connection, cancellationToken:cancellationToken).ConfigureAwait(false);
			}
		    catch (SqlException ex)
		    {
			    var dropSql = builder.GetDropStatements(schemaName);
			    await dropSql.ExecuteSqlQueriesAsync(connection, cancellationToken: cancellationToken).ConfigureAwait(false);

			    // Error 1919 is turned into a ModelVersionPropertyException coded
			    // InvalidUniqueProperty, carrying the SQL error as the inner exception.
			    if (ex.Number == 1919)
				{
					throw new ModelVersionPropertyException("Unique constraint does not support nvarchar(max)", ex, ModelVersionPropertyExceptionCode.InvalidUniqueProperty);
				}

				throw;
			}
	    }

	    /// <summary>
	    /// Use query to create Model Version Schema in SQL
	    /// </summary>
	    /// <param name="connection"></param>
	    /// <param name="projectId"></param>
	    /// <param name="schemaName"></param>
	    /// <param name="modelSchemaName"></param>
	    /// <param name="builder"></param>
	    /// <param name="columnsToExclude"></param>
	    /// <param name="withExtendedEditing"></param>
	    private static void BeginCreateModelVersionSchema(AssembleSqlConnection connection, int? projectId, string schemaName, string modelSchemaName, SchemaBuilder builder, List<string> columnsToExclude, bool withExtendedEditing)
        {
            // Synchronous variant used by LoadInventoryData. It drops the partial schema and
            // rethrows every SqlException unchanged; the caller decides which ones to wrap.
            try
            {
				var hasColorOverrides = HasColorOverrides(connection, projectId);
                var createSchemaSql = builder.BuildSchema(schemaName, modelSchemaName, DataTableName, columnsToExclude, hasColorOverrides, withExtendedEditing);
                createSchemaSql.ExecuteSqlQueries(connection);
            }
            catch (SqlException)
            {
                var dropSql = builder.GetDropStatements(schemaName);
                dropSql.ExecuteSqlQueries(connection);
                throw;
            }
        }

	    /// <summary>
	    /// Use query to drop all Model Version schema items
	    /// </summary>
	    /// <param name="connection"></param>
	    /// <param name="schemaName"></param>
	    /// <param name="builder"></param>
	    /// <param name="cancellationToken"></param>
	    public static async Task DeleteModelVersionSchemaAsync(AssembleSqlConnection connection, string schemaName, SchemaBuilder builder, CancellationToken cancellationToken = default)
		{
			// Runs the same drop statements the failure paths use, so it can also clear a schema
			// left half built.
			var dropSql = builder.GetDropStatements(schemaName);
			await dropSql.ExecuteSqlQueriesAsync(connection, cancellationToken: cancellationToken).ConfigureAwait(false);
		}

	    /// <summary>
	    /// Get column catalog info for all model columns
	    /// </summary>
	    /// <param name="allModelColumnsIncluded"></param>
	    /// <param name="datasource"></param>
	    /// <param name="dimensionTypes"></param>
	    /// <returns></returns>
	    private static IEnumerable<ModelColumn> GetModelColumns(IEnumerable<SqlColumnInformation> allModelColumnsIncluded, Datasource datasource, IDictionary<string, int> dimensionTypes)
	    {
		    // A missing or unparsable app setting leaves useOriginalPropertyName false.
		    bool.TryParse(ConfigurationManagerWrapper.GetAppSetting("use-original-property-name"), out var useOriginalPropertyName);
			// TypePK is never catalogued. The display name comes from DisplayName when it is set.
			// Otherwise the raw property name is kept for Navisworks non-built-in properties, or
			// for Inventor when the setting is on, and is reformatted for readability in every
			// other case. The && binds before the ||, and a suffix is appended in parentheses when
			// UseDisplaySuffix is set; for example Navisworks "Area" with suffix "m2" shows as
			// "Area (m2)".
			return allModelColumnsIncluded.Where(column => column.OriginalPropertyName != "TypePK").Select(column => new ModelColumn
			{
				ColumnName = column.Name,
				TableName = column.IsQuantity ? QuantityTableName : DataTableName,
				Display = string.IsNullOrEmpty(column.DisplayName) ? $"{(datasource == Datasource.Navisworks && !SchemaBuilder.AssembleBuiltIn.Contains(column.OriginalPropertyName) || ((datasource == Datasource.Inventor) && useOriginalPropertyName) ? column.OriginalPropertyName : column.OriginalPropertyName.FormatCamelAndUnderscoreStringForReadability())}{(column.UseDisplaySuffix ? " (" + column.DisplaySuffix + ")" : string.Empty)}" : column.DisplayName,
				DataType = column.DataType,
				DimensionTypeId = string.IsNullOrWhiteSpace(column.DimensionType) || !dimensionTypes.ContainsKey(column.DimensionType) ? default(int?) : dimensionTypes[column.DimensionType],
				DataTypeDefinition = column.DataTypeDefinition,
				IsCustom = column.IsCustom,
				IsAssemble = column.IsAssemble,
				IsUnique = column.IsUnique,
				PropertyName = column.OriginalPropertyName,
				SourceParameterGroup = column.SourceParameterGroup,
				SourceParameterType = column.SourceParameterType,
				SourceStorageType = column.SourceStorageType,
				ReferencedCategory = column.ReferencedCategory
			});
	    }

	    /// <summary>
	    /// Source columns information from model columns
	    /// </summary>
	    /// <param name="allModelColumnsIncluded"></param>
	    /// <returns></returns>
	    private static IOrderedEnumerable<SourceColumnInformation> GetSourceColums(IEnumerable<SqlColumnInformation> allModelColumnsIncluded)
	    {
		    // Flattens the per-source details of every column into one sequence, sorted by column
		    // name and then SourceId, for bulk loading into the source column catalog.
		    return allModelColumnsIncluded.SelectMany(x => x.ObjectInfos).OrderBy(y => y.ColumnName).ThenBy(z => z.SourceId);
	    }

	    /// <summary>
	    /// Use query to complete Model Version Schema
	    /// </summary>
	    /// <param name="connection"></param>
	    /// <param name="modelVersion"></param>
	    /// <param name="builder"></param>
	    /// <param name="allModelColumnsIncluded"></param>
	    /// <param name="datasource"></param>
	    /// <param name="withExtendedEditing"></param>
	    /// <param name="transaction"></param>
	    /// <param name="cancellationToken"></param>
	    public static async Task FinishCreateModelVersionSchemaAsync(AssembleSqlConnection connection, ModelVersion modelVersion, SchemaBuilder builder, IEnumerable<SqlColumnInformation> allModelColumnsIncluded, Datasource datasource, bool withExtendedEditing, DbTransaction transaction, CancellationToken cancellationToken = default)
	    {
		    // Same steps as the synchronous version without the skipped sparse column cleanup. The
		    // index, unit and trigger statements run on the given transaction; the bulk loads do
		    // not receive it.
		    var schemaName = modelVersion.SchemaName;
			var columnTable = $"[{schemaName}].[{ColumnCatalogTableName}]";
			// The publishing format decides which source catalog table receives the rows and which
			// index script runs afterwards.
			var sourceColumnCatalogTableName = builder.PublishInOldFormat() ? SourceColumnCatalogTableName : SourceColumnCatalogLookupTableName;
			var sourceColumnCatalogTable = $"[{schemaName}].[{sourceColumnCatalogTableName}]";

			// The dimension type map turns each column's DimensionType text into an id while the
			// ModelColumn rows are built.
			var dimensionTypes = await GetDimensionTypesAsync(connection, cancellationToken).ConfigureAwait(false);
			var allModels = GetModelColumns(allModelColumnsIncluded, datasource, dimensionTypes);
			// The Catalog has to be loaded before UpdateUnitsSql and the persistence updates,
			// which change rows in it.
			await BulkLoadItemsAsync(connection.Underlying, allModels, columnTable, cancellationToken).ConfigureAwait(false);
			// The source catalog and its sync indexes exist only for versions with extended
			// editing.
			if (withExtendedEditing)
			{
				await BulkLoadItemsAsync(connection.Underlying, GetSourceColums(allModelColumnsIncluded), sourceColumnCatalogTable, cancellationToken).ConfigureAwait(false);
				Logger.LogTrace("Creating Sync Indexes");

				//enable index and rebuild
				var createIndexSql = builder.PublishInOldFormat() ? builder.GetSyncIndexesInOldFormat(schemaName) : builder.GetSyncIndexes(schemaName, SourceColumnCatalogLookupTableName);
				await createIndexSql.ExecuteSqlQueriesAsync(connection, transaction: transaction, cancellationToken: cancellationToken).ConfigureAwait(false);
			}

			// Unit updates run first and persisted per-model unit choices second, so the persisted
			// choices overwrite the defaults.
			await UpdateUnitsSql(columnTable).ExecuteSqlQueriesAsync(connection, transaction: transaction, cancellationToken: cancellationToken).ConfigureAwait(false);
			await UpdateColumnCatalogFromColumnPersistenceAsync(connection, columnTable, modelVersion.ModelId, transaction, cancellationToken).ConfigureAwait(false);

			var sw = new Stopwatch();
			sw.Start();
			// One trigger each on Data and Quantity, so edits to either table update the version's
			// DeltaTime.
			await connection.ExecuteAsync(TriggerSql.Formatter(schemaName, DataTableName, modelVersion.Id), transaction: transaction).ConfigureAwait(false);
			await connection.ExecuteAsync(TriggerSql.Formatter(schemaName, QuantityTableName, modelVersion.Id), transaction: transaction).ConfigureAwait(false);
			sw.Stop();
			Logger.LogTrace("Triggers for DeltaTime added, total time = {0} ms", sw.ElapsedMilliseconds);
		}

	    /// <summary>
	    /// Use query to complete Model Version Schema
	    /// </summary>
	    /// <param name="connection"></param>
	    /// <param name="modelVersion"></param>
	    /// <param name="builder"></param>
	    /// <param name="allModelColumnsIncluded"></param>
	    /// <param name="skippedColumnsDict"></param>
	    /// <param name="datasource"></param>
	    /// <param name="withExtendedEditing"></param>
	    /// <param name="maximizeRowSizeStorage"></param>
	    public static void FinishCreateModelVersionSchema(AssembleSqlConnection connection, ModelVersion modelVersion, SchemaBuilder builder, IEnumerable<SqlColumnInformation> allModelColumnsIncluded, Dictionary<string, string> skippedColumnsDict, Datasource datasource, bool withExtendedEditing, bool maximizeRowSizeStorage)
        {
	        // The final step of LoadInventoryData, called after both tables are filled and the
	        // DriveLinks are copied.
	        var schemaName = modelVersion.SchemaName;
	        var columnTable = $"[{schemaName}].[{ColumnCatalogTableName}]";
			var sourceColumnCatalogTableName = builder.PublishInOldFormat() ? SourceColumnCatalogTableName : SourceColumnCatalogLookupTableName;
			var sourceColumnCatalogTable = $"[{schemaName}].[{sourceColumnCatalogTableName}]";

	        var dimensionTypes = GetDimensionTypes(connection);
            var allModels = GetModelColumns(allModelColumnsIncluded, datasource, dimensionTypes);
            // ModelColumn property names double as destination column names in ColumnCatalog
            // through the name-to-name mapping.
            BulkLoadItems(connection.Underlying, allModels, columnTable);


	        // With extended editing the source catalog rows are loaded before the sync indexes are
	        // built over them.
	        if (withExtendedEditing)
	        {
		        BulkLoadItems(connection.Underlying, GetSourceColums(allModelColumnsIncluded), sourceColumnCatalogTable);
				
				//enable index and rebuild
		        if (builder.PublishInOldFormat())
		        {
					// The old format uses its own index script over SourceColumnCatalog.
					builder.GetSyncIndexesInOldFormat(schemaName).ExecuteSqlQueries(connection);
		        }
		        else
		        {
					// The new format builds its indexes on the lookup table that RunPostLoad later
					// optimizes.
					var createIndexSql = builder.GetSyncIndexes(schemaName, SourceColumnCatalogLookupTableName);
					createIndexSql.ExecuteSqlQueries(connection);
				}

				Logger.LogTrace("Creating Sync Indexes");
	        }

			// Units are set before persisted overrides, matching the async order.
			UpdateUnitsSql(columnTable).ExecuteSqlQueries(connection);
            UpdateColumnCatalogFromColumnPersistence(connection, columnTable, modelVersion.ModelId);
			// Skipped sparse columns are dropped and recorded only when row-size storage is being
			// maximized; otherwise the dictionary is left unused.
			if (maximizeRowSizeStorage)
			{
				CleanupAndPersistSkippedColumns(connection, modelVersion, skippedColumnsDict);
			}
            var sw = new Stopwatch();
            sw.Start();
            // Triggers are added last, so the bulk loads and catalog updates above do not fire
            // them.
            connection.Execute(TriggerSql.Formatter(schemaName, DataTableName, modelVersion.Id));
            connection.Execute(TriggerSql.Formatter(schemaName, QuantityTableName, modelVersion.Id));
            sw.Stop();
            Logger.LogTrace("Triggers for DeltaTime added, total time = {0} ms", sw.ElapsedMilliseconds);
        }

        /// <summary>
        /// Every name is mapped to a destination column of the same name, so the source reader and
        /// the table must agree on names. Callers can add more mappings before writing.
        /// </summary>
        private static SqlBulkCopy CreateBulkCopyAndSetupMapping(SqlConnection connection, IEnumerable<string> columnNames)
        {
	        var bulkCopy = new SqlBulkCopy(connection)
	        {
		        BatchSize = BULKCOPY_BATCHSIZE,
		        BulkCopyTimeout = BULKCOPY_TIMEOUT
	        };

	        // Aggregate threads the mapping collection through each name, adding one identity
	        // mapping per column.
	        columnNames.Aggregate(bulkCopy.ColumnMappings, (m, c) =>
	        {
		        m.Add(c, c);
		        return m;
	        });

			return bulkCopy;
        }

        /// <summary>
        /// Load Data Table and Quantity Table 
        /// </summary>
        /// <param name="connection"></param>
        /// <param name="inventory"></param>
        /// <param name="enumCatalog"></param>
        /// <param name="modelVersion"></param>
        /// <param name="prevSchemaName"></param>
        /// <param name="builder"></param>
        /// <param name="datasource"></param>
        /// <param name="withExtendedEditing"></param>
        /// <param name="maximizeRowSizeStorage"></param>
        private static void LoadInventoryData(AssembleSqlConnection connection, IEnumerable<AssembleObject> inventory, IEnumerable<EnumCatalogItem> enumCatalog, ModelVersion modelVersion, string prevSchemaName, SchemaBuilder builder, Datasource datasource, bool withExtendedEditing, bool maximizeRowSizeStorage)
        {
            // Columns named here are passed to the sparsity analysis as a separate list from the
            // general columns.
            var valueSparseColumns = new List<string> {"SourceId", "IsType", "TypeId", "UniqueId", "SourceDocumentId", "TypePK", "CategoryId", "HostCategoryName", "HostSourceId", "Layer", "ExternalReferenceName"};
			var skippedColumnsDict = new Dictionary<string, string>();
	        // Columns the model's persisted settings exclude are left out of the schema, the
	        // readers and the catalog.
	        var projectConfig = GetModelColumnPersistence(connection, modelVersion.ModelId);
            var columnsToExclude = projectConfig.ExcludedColumns.Select(x => x.ColumnName).ToList();

	        // The SparseThreshold app setting is read as a double, with 0.5 when it is missing.
	        var sparseThreshold = Convert.ToDouble(ConfigurationManagerWrapper.GetAppSetting("SparseThreshold") ?? "0.5");

			var sparseColumnSetter = new SparseColumnSetter(connection, sparseThreshold);
            // The inventory is enumerated four times (count, takeoff update, Data reader, Quantity
            // reader), so it must be a sequence that can be re-read and yields the same objects
            // each time.
            var totalRows = inventory.LongCount();
            builder.AnaylizeSparsity(sparseColumnSetter, totalRows, valueSparseColumns, columnsToExclude, maximizeRowSizeStorage, modelVersion.SchemaName);
            // Every object passes through UpdateTakeoffQuantity before the schema is created and
            // before either reader enumerates the inventory.
            foreach (var assembleObject in inventory)
            {
                builder.UpdateTakeoffQuantity(assembleObject);
            }

            var projectId = modelVersion.ProjectId;
            var schemaName = modelVersion.SchemaName;
            var modelSchemaName = modelVersion.ModelSchemaName;
            // The schema must exist before any bulk copy; BeginCreateModelVersionSchema has
            // already dropped partial objects when it throws.
            try
            {
                BeginCreateModelVersionSchema(connection, projectId, schemaName, modelSchemaName, builder, columnsToExclude, withExtendedEditing);
            }
            catch (SqlException sqlEx)
            {
                const int rowSizeTooBigErrorNumber = 1701;
                const int tooManyColumnsErrorNumber = 1702;
                const int objectExistsErrorNumber = 2714;
                // Row size, column count and object-exists errors keep their SqlException type for
                // callers; any other SQL error is wrapped.
                if (sqlEx.Number == rowSizeTooBigErrorNumber || sqlEx.Number == tooManyColumnsErrorNumber || sqlEx.Number == objectExistsErrorNumber)
                {
                    throw;
                }
                throw new InvalidOperationException("Unable to load inventory data", sqlEx);
            }

            var dataTable = $"[{schemaName}].[{DataTableName}]";
            var quantityTable = $"[{schemaName}].[{QuantityTableName}]";

            // Inventory records
            var sqlModelDataColumns = builder.ModelDataColumns.Where(x => !columnsToExclude.Contains(x.Name)).ToList();
            // All three column lists are filtered by the same exclusion list, so the tables,
            // readers and catalog stay consistent.
            var sqlQuantityColumns = builder.QuantityColumns.Where(x => !columnsToExclude.Contains(x.Name)).ToList();
            var sqlAllModelColumns = builder.AllModelColumns.Where(x => !columnsToExclude.Contains(x.Name)).ToList();

			// The reader turns inventory objects into rows for the Data columns, packing sparse
			// values into the column named SparseColumnsName under the size threshold, and reports
			// the sparse columns it skipped.
			using (var objectReader = new AssembleObjectReader(
				sqlModelDataColumns,
				inventory,
				AssembleObjectReader.SparseColumnsName,
                _sparseColumnSetSizeThreshold,
                maximizeRowSizeStorage,
				modelVersion))
			{
				// Only non-sparse columns are mapped by name, because sparse values travel in the
				// single column set column.
				using (var bulkCopy = CreateBulkCopyAndSetupMapping(
					connection.Underlying, 
					sqlModelDataColumns.Where(x => !x.IsSparse).Select(x => x.Name)))
                {
                    // only add the sparse columns mapping if needed
                    if (sqlModelDataColumns.Any(x => x.IsSparse))
                    {
                        // With no sparse column the table has no column set, so mapping it would
                        // fail.
                        bulkCopy.ColumnMappings.Add(AssembleObjectReader.SparseColumnsName, AssembleObjectReader.SparseColumnsName);
                    }
                    try
                    {
                        Logger.LogDebug("Loading data table...");
                        bulkCopy.DestinationTableName = dataTable;
                        // The reader is consumed here, so SparseColumnsSkipped is complete only
                        // after this write returns.
                        bulkCopy.WriteToServer(objectReader);
                        bulkCopy.Close();
                        Logger.LogDebug("Completed loading data table...");
                        // Skipped columns are tagged with the Data table name so the cleanup knows
                        // which table to alter.
                        var skippedColumns = objectReader.SparseColumnsSkipped.ToList();
						if (skippedColumns.Any())
						{
							Logger.LogWarning("Skipped sparse data table column(s) : " + string.Join(",", skippedColumns));
							skippedColumns.ForEach(x => { skippedColumnsDict.Add(x, DataTableName);});
                        }
                    }
                    catch (SqlException sqlex)
                    {
                        const int rowTooBigError = 511;
                        const int invalidDataTypeConversion = 576;
						const int sqlBucketLimitError = 9817;

						// These three error numbers keep their SqlException type; any other
						// failure is logged with every column's property name and SQL type as
						// JSON, then wrapped.
						if (sqlex.Number == rowTooBigError || sqlex.Number == invalidDataTypeConversion || sqlex.Number == sqlBucketLimitError)
                        {
                            throw;
                        }

                        var errorData = sqlModelDataColumns.Select(sci => new { sci.PropertyName, sci.SqlDataType }).OrderBy(ac => ac.PropertyName).ToList();
                        Logger.LogError(sqlex, "Unable to load {TotalRows} inventory records to {DataTable}:\r\n{ErrorData}", totalRows, dataTable, JsonConvert.SerializeObject(errorData));

                        throw new InvalidOperationException("Unable to load inventory data", sqlex);
					}
				}
			}

            // Carrying values forward and copying links both need the loaded Data table, and run
            // before the Quantity load.
            PublishForwardAssembleProperties(schemaName, prevSchemaName, builder.AssemblePublishForwardColumnNames.ToList(), connection);
            PublishForwardDocumentsLinks(modelVersion, connection);

	        // Second pass over the same inventory for the Quantity columns; the extra true
	        // argument sets up the reader for this table.
	        using (var objectReader = new AssembleObjectReader(
		        sqlQuantityColumns,
		        inventory,
		        AssembleObjectReader.SparseColumnsName,
                _sparseColumnSetSizeThreshold,
                maximizeRowSizeStorage,
		        modelVersion,
		        true))
	        {
		        // Same batch size, timeout and name-to-name mappings as the Data load, built
		        // inline.
		        using (var bulkCopy = new SqlBulkCopy(connection.Underlying)
		        {
			        BatchSize = BULKCOPY_BATCHSIZE,
			        BulkCopyTimeout = BULKCOPY_TIMEOUT
		        })
		        {
			        // Non-sparse quantity columns map by name; sparse ones travel in the column
			        // set.
			        foreach (var columnInformation in sqlQuantityColumns.Where(x => !x.IsSparse).Select(x => x.Name))
			        {
				        bulkCopy.ColumnMappings.Add(columnInformation, columnInformation);
			        }

                    // only add the sparse columns mapping if needed
                    if (sqlQuantityColumns.Any(x => x.IsSparse))
                    {
                        // Added only when at least one quantity column is sparse.
                        bulkCopy.ColumnMappings.Add(AssembleObjectReader.SparseColumnsName, AssembleObjectReader.SparseColumnsName);
                    }
                    Logger.LogDebug("Loading quantity table...");
                    bulkCopy.DestinationTableName = quantityTable;
			        bulkCopy.WriteToServer(objectReader);
			        bulkCopy.Close();
			        Logger.LogDebug("Completed loading quantity table...");
					// Quantity table skips go into the same dictionary, tagged with the Quantity
					// table name.
					var skippedColumns = objectReader.SparseColumnsSkipped.ToList();
					if (skippedColumns.Any())
					{
						Logger.LogWarning("Skipped sparse quantity table column(s) : " + string.Join(",", skippedColumns));
						skippedColumns.ForEach(x => { skippedColumnsDict.Add(x, QuantityTableName);});
					}
				}
	        }

            // Passes all model columns, not only Data or Quantity, so the catalog covers both
            // tables.
            FinishCreateModelVersionSchema(connection, modelVersion, builder, sqlAllModelColumns, skippedColumnsDict, datasource, withExtendedEditing, maximizeRowSizeStorage);
        }

		/// <summary>
		/// Produces four statements that must run in order. The merge adds distinct (name,
		/// read-only, inherited) triples to the model-level catalog, the update stores the matching
		/// PK in each lookup row, then the foreign key is added, and finally the three descriptive
		/// columns and their indexes are dropped.
		/// </summary>
		public static string[] GenerateSccOptimizationQueries(string modelSchema, string modelVersionSchema, string sourceColumnCatalogLookupTableName, string columnNameColumnName, string isReadOnlyColumnName, string inheritedFromTypeColumnName)
        {
	        // Inserts only triples not already in the model catalog, so versions of one model
	        // share catalog rows.
	        var insertNewColumnLookupSql = $@"
MERGE [{modelSchema}].[SourceColumnCatalog] as Target 
USING (
    SELECT DISTINCT {columnNameColumnName}, {isReadOnlyColumnName}, {inheritedFromTypeColumnName} FROM [{modelVersionSchema}].[{sourceColumnCatalogLookupTableName}]
) AS Source
ON (Target.ColumnName = Source.{columnNameColumnName} AND Target.{isReadOnlyColumnName} = Source.{isReadOnlyColumnName} AND Target.{inheritedFromTypeColumnName} = Source.{inheritedFromTypeColumnName})
WHEN NOT MATCHED THEN 
    INSERT ({columnNameColumnName}, {isReadOnlyColumnName}, {inheritedFromTypeColumnName})
    VALUES (Source.{columnNameColumnName}, Source.{isReadOnlyColumnName}, Source.{inheritedFromTypeColumnName});
            ";

	        // Runs after the merge, so every lookup row finds a catalog row and receives its PK.
	        var updateLookupSql = $@"UPDATE SCC_LU
SET
	SCC_LU.SCC_PK = SCC.PK
FROM
	[{modelVersionSchema}].[{sourceColumnCatalogLookupTableName}] SCC_LU INNER JOIN
	[{modelSchema}].[SourceColumnCatalog] SCC ON
	SCC.{columnNameColumnName} = SCC_LU.{columnNameColumnName} AND
	SCC.{isReadOnlyColumnName} = SCC_LU.{isReadOnlyColumnName} AND
	SCC.{inheritedFromTypeColumnName} = SCC_LU.{inheritedFromTypeColumnName}";

	        // The constraint can be added only after every SCC_PK has been filled by the update.
	        var addForeignKeySql = $@"ALTER TABLE {modelVersionSchema}.SourceColumnCatalogLookup
            ADD CONSTRAINT [FK_Model_SourceColumnCatalog_PK] FOREIGN KEY (SCC_PK) REFERENCES [{modelSchema}].[SourceColumnCatalog]([PK])";

	        // Guarded by COL_LENGTH checks, so the drop runs only while all three columns still
	        // exist. The indexes on those columns are dropped first, because SQL Server will not
	        // drop a column an index depends on.
	        var dropColumnsSql = $@"
IF COL_LENGTH('{modelVersionSchema}.{sourceColumnCatalogLookupTableName}', '{columnNameColumnName}') IS NOT NULL
AND COL_LENGTH('{modelVersionSchema}.{sourceColumnCatalogLookupTableName}', '{isReadOnlyColumnName}') IS NOT NULL
AND COL_LENGTH('{modelVersionSchema}.{sourceColumnCatalogLookupTableName}', '{inheritedFromTypeColumnName}') IS NOT NULL
BEGIN


  IF EXISTS (SELECT *  FROM sys.indexes  WHERE name='IX_{inheritedFromTypeColumnName}' 
    AND object_id = OBJECT_ID('[{modelVersionSchema}].[{sourceColumnCatalogLookupTableName}]'))
  begin
    DROP INDEX [IX_{inheritedFromTypeColumnName}] ON [{modelVersionSchema}].[{sourceColumnCatalogLookupTableName}];
  end

  IF EXISTS (SELECT *  FROM sys.indexes  WHERE name='IX_ReadOnly' -- Index name does not match column name.
    AND object_id = OBJECT_ID('[{modelVersionSchema}].[{sourceColumnCatalogLookupTableName}]'))
  begin
    DROP INDEX [IX_ReadOnly] ON [{modelVersionSchema}].[{sourceColumnCatalogLookupTableName}];
  end


ALTER TABLE [{modelVersionSchema}].[{sourceColumnCatalogLookupTableName}]
DROP COLUMN ColumnName, {isReadOnlyColumnName}, {inheritedFromTypeColumnName}
END";

            // The array order is the order in which the statements must run.
            return new[] { insertNewColumnLookupSql, updateLookupSql, addForeignKeySql, dropColumnsSql };
        }

		/// <summary>
		/// Column names come from the builder's column definitions, so the statements match the
		/// lookup table the builder created.
		/// </summary>
		private static void OptimizeSourceColumnCatalog(ModelVersion version, SchemaBuilder builder, AssembleSqlConnection connection)
        {
            var sqlCommands = GenerateSccOptimizationQueries(version.ModelSchemaName, version.SchemaName, SourceColumnCatalogLookupTableName, builder.ColumnNameColumnInfo.Name, builder.IsReadOnlyColumnInfo.Name, builder.InheritedFromTypeColumnInfo.Name);

            // The statements are joined with GO lines, the usual T-SQL batch separator, and the
            // script is handed to ExecuteSqlQueries in that form.
            var script = string.Join(Environment.NewLine + "GO" + Environment.NewLine, sqlCommands);
            script.ExecuteSqlQueries(connection);
        }

        private static void RunPostLoad(AssembleSqlConnection connection, ModelVersion version, string prevSchemaName, SchemaBuilder builder, bool withExtendedEditing)
        {
            // Checks only the previous schema, unlike schema creation, which looks across every
            // version schema of the project; a null or empty previous name gives false.
            var hasColorOverrides = CheckModelVersionForInstanceColors(connection, prevSchemaName);

            Logger.LogTrace("Adding Assemble Has Children");
            // HasChildren is added only when the Data table carries HostSourceId; the flag passed
            // tells it whether SourceDocumentId is present too.
            if (builder.ModelDataColumnNames.Any(x => x.Equals(HostSourceIdColumnName)))
            {
                AddHasChildrenProperty(connection, version, builder.ModelDataColumnNames.Any(x => x.Equals(SourceDocumentIdColumnName)));
            }

            var schemaName = version.SchemaName;
            // Copies the previous version's instance color overrides into the new schema when that
            // schema had an InstanceColors table.
            if (hasColorOverrides)
            {
                Logger.LogTrace("Updating Instance Color Overrides");
                var updateColorOverridesSql = SchemaBuilder.LoadPriorModelVersionColorOverrides(schemaName, prevSchemaName, version.IsMerged);
                updateColorOverridesSql.ExecuteSqlQueries(connection);
            }

            // Only the new format with extended editing has the lookup table that this step
            // normalizes.
            if (withExtendedEditing && !builder.PublishInOldFormat())
            {
                OptimizeSourceColumnCatalog(version, builder, connection);
            }

			//Rebuild indexes
			var iStopwatch = new Stopwatch();
            Logger.LogTrace("Rebuilding Indexes");
            iStopwatch.Start();
            // Indexes are rebuilt after all loads and column changes above.
            var rebuildIndexesSql = builder.GetRebuildIndexesScript(schemaName);
            rebuildIndexesSql.ExecuteSqlQueries(connection);
            iStopwatch.Stop();
            Logger.LogTrace("Indexes Rebuilt, total time = {0} ms", iStopwatch.ElapsedMilliseconds);

            Logger.LogTrace("Adding mapping to PK, Type PKs for merged support");

            //Map new PK and TypePK values to their merged counterparts
            iStopwatch.Restart();
            // Runs last and receives the color override flag, so the merged mapping covers
            // instance colors only when they were copied.
            var updatesForMergedSql = SchemaBuilder.GetUpdatesForMergedSql(schemaName, hasColorOverrides);
            updatesForMergedSql.ExecuteSqlQueries(connection);
            iStopwatch.Stop();
            Logger.LogTrace("Updates For Merged, total time = {0} ms", iStopwatch.ElapsedMilliseconds);
        }

        /// <summary>
        /// To import data faster into database, used SqlBulkCopy => hybrid of Fast and Forward Only reader from builtin SqlBase classes 
        /// </summary>
        /// <param name="connection"></param>
        /// <param name="items"></param>
        /// <param name="destinationTable"></param>
        /// <param name="cancellationToken"></param>
        private static async Task BulkLoadItemsAsync<T>(SqlConnection connection, IEnumerable<T> items, string destinationTable, CancellationToken cancellationToken = default) where T : class
        {
	        // ObjectReader exposes the public properties of T as columns, and those property names
	        // also become the destination column names.
	        using (var reader = new ObjectReader<T>(items))
	        {
		        using (var bulkCopy = CreateBulkCopyAndSetupMapping(connection, reader.Properties))
		        {
			        bulkCopy.DestinationTableName = destinationTable;
			        // The token is passed to the bulk copy, so cancelling stops the write.
			        await bulkCopy.WriteToServerAsync(reader, cancellationToken).ConfigureAwait(false);
			        bulkCopy.Close();
		        }
            }
        }

	    /// <summary>
	    /// To import data faster into database, used SqlBulkCopy => hybrid of Fast and Forward Only reader from builtin SqlBase classes 
	    /// </summary>
	    /// <param name="connection"></param>
	    /// <param name="items"></param>
	    /// <param name="destinationTable"></param>
	    private static void BulkLoadItems<T>(SqlConnection connection, IEnumerable<T> items, string destinationTable) where T : class
	    {
		    // Synchronous counterpart with the same name-based mapping.
		    using (var reader = new ObjectReader<T>(items))
		    {
			    using (var bulkCopy = CreateBulkCopyAndSetupMapping(connection, reader.Properties))
			    {
				    bulkCopy.DestinationTableName = destinationTable;
				    bulkCopy.WriteToServer(reader);
				    bulkCopy.Close();
			    }
            }
        }

	    /// <summary>
	    /// Maps each DimensionType Description to its Id. Descriptions must be distinct, because
	    /// Dictionary.Add throws on a repeated key.
	    /// </summary>
	    private static async Task<Dictionary<string, int>> GetDimensionTypesAsync(AssembleSqlConnection connection, CancellationToken cancellationToken = default)
		{
			var dimensionTypes = new Dictionary<string, int>();
			using (var command = connection.CreateCommand("SELECT Id, Description FROM dbo.DimensionType"))
			{
				using (var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false))
				{
					while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
					{
						// The description is read by name and cast, and the id is read through its
						// ordinal.
						dimensionTypes.Add((string) reader["Description"], reader.GetInt32(reader.GetOrdinal("Id")));
					}
				}
			}
			return dimensionTypes;
		}

	    /// <summary>
	    /// Synchronous twin of GetDimensionTypesAsync, used by FinishCreateModelVersionSchema.
	    /// </summary>
	    private static Dictionary<string, int> GetDimensionTypes(AssembleSqlConnection connection)
	    {
			var dimensionTypes = new Dictionary<string, int>();
			using (var command = connection.CreateCommand("SELECT Id, Description FROM dbo.DimensionType"))
			{
				using (var reader = command.ExecuteReader())
				{
					while (reader.Read())
					{
						// The same duplicate rule applies: a repeated Description throws.
						dimensionTypes.Add((string) reader["Description"], reader.GetInt32(reader.GetOrdinal("Id")));
					}
				}
			}
			return dimensionTypes;
		}

	    /// <summary>
	    /// {0} is the bracketed ColumnCatalog table name.
	    /// </summary>
	    private static string UpdateUnitsSql(string columnTable)
		{
			// The first statement gives each column the unit of its dimension type with Scale 1
			// and Shift 0 as both UnitId and SourceUnitId. The second then sets UnitId alone for
			// the AirFlow column to the unit named Cubic Feet Per Minute.
			return string.Format(@"UPDATE {0} SET {0}.UnitId = dbo.Unit.Id,
                                                  {0}.SourceUnitId = dbo.Unit.Id 
                                FROM {0} INNER JOIN dbo.Unit ON {0}.DimensionTypeId = dbo.Unit.DimensionTypeId
                                WHERE dbo.Unit.Scale = 1 AND dbo.Unit.Shift = 0 
                                UPDATE CC SET CC.UnitId = U.Id
	                            FROM {0} as CC, dbo.Unit as U WHERE CC.ColumnName = 'AirFlow' AND U.Name = 'Cubic Feet Per Minute'", columnTable);
		}

		/// <summary>
		/// Counts InstanceColors tables across every version schema in the project; with no project
		/// id there is nothing to query and null is returned.
		/// </summary>
		private static string GetHasColorOverridesSql(int? projectId)
		{
			// Callers treat a null query as "no color overrides".
			if (projectId == null) return null;
			return
				$@"SELECT COUNT(*) FROM sys.tables 
                     WHERE name = 'InstanceColors' AND SCHEMA_NAME(schema_id) IN
                     (SELECT mv.SchemaName
                      FROM Project p
                        INNER JOIN Model m on m.ProjectId = p.id
                        INNER JOIN ModelVersion mv on mv.ModelId = m.id
                      WHERE p.id = {projectId})";
		}

		/// <summary>
		/// True only when a project id is given and at least one version schema in the project has
		/// InstanceColors.
		/// </summary>
		private static async Task<bool> HasColorOverridesAsync(AssembleSqlConnection connection, int? projectId, CancellationToken cancellation = default)
		{
			var sql = GetHasColorOverridesSql(projectId);
			// The && short-circuits, so no query runs when the SQL is null.
			var hasColorOverrides = sql != null && await connection.QueryFirstOrDefaultAsync<int>(new CommandDefinition(sql, cancellationToken: cancellation)).ConfigureAwait(false) > 0;
			return hasColorOverrides;
		}

	    /// <summary>
	    /// Synchronous twin used while creating the schema during a full load.
	    /// </summary>
	    private static bool HasColorOverrides(AssembleSqlConnection connection, int? projectId)
	    {
		    var sql = GetHasColorOverridesSql(projectId);
		    var hasColorOverrides = sql != null && connection.QueryFirstOrDefault<int>(sql) > 0;
		    return hasColorOverrides;
		}

		/// <summary>
		/// Tells whether the given schema, here the previous version's, has an InstanceColors
		/// table.
		/// </summary>
		private static bool CheckModelVersionForInstanceColors(AssembleSqlConnection connection, string schemaName)
		{
			// A first version has no previous schema, so there is nothing to copy.
			if (string.IsNullOrEmpty(schemaName))
			{
				return false;
			}

			var instanceColorSql = @"
                SELECT count(*)  FROM sys.tables
                WHERE name = 'InstanceColors' AND SCHEMA_NAME(schema_id) = @schemaName";
			// COUNT always returns one row; FirstOrDefault would give zero only if none came back.
			var columnCount = connection.Query<int>(instanceColorSql, new { schemaName }).FirstOrDefault();
			return columnCount > 0;
		}

		/// <summary>
		/// Applies each persisted unit choice to the catalog on the given transaction.
		/// </summary>
		private static async Task UpdateColumnCatalogFromColumnPersistenceAsync(AssembleSqlConnection connection, string columnTable, int modelId, IDbTransaction transaction = null, CancellationToken cancellationToken = default)
        {
	        var projectConfig = await GetModelColumnPersistenceAsync(connection, modelId, cancellationToken).ConfigureAwait(false);
            // The table name is concatenated in, while the unit and column values are bound as
            // parameters.
            var sql = "update " + columnTable + " set UnitId = @unitId where ColumnName = @columnName";
            foreach (var item in projectConfig.UnitColumns)
            {
                // Dapper binds @unitId and @columnName from each item's members, one update per
                // persisted column.
                await connection.ExecuteAsync(sql, item, transaction);
            }
        }

	    /// <summary>
	    /// Synchronous twin without a transaction.
	    /// </summary>
	    private static void UpdateColumnCatalogFromColumnPersistence(AssembleSqlConnection connection, string columnTable, int modelId)
	    {
		    var projectConfig = GetModelColumnPersistence(connection, modelId);
		    var sql = "update " + columnTable + " set UnitId = @unitId where ColumnName = @columnName";
		    foreach (var item in projectConfig.UnitColumns)
		    {
			    connection.Execute(sql, item);
		    }
		}

        /// <summary>
        /// Drops the skipped sparse columns from their tables and the catalog, adds an excluded
        /// entry for each one to the model's persisted column settings, and saves them.
        /// </summary>
        private static void CleanupAndPersistSkippedColumns(AssembleSqlConnection connection, ModelVersion modelVersion, Dictionary<string, string> skippedColumnsDict)
        {
			var projectConfig = GetModelColumnPersistence(connection, modelVersion.ModelId);
			var skippedColumns = skippedColumnsDict.Select(x => x.Key);
			// The dictionary values say which table each column is dropped from.
			DropSkippedSparseColumns(connection, modelVersion.Id, skippedColumnsDict);
			// Entries are appended to the persisted list; no check is made for names already
			// present.
			foreach (var columnName in skippedColumns)
			{
				projectConfig.Columns.Add(new ColumnPersistenceInfo()
				{
					ColumnName = columnName,
					IsExcluded = true
				});
			}
			SaveColumnPersistence(connection, modelVersion, projectConfig);
        }

	    /// <summary>
	    /// Upserts the model's ColumnPersistence JSON, keyed on project, model and setting type.
	    /// </summary>
	    private static void SaveColumnPersistence(AssembleSqlConnection connection, ModelVersion modelVersion, ColumnPersistence columnPersistence)
	    {
		    var configSetting = new ProjectConfigSetting
		    {
			    ProjectId = modelVersion.ProjectId,
			    ModelId = modelVersion.ModelId,
			    SettingType = SettingType_ColumnPersistence,
			    JsonSetting = JsonConvert.SerializeObject(columnPersistence)
		    };
		    // MERGE replaces the JSON of a matching row, or inserts a new row when none exists.
		    var sql =
			    @"MERGE ProjectConfigSetting as Target
                USING (SELECT @projectId, @modelId, @settingType, @jsonSetting) as Source (ProjectId, ModelId, SettingType, JsonSetting)
                ON (Target.ProjectId = Source.ProjectId and Target.ModelId = Source.ModelId and Target.SettingType = Source.SettingType)
                WHEN MATCHED THEN 
	                UPDATE SET
		                Target.JsonSetting = Source.JsonSetting
                WHEN NOT MATCHED THEN
	                INSERT (ProjectId, ModelId, SettingType, JsonSetting)
	                VALUES (Source.ProjectId, Source.ModelId, Source.SettingType, Source.JsonSetting);";
		    connection.Execute(sql, configSetting);
	    }

	    /// <summary>
	    /// Alters the tables of the schema named ModelVersion plus the version id.
	    /// </summary>
	    private static void DropSkippedSparseColumns(AssembleSqlConnection connection, int modelVersionId, Dictionary<string, string> skippedColumnsDict)
	    {
			// The schema name is built from the id rather than read from ModelVersion.SchemaName.
			var schemaName = $"ModelVersion{modelVersionId}";
			foreach (var (key, value) in skippedColumnsDict)
			{
				// Closing brackets in the name are doubled to escape the bracketed identifier; for
				// example Width]x becomes [Width]]x].
				var sql = $"ALTER TABLE {schemaName}.{value} DROP COLUMN [{key.Replace("]", "]]")}];";
				connection.Execute(sql);

                // The matching catalog row is removed so the catalog no longer lists a dropped
                // column.
                sql = $"DELETE FROM {schemaName}.ColumnCatalog WHERE ColumnName = @columnName";
				connection.Execute(sql, new { columnName = key });
			}
		}

	    /// <summary>
	    /// Filters by model and setting type only; the project is not part of the lookup.
	    /// </summary>
	    private const string GetModelColumnPersistenceSql = "select * from ProjectConfigSetting where ModelId = @modelId and SettingType = @settingType";
	    
	    /// <summary>
	    /// Returns an empty ColumnPersistence when the model has no stored setting.
	    /// </summary>
	    private static ColumnPersistence GetModelColumnPersistence(AssembleSqlConnection connection, int modelId)
	    {
		    // When several rows match, QueryFirstOrDefault keeps the first one the server returns.
		    var projectConfig = connection.QueryFirstOrDefault<ProjectConfigSetting>(GetModelColumnPersistenceSql, new
		    {
			    modelId,
			    settingType = SettingType_ColumnPersistence
		    });
		    return GetColumnPersistenceSettings(projectConfig);
	    }
	    /// <summary>
	    /// Async twin of GetModelColumnPersistence; the token is not passed to the query.
	    /// </summary>
	    private static async Task<ColumnPersistence> GetModelColumnPersistenceAsync(AssembleSqlConnection connection, int modelId, CancellationToken cancellationToken = default)
	    {
		    var projectConfig = await connection.QueryFirstOrDefaultAsync<ProjectConfigSetting>(GetModelColumnPersistenceSql, new
		    {
			    modelId,
			    settingType = SettingType_ColumnPersistence
		    }).ConfigureAwait(false);
		    return GetColumnPersistenceSettings(projectConfig);
	    }

	    /// <summary>
	    /// Turns a stored setting row into a ColumnPersistence object.
	    /// </summary>
	    private static ColumnPersistence GetColumnPersistenceSettings(ProjectConfigSetting setting)
	    {
		    // No row means no persisted choices, so an empty settings object is used.
		    if (setting == null)
		    {
			    return new ColumnPersistence();
		    }
		    try
		    {
			    // A deserialization failure is written to the console and rethrown with its
			    // original stack.
			    return JsonConvert.DeserializeObject<ColumnPersistence>(setting.JsonSetting);
		    }
		    catch (Exception e)
		    {
			    Console.WriteLine(e);
			    throw;
		    }
	    }
    }
}
