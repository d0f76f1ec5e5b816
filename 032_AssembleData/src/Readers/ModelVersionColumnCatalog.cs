using System.Collections.Generic;
using System.Data;
using System;
using System.Linq;
using System.Reflection;
using Assemble.Domain;
using Assemble.Domain.Entities;
using Assemble.Domain.Entities.Schema;
using Assemble.Domain.Entities.Takeoff;
using Dapper;
using System.Threading;
using System.Threading.Tasks;
using Assemble.Domain.Core;
using Assemble.Domain.BusinessObjects;
using Assemble.Domain.BusinessObjects.ProjectAssembleProperties;
using Assemble.Domain.Interfaces;
using Assemble.Common.Caching;
using Assemble.Common.Extensions;
using Assemble.Data.Repositories;

namespace Assemble.Data.Readers
{
    public class ModelVersionColumnCatalog : IModelVersionColumnCatalog, ILightweightModelVersionColumnCatalog
    {
        /// <summary>
        /// The connection
        /// </summary>
        private readonly IDbConnection _connection;
        /// <summary>
        /// The schema
        /// </summary>
        private readonly string _schema;
        /// <summary>
        /// The model version identifier
        /// </summary>
        private readonly int _modelVersionId;
        /// <summary>
        /// The model name
        /// </summary>
        private readonly string _modelName;
        /// <summary>
        /// The cache service to use for locally cached column meta data
        /// </summary>
        private readonly ICacheService _cacheService;
        /// <summary>
        /// The group by property to display mapping(s).
        /// </summary>
        private Dictionary<string, string> _groupByInfo;
        /// <summary>
        /// The metadata - this will be the Count and Total Cost columns and every 
        /// property defined in the ColumnCatalog table
        /// </summary>
        private IEnumerable<PropertyMetadata> _metadata;
        /// <summary>
        /// The quantity property metadata (per model version)
        /// </summary>
        private Dictionary<string, PropertyMetadata> _quantityMetadata;
        /// <summary>
        /// The quantity property metadata (per model version)
        /// </summary>
        private Dictionary<string, PropertyMetadata> _quantityMetadataWithoutCurrency;
        /// <summary>
        /// The quantity property metadata (per model version)
        /// </summary>
        private Dictionary<string, PropertyMetadata> _dataMetadataDictionary;
        /// <summary>
        /// The assemble metadata
        /// </summary>
        private Dictionary<string, AssemblePropertyMetadata> _assembleMetadataDictionary;
        /// <summary>
        /// The data tree metadata
        /// </summary>
        private IEnumerable<AssemblePropertyMetadata> _assembleDataTreeMetadata;
        /// <summary>
        /// The data tree level dictionary
        /// </summary>
        private Dictionary<string, DataTreeLevel> _assembleDataTreeLevelDictionary;
        /// <summary>
        /// Metadata keyed by property name
        /// </summary>
        private Dictionary<string, PropertyMetadata> _metadataDictionary;
        /// <summary>
        /// The utilized takeoff quantities
        /// </summary>
        private List<string> _utilizedTakeoffQuantities;
        /// <summary>
        /// The necessary inheritance check properties to skip
        /// </summary>
        private static readonly string[] PropertiesToSkipForInheritanceCheck = new[] { Constants.AssembleModelNameProperty, "ColorOverrides", "IsSelected", "Count", "SourceDocumentId" };
        /// <summary>
        /// The project assembly property factory
        /// </summary>
        private readonly IProjectAssemblePropertyFactory _projectAssemblyPropertyFactory = new ProjectAssemblePropertyFactory();
        /// <summary>
        /// The model version
        /// </summary>
        private readonly ModelVersion _modelVersion;
        /// <summary>
        /// The assembly code custom columns
        /// </summary>
        private IEnumerable<ColumnInfo> _assemblyCodeCustomColumns;

        private bool? _hasSourceColumnCatalog;
        private bool? _hasSourceColumnCatalogLookup;
        /// <summary>
        /// The unique id provider of the model version
        /// </summary>
        private IUniqueIdProvider _uniqueIdProvider;
        /// <summary>
        /// The Check Schema Against Database SQL.
        /// </summary>
        private const string CheckSchemaAgainstDatabaseSql = @"SELECT Count(*) FROM information_schema.schemata WHERE schema_name = @schema";

        /// <summary>
        /// The Check Column Exists Against Database SQL.
        /// </summary>
        private const string CheckColumnExistsAgainstDatabaseSql = @"select case when exists (  select 1 from sys.columns where object_id = OBJECT_ID(@schema_table) and name = @column) then 1 else 0 end";

        /// <summary>
        /// The Check Table Exists Against Database SQL.
        /// </summary>
        private const string CheckTableExistsAgainstDatabaseSql = @"SELECT count(*) FROM INFORMATION_SCHEMA.TABLES WHERE TABLE_SCHEMA = @schema and TABLE_NAME = @table";

        /// <summary>
        /// Modified Column Catalog Sql to utilize ColumnName as Attribute
        ///  to create the Doc Typestable
        /// </summary>
        private const string ColumnCatalogSql = @"
            --we will need the project id later
            declare @projectId int

            select @projectId = m.ProjectId 
            from Model m
            inner join ModelVersion mv
                on mv.ModelId = m.Id
            where mv.SchemaName = @schema

            --first result set is several selects unioned together

            --ModelVersionColumnCatalog
            select 
                CC.Id, CC.ColumnName as PropertyName, CC.Display, CC.Format, CC.DataType, CC.Alignment{3}{5}{8}{9}{10}{12}, 
                U.Id, U.Name, U.Abbreviation, U.Scale, U.Shift, U.System, D.Id, D.Description,
                SU.Id, SU.Name, SU.Abbreviation, SU.Scale, SU.Shift, SU.System

            from [{0}].[{1}] as CC
            left outer join Unit as U 
                on U.Id = CC.UnitId 
                and CC.DataType = 'quantity'
            left outer join Unit as SU 
                on SU.Id = CC.{11} 
                and CC.DataType = 'quantity'
            left outer join dbo.DimensionType as D 
                on D.Id = CC.DimensionTypeId
            where CC.ColumnName <> 'Count' Collate SQL_Latin1_General_CP1_CS_AS

            union

            --Count - Manufacturing a faux row for Count
            select 
                -1 as Id, 'Count' as PropertyName, 'Count', 'N0', 'quantity', 'Right'{4}{6}, 0 as IsAssemble, 0 as IsCustom, 0 as IsUnique{13},
                U.Id, U.Name, U.Abbreviation, U.Scale, U.Shift, U.System, D.Id, D.Description,
                U.Id, U.Name, U.Abbreviation, U.Scale, U.Shift, U.System
            from dbo.DimensionType as D 
            inner join Unit as U 
                on U.DimensionTypeId = D.Id
            where  D.Description = 'Count'

            union

            --Total Cost - Manufacturing a faux row for Total Cost
            select 
                -2 as Id, N'{2}'  as PropertyName, 'Total Cost', 'N2', 'quantity', 'Right'{4}{6}, 1 as IsAssemble,  0 as IsCustom, 0 as IsUnique{13},
                U.Id, U.Name, U.Abbreviation, U.Scale, U.Shift, U.System, D.Id, D.Description,
                U.Id, U.Name, U.Abbreviation, U.Scale, U.Shift, U.System
            from DimensionType as D 
            inner join Unit as U 
                on U.DimensionTypeId = D.Id
            where D.Description = 'Currency'

            union

            --ModelName - Manufacturing a faux row for Model Name
            select 
                -3 as Id, '{7}'  as PropertyName, 'Model Name', NULL, 'string', 'Left'{4}{6}, 0 as IsAssemble,  0 as IsCustom, 0 as IsUnique{13},
                Null as Id, Null as Name, Null as Abbreviation, Null as Scale, Null as Shift, Null as System, Null as Id, Null as Description,
                Null as Id, Null as Name, Null as Abbreviation, Null as Scale, Null as Shift, Null as System


            --second result set is just the assemble property column catalog rows

            --AssemblePropertyColumnCatalog
			;with projectGroup as (
				select Id from AssemblePropertyGroup where ProjectId = @projectId
			)
            select CC.*, apg.Display as DisplayGroup, 'Right' as Alignment, case when U.Id is null then PT.DataType else 'quantity' end as DataType, 
			0 as IsAssemble, 0 as IsCustom, 0 as IsUnique,
                U.Id, U.Name, U.Abbreviation, U.Scale, U.Shift, U.System, D.Id, D.Description,
                SU.Id, SU.Name, SU.Abbreviation, SU.Scale, SU.Shift, SU.System
            from AssemblePropertyColumnCatalog CC
			left outer join Unit as U 
                on U.Id = CC.UnitId 
            left outer join Unit as SU 
                on SU.Id = CC.SourceUnitId 
			left outer join PropertyType PT 
				on PT.Name = CC.Type
			left outer join dbo.DimensionType as D 
                on D.Id = U.DimensionTypeId
			left outer join AssemblePropertyGroupAssociation apga on apga.PropertyId = CC.Id and apga.PropertyGroupId in (select * from projectGroup)
			left outer join AssemblePropertyGroup apg on apg.Id = apga.PropertyGroupId
            where 
                CC.ProjectId = @projectId
                and IsDeleted = 0
                and IsHidden = 0
            ";

        /// <summary>
        /// The Modified Assembly Code Custom Columns SQL to filter out assemble fields.
        /// </summary>
        private const string AssemblyCodeCustomColumnsSql = @"
            select 
                COLUMN_NAME Name,
                DATA_TYPE SqlDataType, 
                CHARACTER_MAXIMUM_LENGTH MaxCharLength, 
                NUMERIC_PRECISION NumericPrecision, 
                DATETIME_PRECISION DateTimePrecision, 
                case when IS_NULLABLE = 'YES' then cast(1 as bit) else cast(0 as bit) end IsNullable 
            from INFORMATION_SCHEMA.COLUMNS
            where TABLE_NAME= @tableName
                and TABLE_SCHEMA = 'AssemblyCodePivot'
                and COLUMN_NAME not like 'AssemblyCodeLevel%'
                and COLUMN_NAME <> 'Code'";

        /// <summary>
        /// Table name for column catalog table
        /// </summary>
        private const string ColumnCatalogTableName = "ColumnCatalog";

        /// <summary>
        /// SQL For Getting Project Units
        /// </summary>
        private const string ProjectUnitsSql = @"declare @projectId int

           select @projectId = p.Id from Project p 
		   inner join Model m on m.ProjectId = p.Id
		   inner join ModelVersion mv on mv.ModelId = m.Id
		   where mv.Id = {0}

		   select u.*, d.* 
           from ProjectUnit pu
		   inner join Unit as u  on u.Id = pu.UnitId		   
           inner join DimensionType as d on d.Id = u.DimensionTypeId
           where pu.ProjectId = @projectId
		   order by u.DimensionTypeId";

        /// <summary>
        /// SQL For Getting Project Units Fallback
        /// </summary>
        private const string GetProjectUnitsFallbackQuery = @"select u.*, d.* from Unit as u
inner join DimensionType as d on d.Id = u.DimensionTypeId
where Scale = 1";

        /// <summary>
        /// SQL For Getting a Unit by its name
        /// </summary>
        private const string GetUnitByNameSql = @"select u.*, d.* from Unit as u
inner join DimensionType as d on d.Id = u.DimensionTypeId
where u.Name = @unitName";

        /// <summary>
        /// Initializes a new instance of the <see cref="ModelVersionColumnCatalog"/> class.
        /// </summary>
        private ModelVersionColumnCatalog(IDbConnection connection, ModelVersion modelVersion, ICacheService cacheService, bool checkSchemaValid)
        {
            if (connection == null)
            {
                throw new ArgumentNullException("connection");
            }
            if (modelVersion == null)
            {
                throw new ArgumentNullException("modelVersion");
            }
            // Defaults to this instance; the injecting constructors overwrite it afterwards with
            // the catalog they were derived from.
            Original = this;

            _modelVersion = modelVersion;
            _connection = connection;
            // Brackets are stripped because the schema is always re-wrapped as [schema] when SQL
            // is built; a null SchemaName becomes empty here and then falls back to
            // DefaultSchemaName below.
            _schema = RemoveBrackets(modelVersion.SchemaName);
            _modelVersionId = modelVersion.Id;
            _modelName = modelVersion.ModelName;
            IsMergedModel = modelVersion.IsMerged;
            _uniqueIdProvider = modelVersion.UniqueIdProvider;
            ModelId = modelVersion.ModelId;
            Datasource = modelVersion.ModelDatasource;

            if (string.IsNullOrWhiteSpace(_schema))
            {
                _schema = modelVersion.DefaultSchemaName;
            }

            _cacheService = cacheService;

            // The async factories pass false here and run the same check asynchronously instead,
            // so the constructor never blocks on the database for them.
            if (checkSchemaValid && !SchemaValid())
            {
                throw new InvalidOperationException("Schema '" + _schema + "' does not exist in the database.");
            }
        }

        /// <summary>
        /// This can be used in lieu of the database to inject the metadata resulting from a forced custom column
        /// operator as part of a query
        /// </summary>
        /// <param name="connection">The connection.</param>
        /// <param name="modelVersion">The model version</param>
        /// <param name="injectedMetadata">The injected metadata.</param>
        /// <param name="original">The original column catalog</param>
        public ModelVersionColumnCatalog(IDbConnection connection, ModelVersion modelVersion, IEnumerable<PropertyMetadata> injectedMetadata, IModelVersionColumnCatalog original)
            : this(connection, modelVersion, (ICacheService)null, true)
        {
            // Setting _metadata before any access means Metadata never queries the ColumnCatalog
            // tables for this instance; the injected list is used as is, without CategoryName,
            // TypePK or display units being added.
            _metadata = injectedMetadata;
            Original = original;
        }

        /// <summary>
        /// This can be used in lieu of the database to inject the metadata resulting from a forced custom column
        /// operator as part of a query
        /// </summary>
        /// <param name="connection">The connection.</param>
        /// <param name="modelVersion">The model version</param>
        /// <param name="injectedMetadata">The injected metadata.</param>
        /// <param name="original">The original column catalog</param>
        /// <param name="cacheService">The cache service</param>
        public ModelVersionColumnCatalog(IDbConnection connection, ModelVersion modelVersion, IEnumerable<PropertyMetadata> injectedMetadata, IModelVersionColumnCatalog original, ICacheService cacheService)
            : this(connection, modelVersion, cacheService, true)
        {
            _metadata = injectedMetadata;
            Original = original;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ModelVersionColumnCatalog"/> class.
        /// </summary>
        /// <param name="connection">The db connection.</param>
        /// <param name="modelVersion">The model version.</param>
        public ModelVersionColumnCatalog(IDbConnection connection, ModelVersion modelVersion)
            : this(connection, modelVersion, (ICacheService)null, true)
        {

        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ModelVersionColumnCatalog"/> class.
        /// </summary>
        /// <param name="connection">The db connection.</param>
        /// <param name="modelVersion">The model version.</param>
        /// <param name="cacheService">The cache service to use to store column metadata in cache between requests</param>
        public ModelVersionColumnCatalog(IDbConnection connection, ModelVersion modelVersion, ICacheService cacheService)
            : this(connection, modelVersion, cacheService, true)
        {
        }

        /// <summary>
        /// Creates a new instance, checking the schema asynchronously.
        /// </summary>
        /// <param name="connection">The sql connection.</param>
        /// <param name="modelVersion">The model version.</param>
        /// <param name="cacheService">The cache service.</param>
        /// <param name="cancellationToken">The cancellation token.</param>
        public static async Task<ModelVersionColumnCatalog> CreateInstanceAsync(AssembleSqlConnection connection, ModelVersion modelVersion, ICacheService cacheService, CancellationToken cancellationToken = default)
        {
            // The private constructor is called with checkSchemaValid false so the schema check
            // can be awaited here rather than run synchronously.
            var instance = new ModelVersionColumnCatalog(connection, modelVersion, cacheService, false);
            if (!await instance.SchemaValidAsync(cancellationToken).ConfigureAwait(false))
            {
                throw new InvalidOperationException("Schema '" + instance.Schema + "' does not exist in the database.");
            }
            return instance;
        }

        /// <summary>
        /// Creates a new instance, checking the schema asynchronously.
        /// </summary>
        /// <param name="connection">The sql connection.</param>
        /// <param name="modelVersion">The model version.</param>
        /// <param name="cacheService">The cache service.</param>
        /// <param name="cancellationToken">The cancellation token.</param>
        public static async Task<ModelVersionColumnCatalog> CreateInstanceAsync(IDbConnection connection, ModelVersion modelVersion, ICacheService cacheService, CancellationToken cancellationToken = default)
        {
            var instance = new ModelVersionColumnCatalog(connection, modelVersion, cacheService, false);
            if (!await instance.SchemaValidAsync(cancellationToken).ConfigureAwait(false))
            {
                throw new InvalidOperationException("Schema '" + instance.Schema + "' does not exist in the database.");
            }
            return instance;
        }

        /// <summary>
        /// Is Merged Model.
        /// </summary>
        public bool IsMergedModel { get; protected set; }
        /// <summary>
        /// Gets the data from cache or execute the passed in function to get the current value.
        /// </summary>
        /// <typeparam name="T">The type of cached data</typeparam>
        /// <param name="dataKey">The cache key</param>
        /// <param name="factoryFunc">The Func to get the data if not already cached.</param>
        /// <param name="secondsToCache">The seconds to cache.</param>
        /// <param name="global">if set to <c>true</c> [is global level cached data]; otherwise, <c>false</c>.</param>
        private T FromCache<T>(string dataKey, Func<T> factoryFunc, int secondsToCache = 10800, bool global = false)
        {
            // Without a cache service every call hits the database again; the lazy fields
            // elsewhere in this class are what keep repeated reads cheap.
            if (_cacheService == null)
            {
                return factoryFunc();
            }

            var key = BuildCacheKey(dataKey, global);
            var cachedValue = _cacheService.Get(key);

            // A cached null is treated as a miss, so a factory that returns null is re-run on
            // every call.
            if (cachedValue != null)
            {
                return (T)cachedValue;
            }

            var returnValue = factoryFunc();

            // Values are kept for 10800 seconds (three hours) by default, so a schema, table or
            // column created later may not be seen until the entry expires.
            _cacheService.Set(key, returnValue, secondsToCache);

            return returnValue;
        }

        private async Task<T> FromCacheAsync<T>(string dataKey, Func<Task<T>> factoryFunc, int secondsToCache = 10800, bool global = false) {
            if (_cacheService == null) {
                return await factoryFunc().ConfigureAwait(false);
            }

            var cacheKey = BuildCacheKey(dataKey, global);
            // The result of GetAsync is cast to Task<object>; a cache service returning any other
            // task type fails here with an InvalidCastException.
            var cachedValue = await (Task<object>)_cacheService.GetAsync(cacheKey);

            if (cachedValue != null) {
                return (T)cachedValue;
            }
            var data = await factoryFunc().ConfigureAwait(false);

            await _cacheService.SetAsync(cacheKey, data, secondsToCache);

            return data;
        }

        /// <summary>
        /// Builds the cache key.
        /// </summary>
        /// <param name="dataKey">The data key.</param>
        /// <param name="global">if set to <c>true</c> [is a cached value good for all schemas].</param>
        /// <returns></returns>
        private string BuildCacheKey(string dataKey, bool global)
        {
            // Keys are scoped by the model version Guid unless global, e.g. a version Guid g and
            // "SchemaExists" give "g_SchemaExists", while a global key becomes "_SchemaExists"
            // shared by all versions.
            return (global ? string.Empty : _modelVersion.Guid.ToString()) + "_" + dataKey;
        }

        /// <summary>
        /// Schemas the valid.
        /// </summary>
        /// <returns>True if the schema exists in the database; otherwise, false.</returns>
        private bool SchemaValid()
        {
            return FromCache("SchemaExists", CheckSchemaAgainstDatabase);
        }

        private async Task<bool> SchemaValidAsync(CancellationToken cancellationToken = default) {
            return await FromCacheAsync("SchemaExists", () => CheckSchemaAgainstDatabaseAsync(cancellationToken));
        }

        /// <summary>
        /// Checks the schema against database.
        /// </summary>
        /// <returns>True if the schema exists in the database; otherwise, false.</returns>
        private bool CheckSchemaAgainstDatabase()
        {
            return 0 < _connection.ExecuteScalar<int>(CheckSchemaAgainstDatabaseSql, new { schema = _schema });
        }

        private async Task<bool> CheckSchemaAgainstDatabaseAsync(CancellationToken cancellationToken = default) {
            var count = await _connection.ExecuteScalarAsync<int>(CheckSchemaAgainstDatabaseSql, new { schema = this._schema }).ConfigureAwait(false);
            return 0 < count;
        }

        /// <summary>
        /// if the SourceColumnCatalog does not exist, we cannot use Source categoriation.
        /// </summary>
        public bool HasSourceColumnCatalog {
            get {
                if (!_hasSourceColumnCatalog.HasValue) {
                    _hasSourceColumnCatalog = TableExists("SourceColumnCatalog");
                }
                // True also when only the lookup table exists, so callers cannot tell which of the
                // two tables is present from this property.
                return _hasSourceColumnCatalog.Value || HasSourceColumnCatalogLookup;
            }
        }
        /// <summary>
        /// Gets whether the SourceColumnCatalogLookup table exists.
        /// </summary>
        public bool HasSourceColumnCatalogLookup {
            get {
                if (!_hasSourceColumnCatalogLookup.HasValue) {
                    _hasSourceColumnCatalogLookup = TableExists("SourceColumnCatalogLookup");
                }
                return _hasSourceColumnCatalogLookup.Value;
            }
        }

        /// <summary>
        /// We can only use source categorization if the Source schema exists, there are additional columns, and none of them
        /// are Assemble quantities (the only places that can reference DocType when using Source categorization)
        /// </summary>
        /// <param name="query">The query.</param>
        /// <returns>
        ///   <c>true</c> if [use source column catalog] [the specified query]; otherwise, <c>false</c>.
        /// </returns>
        public bool UseSourceColumnCatalog(Query query)
        {
            // All four conditions must hold; PossibleInheritedColumns is evaluated last and loads
            // the metadata, so the cheaper checks short-circuit first.
            return query.QueryType == QueryType.AssembleCategories && !query.IsComparison && HasSourceColumnCatalog && PossibleInheritedColumns(query.AdditionalColumns).Any();
        }

        /// <summary>
        /// Possibles the inherited columns.
        /// </summary>
        /// <param name="columns">The columns.</param>
        /// <returns></returns>
        public IEnumerable<string> PossibleInheritedColumns(IEnumerable<string> columns)
        {
            // A column qualifies only if it is not in the skip list, has metadata, comes from the
            // model or Assemble, and is aggregated by Include or Inherit; unknown names are
            // dropped rather than throwing.
            return columns.Where(ac =>
            !PropertiesToSkipForInheritanceCheck.Contains(ac) &&
            MetadataDictionary.ContainsKey(ac) &&
            (MetadataDictionary[ac].Source == PropertySource.Model || MetadataDictionary[ac].Source == PropertySource.Assemble) &&
            (MetadataDictionary[ac].AggregationRule == AggregationRule.Include || MetadataDictionary[ac].AggregationRule == AggregationRule.Inherit));
        }

        /// <summary>
        /// Gets the quantity metadata only includes Count, Cost and the quantity columns.
        /// </summary>
        /// <value>
        /// The quantity metadata.
        /// </value>
        public Dictionary<string, PropertyMetadata> QuantityMetadata => _quantityMetadataWithoutCurrency ?? (_quantityMetadataWithoutCurrency = QuantityMetadataWithCurrency.Where(x => (x.Value.Unit != null && x.Value.Unit.DimensionType.Description != "Currency")).ToDictionary(x => x.Key, x => x.Value));

        /// <summary>
        /// Gets the quantity metadata and cost.
        /// </summary>
        /// <value>
        /// The quantity metadata with currency.
        /// </value>
        public Dictionary<string, PropertyMetadata> QuantityMetadataWithCurrency => _quantityMetadata ?? (_quantityMetadata = GetQuantityMetadata());

        /// <summary>
        /// Gets the quantity metadata and cost.
        /// </summary>
        /// <returns></returns>
        private Dictionary<string, PropertyMetadata> GetQuantityMetadata()
        {
            // Total Cost is excluded by name even though its DataType is quantity; material
            // takeoff dimensions count as quantities only when they carry a unit.
            return Metadata.Where(x => ((x.DataType == "quantity" || (x.Source == PropertySource.MaterialTakOffDimensions && x.Unit != null)) && x.PropertyName != Constants.TotalCostPropertyName)).ToDictionary(x => x.PropertyName, x => x);
        }

        /// <summary>
        /// Gets the quantity column names.
        /// </summary>
        /// <value>
        /// The quantity column names.
        /// </value>
        public IEnumerable<string> QuantityColumnNames => QuantityMetadata.Keys;

        /// <summary>
        /// Gets the quantity columns.
        /// </summary>
        /// <value>
        /// The quantity columns.
        /// </value>
        public string QuantityColumns => string.Join(",", QuantityMetadata.Where(x => x.Key != "Count").Select(x => string.Format("sum([{0}]) as [{0}]", x.Key)));

        /// <summary>
        /// Gets the metadata - this will be the Count and Total Cost columns and every
        /// property defined in the ColumnCatalog table.
        /// </summary>
        /// <value>
        /// The metadata.
        /// </value>
        public IEnumerable<PropertyMetadata> Metadata => _metadata ?? (_metadata = GetMetadata());

        public async Task EnsureMetadataLoadedAsync(CancellationToken cancellationToken = default) {
            // Not synchronized: two concurrent callers can both see null and both query the
            // database, the later assignment winning.
            if (_metadata == null) {
                _metadata = await GetMetadataAsync(cancellationToken).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Lets callers avoid triggering the synchronous load behind Metadata, e.g. after
        /// EnsureMetadataLoadedAsync.
        /// </summary>
        public bool IsMetadataLoaded => _metadata != null;

        /// <summary>
        /// Returns null until metadata is loaded, and never loads it; the Id &gt; 0 filter drops
        /// the manufactured rows (Count -1, Total Cost -2, Model Name -3) and the ones added in
        /// code, which have no Id set.
        /// </summary>
        IEnumerable<LightweightPropertyMetadata> ILightweightModelVersionColumnCatalog.Metadata => _metadata?.Where(x => x.Id > 0);

        /// <summary>
        /// Gets the metadata by property name.
        /// </summary>
        /// <value>
        /// The metadata.
        /// </value>
        public IDictionary<string, PropertyMetadata> MetadataDictionary => _metadataDictionary ?? (_metadataDictionary = Metadata.ToDictionary(x => x.PropertyName, x => x));

        /// <summary>
        /// Assemble only metadata.
        /// </summary>
        /// <value>
        /// The assemble metadata.
        /// </value>
        public IDictionary<string, AssemblePropertyMetadata> AssembleMetadata => _assembleMetadataDictionary ?? (_assembleMetadataDictionary = Metadata.ItemsOfType<AssemblePropertyMetadata, PropertyMetadata>().ToDictionary(x => x.PropertyName, x => x));

        /// <summary>
        /// Assemble only metadata.
        /// </summary>
        /// <value>
        /// The assemble data tree metadata.
        /// </value>
        public IEnumerable<AssemblePropertyMetadata> AssembleDataTreeMetadata => _assembleDataTreeMetadata ?? (_assembleDataTreeMetadata = Metadata.ItemsOfType<AssemblePropertyMetadata, PropertyMetadata>().Where(x => x.IsDataTree));


        /// <summary>
        /// The Data Tree Level dictionary
        /// </summary>
        public Dictionary<string, DataTreeLevel> DataTreeLevelDictionary => _assembleDataTreeLevelDictionary ?? (_assembleDataTreeLevelDictionary = GetDataTreeLevelDictionary(AssembleDataTreeMetadata));

        /// <summary>
        /// Gets the Data Tree Level dictionary
        /// </summary>
        /// <param name="dataTrees">The Data Tree Property Metadata</param>
        private Dictionary<string, DataTreeLevel> GetDataTreeLevelDictionary(IEnumerable<AssemblePropertyMetadata> dataTrees)
        {
            var dataTreeRootColumns = new Dictionary<string, DataTreeLevel>();

            foreach (var mdata in dataTrees)
            {
                // use 10 levels
                for (var i = 1; i <= 10; i++)
                {
                    // Level columns are the root column name with the level appended, e.g. a root
                    // "Zone" yields "Zone1" through "Zone10" with display "<Display> - Level 1"
                    // and so on.
                    var columnName = mdata.ColumnName + i;
                    var columnDisplayName = mdata.Display + " - Level " + i;

                    // Add throws on a duplicate key, e.g. when one tree's ColumnName plus a level
                    // equals another tree's generated name; DataTreeId.Value throws if a data tree
                    // has no id.
                    dataTreeRootColumns.Add(columnName,
                        new DataTreeLevel
                        {
                            ColumnName = mdata.ColumnName,
                            LevelName = columnName,
                            LevelDisplayName = columnDisplayName,
                            DataTreeId = mdata.DataTreeId.Value,
                            Level = i
                        });
                }
            }

            return dataTreeRootColumns;
        }

        /// <summary>
        /// Download the metadata from the database.
        /// </summary>
        /// <returns></returns>
        private IEnumerable<PropertyMetadata> GetMetadata()
        {
            return GetMetadataFromDatabase();
        }

        private Task<IEnumerable<PropertyMetadata>> GetMetadataAsync(CancellationToken cancellationToken = default) {
            return GetMetadataFromDatabaseAsync(cancellationToken);
        }

        /// <summary>
        /// Reads the metadata from the column catalog tables of the schema.
        /// </summary>
        /// <returns></returns>
        private IEnumerable<PropertyMetadata> GetMetadataFromDatabase()
        {
            // These probes decide which optional ColumnCatalog columns the query may select, so
            // older schemas without them still load; each result is cached per version.
            var referencedCategoryColumnsExists = ColumnExists(ColumnCatalogTableName, "ReferencedCategory");
            var isUniqueColumnExists = ColumnExists(ColumnCatalogTableName, "IsUnique");
            var sourceUnitIdColumnExists = ColumnExists(ColumnCatalogTableName, "SourceUnitId");
            var dataTypeDefinitionColumnExists = ColumnExists(ColumnCatalogTableName, "DataTypeDefinition");
            // The returned list already holds the CategoryName row, so query results are appended
            // after it.
            var (metadata, sql) = PrepareMetadataQuery(referencedCategoryColumnsExists, isUniqueColumnExists, sourceUnitIdColumnExists, dataTypeDefinitionColumnExists);

            // Only @schema is a parameter; the schema and table names themselves are formatted
            // into the SQL text.
            using (var multi = _connection.QueryMultiple(sql, new { schema = _schema }))
            {
                // Reads both result sets in order: ColumnCatalog rows with the manufactured ones
                // first, then the project's Assemble property rows.
                this.AddMetadataQueryResults(multi, metadata);
            }

            // Add Type PK if Data table is built with Types            
            var typePKColumnExists = ColumnExists("Data", "TypePK");
            if (typePKColumnExists)
            {
                this.AddTypePk(metadata);
            }

            //Add Color Overrides Column if table exists
            if (TableExists("InstanceColors")) {
                this.AddColorOverrides(metadata);
            }

            //Add unit info to query result
            var unitDisplaySetter = new UnitDisplaySetter(this.ProjectUnits, CubicMetersPerMinute);
            // Runs after every row is added so TypePK and ColorOverrides are processed too.
            unitDisplaySetter.SetDisplayUnits(metadata);

            return metadata;
        }

        private async Task<IEnumerable<PropertyMetadata>> GetMetadataFromDatabaseAsync(CancellationToken cancellationToken = default) {
            var referencedCategoryColumnsExists = await ColumnExistsAsync(ColumnCatalogTableName, "ReferencedCategory", cancellationToken).ConfigureAwait(false);
            var isUniqueColumnExists = await ColumnExistsAsync(ColumnCatalogTableName, "IsUnique", cancellationToken).ConfigureAwait(false);
            var sourceUnitIdColumnExists = await ColumnExistsAsync(ColumnCatalogTableName, "SourceUnitId", cancellationToken).ConfigureAwait(false);
            var dataTypeDefinitionColumnExists = await ColumnExistsAsync(ColumnCatalogTableName, "DataTypeDefinition", cancellationToken).ConfigureAwait(false);
            var (metadata, sql) = PrepareMetadataQuery(referencedCategoryColumnsExists, isUniqueColumnExists, sourceUnitIdColumnExists, dataTypeDefinitionColumnExists);

            using (var multi = await this._connection.QueryMultipleAsync(new CommandDefinition(sql, new { schema = _schema }, cancellationToken: cancellationToken)).ConfigureAwait(false))
            {
                this.AddMetadataQueryResults(multi, metadata);
            }

            // Add Type PK if Data table is built with Types            
            var typePKColumnExists = await ColumnExistsAsync("Data", "TypePK", cancellationToken).ConfigureAwait(false);
            if (typePKColumnExists)
            {
                this.AddTypePk(metadata);
            }

            //Add Color Overrides Column if table exists
            var colorOverrideExists = await TableExistsAsync("InstanceColors", cancellationToken).ConfigureAwait(false);
            if (colorOverrideExists) {
                this.AddColorOverrides(metadata);
            }

            // The async path loads the same values through the async getters so they populate the
            // same fields ProjectUnits and CubicMetersPerMinute read.
            var projectUnits = await GetProjectUnitsAsync(cancellationToken).ConfigureAwait(false);
            var cubicMetersPerMinute = await GetCubicMetersPerMinuteAsync(cancellationToken).ConfigureAwait(false);
            //Add unit info to query result
            var unitDisplaySetter = new UnitDisplaySetter(projectUnits, cubicMetersPerMinute);
            unitDisplaySetter.SetDisplayUnits(metadata);

            return metadata;
        }

        ///<summary>
        /// Gets the UniqueInstanceIdProvider instance
        /// </summary>
        public virtual IUniqueIdProvider UniqueIdProvider => _uniqueIdProvider ?? new DefaultAssembleIdProvider();

        /// <summary>
        /// Gets the group by property to display mapping(s).
        /// </summary>
        /// <value>
        /// The group by information.
        /// </value>
        public Dictionary<string, string> GroupByInfo => _groupByInfo ?? (_groupByInfo = GetStringColumnMetadata());

        /// <summary>
        /// Gets the schema.
        /// </summary>
        /// <value>
        /// The schema.
        /// </value>
        public string Schema => _schema;

        /// <summary>
        /// Gets the model version identifier.
        /// </summary>
        /// <value>
        /// The model version identifier.
        /// </value>
        public int ModelVersionId => _modelVersionId;
        /// <summary>
        /// Gets the model name.
        /// </summary>
        /// <value>
        /// The model name.
        /// </value>
        public string ModelName => _modelName;

        /// <summary>
        /// Gets the datasource.
        /// </summary>
        /// <value>
        /// The datasource.
        /// </value>
        public Datasource Datasource { get; private set; }

        /// <summary>
        /// Gets the model's id.
        /// </summary>
        /// <value>
        /// The model's id.
        /// </value>
        public int ModelId { get; private set; }

        /// <summary>
        /// Gets the project identifier.
        /// </summary>
        /// <value>
        /// The project identifier.
        /// </value>
        public int ProjectId => _modelVersion.ProjectId;

        /// <summary>
        /// Gets the utilized takeoff quantity metadata, along with count and cost.
        /// </summary>
        /// <value>
        /// The utilized takeoff quantity metadata.
        /// </value>
        public Dictionary<string, PropertyMetadata> UtilizedTakeoffQuantityMetadata => QuantityMetadataWithCurrency.Where(x => UtilizedTakeoffQuantities.Contains(x.Key)).ToDictionary(x => x.Key, x => x.Value);

        /// <summary>
        /// For Scaling Operations, gets the data metadata along with count + cost
        /// </summary>
        /// <returns>A dictionary containing all the utilized takeoff quantities, count + cost, along with their attributes.</returns>
        public Dictionary<string, PropertyMetadata> ScopedQuantityData() => QuantityMetadataWithCurrency.Where(x => UtilizedTakeoffQuantities.Contains(x.Key) || x.Value.Unit?.DimensionType.Description == "Currency").ToDictionary(x => x.Key, x => x.Value);

        /// <summary>
        /// For custom columns and Scaling Operations, returns a dictionary
        /// containing all the utilized takeoff quantities, count + cost, and all columns contained in additionalColumns with quantity unit definitions
        /// along with their attributes.
        /// </summary>
        /// <returns>A dictionary containing all the utilized takeoff quantities, count + cost, and all columns contained in additionalColumns, along with their attributes.</returns>
        public Dictionary<string, PropertyMetadata> ScopedQuantityData(IEnumerable<string> additionalColumns)
        {
            // Unit is null-checked here, as in the overload without additionalColumns, so a
            // quantity row that has none is simply not treated as currency.
            return QuantityMetadataWithCurrency.Where(x => additionalColumns.Contains(x.Key) || UtilizedTakeoffQuantities.Contains(x.Key) || x.Value.Unit?.DimensionType.Description == "Currency").ToDictionary(x => x.Key, x => x.Value);
        }

        /// <summary>
        /// For Custom Column/Scaling Operation
        /// </summary>
        /// <returns>A dictionary containing all the non quantity metadata contained in additionalColumns and has a unit.</returns>
        public Dictionary<string, PropertyMetadata> ScopedNonQuantityNumericData(IEnumerable<string> additionalColumns)
        {
            //DataMetadata does not contain "Count" or "Cost"
            return DataMetadata.Where(x => additionalColumns.Contains(x.Key) && x.Value.IsNumeric).ToDictionary(x => x.Key, x => x.Value);
        }

        /// <summary>
        /// Gets the data metadata - basically everything but the quantity columns.
        /// </summary>
        /// <value>
        /// The data metadata.
        /// </value>
        public Dictionary<string, PropertyMetadata> DataMetadata => _dataMetadataDictionary ?? (_dataMetadataDictionary = Metadata.Where(x => (x.DataType != "quantity" && x.PropertyName != "CategoryName" && x.Source != PropertySource.MaterialTakOffDimensions) || ( x.Source == PropertySource.MaterialTakOffDimensions && x.Unit == null )).ToDictionary(x => x.PropertyName, x => x));

        /// <summary>
        /// Gets the utilized takeoff quantities.
        /// </summary>
        /// <value>
        /// The utilized takeoff quantities.
        /// </value>
        private List<string> UtilizedTakeoffQuantities => _utilizedTakeoffQuantities ?? (_utilizedTakeoffQuantities = GetUtilizedTakeoffQuantities());

        /// <summary>
        /// Gets the utilized takeoff quantities.
        /// </summary>
        /// <returns>A list of the utilized takeoff quantities</returns>
        private List<string> GetUtilizedTakeoffQuantities()
        {
            // Runs once per instance and keeps the list, so takeoff quantities added later are not
            // seen by this instance.
            return _connection.Query<string>("SELECT Distinct TakeoffQuantity FROM [" + this._schema + "].Data")
                .ToList();
        }
        /// <summary>
        /// Gets the assembly code custom columns.
        /// </summary>
        /// <returns></returns>
        private IEnumerable<ColumnInfo> GetAssemblyCodeCustomColumns()
        {
            // The table name is "Project" followed by the project id, e.g. project 42 reads
            // AssemblyCodePivot.Project42; level and Code columns are excluded by the SQL.
            return _connection.Query<ColumnInfo>(AssemblyCodeCustomColumnsSql, new
            {
                tableName = "Project" + this._modelVersion.ProjectId
            });
        }

        /// <summary>
        /// Tells if the specified column exists.
        /// </summary>
        /// <param name="table">The table.</param>
        /// <param name="column">The column.</param>
        /// <returns><c>true</c> if the specified column exists; otherwise,
        /// <c>false</c>.</returns>
        private bool ColumnExists(string table, string column)
        {
            var cacheKey = GetColumnExistsCacheKey(table, column);

            // Cached per table and column under the version-scoped key, so each probe costs at
            // most one query per cache lifetime.
            return FromCache(cacheKey, () => { return this.CheckColumnExistsAgainstDatabase(table, column); });
        }
        
        private Task<bool> ColumnExistsAsync(string table, string column, CancellationToken cancellationToken = default) {
            var cacheKey = GetColumnExistsCacheKey(table, column);

            return FromCacheAsync(cacheKey, () => CheckColumnExistsAgainstDatabaseAsync(table, column, cancellationToken));
        }

        /// <summary>
        /// Gets the column exists cache key.
        /// </summary>
        /// <param name="table">The table.</param>
        /// <param name="column">The column.</param>
        /// <returns></returns>
        private string GetColumnExistsCacheKey(string table, string column)
        {
            return "Column" + column + "ExistsOn" + table;
        }

        /// <summary>
        /// Checks the column exists against database.
        /// </summary>
        /// <param name="table">The table.</param>
        /// <param name="column">The column.</param>
        /// <returns></returns>
        private bool CheckColumnExistsAgainstDatabase(string table, string column)
        {
            // OBJECT_ID receives the bracketed two-part name, e.g. "[s].[ColumnCatalog]"; if the
            // table is missing OBJECT_ID is null and the result is 0.
            return _connection.ExecuteScalar<int>(CheckColumnExistsAgainstDatabaseSql, new { schema_table = $"[{_schema}].[{table}]", column }) > 0;
        }

        private async Task<bool> CheckColumnExistsAgainstDatabaseAsync(string table, string column, CancellationToken cancellationToken = default) {
            var count = await _connection.ExecuteScalarAsync<int>(CheckColumnExistsAgainstDatabaseSql, new { schema_table = $"[{_schema}].[{table}]", column }).ConfigureAwait(false);
            return 0 < count;
        }

        /// <summary>
        /// Tells if the specified table exists.
        /// </summary>
        /// <param name="table">The table.</param>
        /// <returns><c>true</c> if the specified table exists; otherwise,
        /// <c>false</c>.</returns>
        private bool TableExists(string table)
        {
            var cacheKey = GetTableExistsCacheKey(table);

            return FromCache(cacheKey, () => CheckTableExistsAgainstDatabase(table));
        }

        private Task<bool> TableExistsAsync(string table, CancellationToken cancellationToken) {
            var cacheKey = GetTableExistsCacheKey(table);

            return FromCacheAsync(cacheKey, () => CheckTableExistsAgainstDatabaseAsync(table, cancellationToken));
        }

        /// <summary>
        /// Gets the table exists cache key.
        /// </summary>
        /// <param name="table">The table.</param>
        /// <returns></returns>
        private string GetTableExistsCacheKey(string table)
        {
            return "Table" + table + "Exists";
        }

        /// <summary>
        /// Check table exists against database.
        /// </summary>
        /// <param name="table">The table.</param>
        /// <returns></returns>
        private bool CheckTableExistsAgainstDatabase(string table)
        {
            return _connection.ExecuteScalar<int>(CheckTableExistsAgainstDatabaseSql, new { schema = _schema, table }) > 0;
        }

        private async Task<bool> CheckTableExistsAgainstDatabaseAsync(string table, CancellationToken cancellationToken = default) {
            var count = await _connection.ExecuteScalarAsync<int>(CheckTableExistsAgainstDatabaseSql, new { schema = _schema, table }).ConfigureAwait(false);
            return 0 < count;
        }

        /// <summary>
        /// Checks whether column string should be returned.
        /// </summary>
        /// <param name="exists"></param>
        /// <param name="columnName"></param>
        /// <returns>String representing column if it exists</returns>
        private static string ColumnExistenceCheckString(bool exists, string columnName)
        {
            // Produces the leading comma the SQL template expects, e.g. ", ReferencedCategory", or
            // nothing when the column is absent.
            return exists ? ", " + columnName : string.Empty;
        }

        /// <summary>
        /// Checks whether dummy column value string should be returned.
        /// </summary>
        /// <param name="exists"></param>
        /// <returns>String representing dummy value for column if it exists</returns>
        private static string ColumnExistenceDummyValue(bool exists)
        {
            // The manufactured rows must supply a Null for each optional column the first select
            // includes, because all branches of the union need the same column count.
            return exists ? ", Null" : string.Empty;
        }

        /// <summary>
        /// Fetches from database the project units. Not for re-use. Use <see cref="ProjectUnits"/> for access to cacheable results of this method.
        /// </summary>
        /// <returns> A <see cref="Dictionary{TKey, TValue}"/> mapping their id's to their corresponding <see cref="Unit"/> </returns>
        private Dictionary<int, Assemble.Domain.Entities.Unit> FetchProjectUnits()
        {
            var fedUnits = new Dictionary<int, Assemble.Domain.Entities.Unit>();

            // The model version id is formatted into the SQL text as an integer rather than passed
            // as a parameter.
            var realProjectUnitsSql = string.Format(ProjectUnitsSql, _modelVersion.Id);
            fedUnits = ExecProjectUnits(realProjectUnitsSql);

            // When the project has no ProjectUnit rows the fallback takes every unit with Scale 1.
            if (!fedUnits.Any())
            {
                fedUnits = ExecProjectUnits(GetProjectUnitsFallbackQuery);
            }

            return fedUnits;
        }

        private async Task<Dictionary<int, Domain.Entities.Unit>> FetchProjectUnitsAsync(CancellationToken cancellationToken)
        {
            var sql = string.Format(ProjectUnitsSql, _modelVersion.Id);
            var fedUnits = await ExecProjectUnitsAsync(sql, cancellationToken).ConfigureAwait(false);

            if (!fedUnits.Any())
            {
                fedUnits = await ExecProjectUnitsAsync(GetProjectUnitsFallbackQuery, cancellationToken).ConfigureAwait(false);
            }

            return fedUnits;
        }

        /// <summary>
        /// Gets the fallback project unit by unit name. Use <see cref="CubicMetersPerMinute"/> for cached access to this method.
        /// </summary>
        /// <param name="unitName"></param>
        /// <returns> A <see cref="Unit"/> that has the unit name.</returns>
        private Unit GetUnitByName(string unitName)
        {
            var matchingUnits = _connection.Query<Unit, DimensionType, Unit>(GetUnitByNameSql, (u, dt) =>
            {
                u.DimensionType = dt;
                u.DimensionTypeId = dt.Id;
                return u;
            }, new { unitName }).ToList();
            // Zero matches are not checked here; First then throws InvalidOperationException
            // because the sequence is empty.
            if (matchingUnits.Count > 1)
            {
                throw new InvalidOperationException("Multiple records were returned.");
            }
            return matchingUnits.First();
        }

        private async Task<Unit> GetUnitByNameAsync(string unitName, CancellationToken cancellationToken = default)
        {
            var matchingUnits = (await _connection.QueryAsync<Unit, DimensionType, Unit>(GetUnitByNameSql,
                (u, dt) =>
                {
                    u.DimensionType = dt;
                    u.DimensionTypeId = dt.Id;
                    return u;
                }, new {unitName})).ToList();
            
            if (matchingUnits.Count > 1)
            {
                throw new InvalidOperationException("Multiple records were returned.");
            }

            return matchingUnits.First();
        }

        /// <summary>
        /// Sub method of fetching project units. Not for direct use. Use <see cref="FetchProjectUnits"/> to actually somewhat safely grab the units.
        /// </summary>
        /// <param name="sql"></param>
        /// <returns></returns>
        private Dictionary<int, Unit> ExecProjectUnits(string sql)
        {
            var cc = _connection.Query<Unit, DimensionType, Unit>(sql,
                (u, dt) =>
                {
                    u.DimensionType = dt;
                    u.DimensionTypeId = dt.Id;
                    return u;
                });

            // Keyed by dimension type, so the result holds one unit per dimension; ToDictionary
            // throws if a project has two units of the same dimension type.
            return cc.ToDictionary(x => x.DimensionTypeId, x => x);
        }

        private async Task<Dictionary<int, Unit>> ExecProjectUnitsAsync(string sql, CancellationToken cancellationToken)
        {
            var result = await _connection.QueryAsync<Unit, DimensionType, Unit>(sql,
                (u, dt) => {
                    u.DimensionType = dt;
                    u.DimensionTypeId = dt.Id;
                    return u;
                });

            return result.ToDictionary(x => x.DimensionTypeId, x => x);
        }

        /// <summary>
        /// Gets the matched instance property overrides.
        /// </summary>
        /// <param name="actualPropertyName">Actual Name of the property.</param>
        /// <returns>
        /// An enumerable of instance property overrides.
        /// </returns>
        public IEnumerable<MatchedInstancePropertyOverride> GetMatchedInstancePropertyOverrides(string actualPropertyName)
        {
            var repo = new InstancePropertyOverrideRepository(_connection);
            return repo.Matching(actualPropertyName);
        }


        /// <summary>
        /// Gets the string column metadata as a property name to display collection.
        /// </summary>
        /// <returns>
        /// A <see cref="Dictionary{TKey,TValue}"/> mapping the property name to display name.
        /// </returns>
        public Dictionary<string, string> GetStringColumnMetadata()
        {
            var data = this.DataMetadata.Values.Where(x => x.DataType == "string").Select(x => new { x.PropertyName, x.Display }).ToDictionary(x => x.PropertyName, x => x.Display);
            // Added after the string columns so it overrides any catalog entry with that key.
            data["CategoryName"] = "Category Name";
            // Dictionary enumeration order is relied on here to keep the entries sorted by display
            // name for callers that iterate it.
            return data.OrderBy(c => c.Value).ToDictionary(c => c.Key, c => c.Value);
        }

        /// <summary>
        /// Gets the column metadata as a property name to property metadata collection.
        /// </summary>
        /// <returns>
        /// A <see cref="Dictionary{TKey, TValue}"/> mapping the property name to <see cref="PropertyMetadata"/>.
        /// </returns>
        public Dictionary<string, PropertyMetadata> GetColumnMetadata()
        {
            var data = DataMetadata.Values.Where(x => x.DataType == "string").Select(x => new { x.PropertyName, x }).ToDictionary(x => x.PropertyName, x => x.x);
            // Keyed by the display text "Category Name" while PropertyName is "CategoryName"; Add
            // throws if a string column already uses that key.
            data.Add("Category Name", new PropertyMetadata { PropertyName = "CategoryName", Display = "Category Name", Source = PropertySource.Model, DataType = "string" });
            return data;
        }

        /// <summary>
        /// given a list of column names, find their metadata.
        /// </summary>
        /// <param name="columns">The columns.</param>
        /// <returns></returns>
        public IEnumerable<PropertyMetadata> GetMetadata(IEnumerable<string> columns)
        {
            // Names with no metadata are skipped rather than returned as null, and the result
            // keeps the order of the requested names.
            return columns.Select(name => Metadata.FirstOrDefault(x => x.PropertyName == name)).Where(pm => pm != null);
        }

        /// <summary>
        /// given a list of column names, find their metadata.
        /// </summary>
        /// <param name="columns">The columns.</param>
        /// <returns></returns>
        public IEnumerable<PropertyMetadata> GetMetadata(IEnumerable<FederatedColumn> columns)
        {
            return columns.Select(FindMatchingMetadata).Where(pm => pm != null);
        }

        /// <summary>
        /// Removes the brackets.
        /// </summary>
        /// <param name="str">The string.</param>
        /// <returns></returns>
        public static string RemoveBrackets(string str)
        {
            // A null input becomes an empty string, which lets the constructor fall back to
            // DefaultSchemaName.
            return (str ?? string.Empty).Replace("[", string.Empty).Replace("]", string.Empty);
        }

        /// <summary>
        /// Gets the assembly code custom columns.
        /// </summary>
        /// <value>
        /// The assembly code custom columns.
        /// </value>
        public IEnumerable<ColumnInfo> AssemblyCodeCustomColumns => _assemblyCodeCustomColumns ?? (_assemblyCodeCustomColumns = GetAssemblyCodeCustomColumns().ToList());


        /// <summary>
        /// Gets the unit that has a scale of 1.
        /// </summary>
        /// <value>
        /// A Key Value pair for the project unit
        /// </value>
        public Dictionary<int, Unit> ProjectUnits => _projectUnits ?? (_projectUnits = FetchProjectUnits());

        private Dictionary<int, Unit> _projectUnits;

        public async Task<Dictionary<int, Unit>> GetProjectUnitsAsync(CancellationToken cancellationToken) {
            if (_projectUnits == null) {
                _projectUnits = await FetchProjectUnitsAsync(cancellationToken).ConfigureAwait(false);
            }
            return _projectUnits;
        }

        private Unit _cubicMetersPerMinute;

        /// <summary>
        /// The fallback Unit for Cubic Meters Per Minute for when there are no units to convert between
        /// </summary>
        public Unit CubicMetersPerMinute => _cubicMetersPerMinute ?? (_cubicMetersPerMinute = GetUnitByName("Cubic Meters Per Minute"));

        public async Task<Unit> GetCubicMetersPerMinuteAsync(CancellationToken cancellationToken = default) {
            if (_cubicMetersPerMinute == null) {
                _cubicMetersPerMinute = await GetUnitByNameAsync("Cubic Meters Per Minute", cancellationToken).ConfigureAwait(false);
            }
            return _cubicMetersPerMinute;
        }

        /// <summary>
        /// Gets the references for the selected reference category catalog.
        /// </summary>
        /// <param name="referencedCategoryName">The referenced category name.</param>
        /// <param name="sourceDocumentId">The source document identifier.</param>
        /// <returns></returns>
        public List<Tuple<long, string>> GetReferenceInstances(string referencedCategoryName, long sourceDocumentId = 0)
        {
            //One or more of the data instance contains NULL in their SourceDocumentId and we are in Hub's
            //Management Studio's Custom Column's Reference Lookup Values query. Thus currently
            //'SourceDocumentId' can be utilize to restrict the associate RC items.
            var associatedReferenceColumnsQuery = string.Format(@"SELECT D.SourceId, D.Name FROM [{0}].Data as D 
                    INNER JOIN Category as C on D.CategoryId = C.Id 
                    WHERE D.IsType = 0 AND C.Name = @referencedCategoryName", this._schema);

            // The filter is added only when the Data rows carry SourceDocumentId; with the default
            // 0, rows from every document match.
            var metadataFound = DataMetadata.ContainsKey("SourceDocumentId");

            if (metadataFound && sourceDocumentId != 0)
            {
                associatedReferenceColumnsQuery += " AND D.SourceDocumentId = @sourceDocumentId";
            }

            var records = _connection.Query(associatedReferenceColumnsQuery, new { referencedCategoryName = referencedCategoryName ?? string.Empty, sourceDocumentId });
            var results = new List<Tuple<long, string>>();
            foreach (var item in records)
            {
                results.Add(new Tuple<long, string>(item.SourceId, item.Name));
            }
            return results;
        }
        /// <summary>
        /// Gets a value indicating whether this instance has instance colors.
        /// </summary>
        /// <value>
        /// <c>true</c> if this instance has instance colors; otherwise, <c>false</c>.
        /// </value>
        public bool HasInstanceColors
        {
            // Each call goes through the cache or, without a cache service, queries the database
            // again.
            get { return this.TableExists("InstanceColors"); }
        }

        /// <summary>
        /// Gets the original column catalog.
        /// </summary>
        public IModelVersionColumnCatalog Original { get; private set; }

        #region Create Raw Metadata from Raw Data
        /// <summary>
        /// Finds the metadata matching the specified federated column.
        /// </summary>
        /// <param name="col">The federated column.</param>
        /// <returns></returns>
        private PropertyMetadata FindMatchingMetadata(FederatedColumn col)
        {
            return Metadata.FirstOrDefault(col.Matches);
        }
        private void AddMetadataQueryResults(global::Dapper.SqlMapper.GridReader multi, List<PropertyMetadata> metadata) {
            metadata.AddRange(multi.Read<PropertyMetadata, Unit, DimensionType, Unit, PropertyMetadata>((p, u, d, su) => {
                // u and su are both set only for quantity rows; the mapping assumes a source unit
                // whenever a unit is found and gives it the unit's dimension type.
                if (u != null) {
                    u.DimensionType = d;
                    u.DimensionTypeId = d.Id;
                    p.Unit = u;
                    su.DimensionType = d;
                    su.DimensionTypeId = d.Id;
                    p.SourceUnit = su;
                }
                // Rows with IsAssemble set, e.g. Total Cost, are marked Assemble and everything
                // else Model.
                p.Source = p.IsAssemble ? PropertySource.Assemble : PropertySource.Model;
                p.ColumnName = p.PropertyName;
                return p;
            }, "id", true));

            // The second result set must be read after the first, since GridReader reads result
            // sets only in order.
            var ProjectAssemblyProperties = multi.Read<ProjectAssemblePropertyDataObject, Unit, DimensionType, Unit, ProjectAssemblePropertyDataObject>((p, u, d, su) => {
                if (u != null) {
                    u.DimensionType = d;
                    u.DimensionTypeId = d.Id;
                    p.Unit = u;
                    su.DimensionType = d;
                    su.DimensionTypeId = d.Id;
                    p.SourceUnit = su;
                }
                return p;
            }, "id");

            foreach (ProjectAssemblePropertyDataObject assemblyProperty in ProjectAssemblyProperties) {
                var metaData = _projectAssemblyPropertyFactory.BuildMetadata(assemblyProperty);
                // Rows the factory cannot map come back null and are skipped.
                if (metaData != null) {
                    metadata.Add(metaData);
                }
            }
        }
        private (List<PropertyMetadata> metadata, string sql) PrepareMetadataQuery(bool referencedCategoryColumnsExists, bool isUniqueColumnExists, bool sourceUnitColumnExists, bool dataTypeDefinitionColumnExists) {
            var metadata = new List<PropertyMetadata>() {
                new PropertyMetadata {PropertyName = "CategoryName", Display =  "Category Name", DataType = "string", Source = PropertySource.Model}
            };
            // Placeholders {3},{5},{8},{9},{10},{12} add real columns to the ColumnCatalog select
            // and {4},{6},{13} add matching Nulls to the manufactured rows; changing one side
            // without the other breaks the union's column count.
            var sql = string.Format(
                ColumnCatalogSql,
                this._schema,                                                                               //{0}
                ColumnCatalogTableName,                                                                     //{1}
                Constants.TotalCostPropertyName,                                                            //{2}
                ColumnExistenceCheckString(referencedCategoryColumnsExists, "ReferencedCategory"),          //{3}
                ColumnExistenceDummyValue(referencedCategoryColumnsExists),                                 //{4}
                ColumnExistenceCheckString(referencedCategoryColumnsExists, "SourceStorageType"),           //{5}
                ColumnExistenceDummyValue(referencedCategoryColumnsExists),                                 //{6}
                Constants.AssembleModelNameProperty,                                                        //{7}
                referencedCategoryColumnsExists ? ", IsAssemble" : ", 0 as IsAssemble",                     //{8}
                referencedCategoryColumnsExists ? ", IsCustom" : ", 0 as IsCustom",                         //{9}
                isUniqueColumnExists ? ", IsUnique" : ", 0 as IsUnique",                                    //{10}
                sourceUnitColumnExists ? "SourceUnitId" : "UnitId",                                         //{11}
                ColumnExistenceCheckString(dataTypeDefinitionColumnExists, "DataTypeDefinition"),           //{12}
                ColumnExistenceDummyValue(dataTypeDefinitionColumnExists)                                   //{13}
            );

            return (metadata, sql);
        }

        private void AddTypePk(List<PropertyMetadata> metadata) {
            metadata.Add(
                new PropertyMetadata {
                    PropertyName = "TypePK",
                    Display = "Type PK",
                    DataType = "int",
                    Source = PropertySource.Assemble
                }
            );
        }
        private void AddColorOverrides(List<PropertyMetadata> metadata) {
            metadata.Add(
                new PropertyMetadata {
                    PropertyName = "ColorOverrides",
                    Display = "Color Overrides",
                    DataType = "string",
                    Source = PropertySource.Assemble
                }
            );
        }
        #endregion
    }
}
