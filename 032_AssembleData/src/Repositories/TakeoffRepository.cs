/*
 * Reads and writes takeoff data kept per model version in a schema whose Quantity and Data tables
 * are joined by SourceId or PK, with rows also joined to Category. SQL is built in one of two
 * ways: from a takeoff Query through SqlQueryVisitor, or from condition, order and paging
 * arguments through the SqlBuilder fragment, condition and expression builders, which gather
 * parameter values in a shared context. Every constructor chains to the one taking the environment
 * service, which registers the AssemblyCode derivation and reads a feature toggle; the
 * connection-taking constructors then store the connection. Rows go from open readers into
 * TakeoffInstanceReader, AssembleObjectReader or a caller's callback, and inserts run inside a
 * transaction on the underlying connection.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;
using System.Linq;
using System.Linq.Expressions;
using System.Threading;
using System.Threading.Tasks;
using Assemble.Common.Caching;
using Assemble.Common.Core.Security;
using Assemble.Common.Dto;
using Assemble.Common.Environment;
using Assemble.Data.Interfaces;
using Assemble.Data.Readers;
using Assemble.Domain.Entities;
using Assemble.Domain.Entities.Takeoff;
using Assemble.Domain.Interfaces;
using Dapper;
using Assemble.Data.SqlBuilder;
using Assemble.Data.SqlBuilder.Condition;
using Assemble.Data.SqlBuilder.Order;
using Assemble.Data.SqlBuilder.Expression;
using System.Text;
using System.Diagnostics;
using NewRelic.Api.Agent;

namespace Assemble.Data.Repositories
{
    public partial class TakeoffRepository : ITakeoffRepository, IMergeInstances
    {
        private readonly ICacheService _cacheService;
        private readonly IEnvironmentService _environmentService;
        /// <summary>
        /// Shared by every query and command here; it must be an AssembleSqlConnection, because the
        /// code uses its Underlying connection and GetDatabaseType.
        /// </summary>
        private readonly AssembleSqlConnection Connection;
        private readonly IAssemblyCodeRepository _assemblyCodeRepository;
        private readonly IUserRequestContext _userRequestContext;
        /// <summary>
        /// Used in SchemaMandatoryProperties, so the list contains "TakeoffQuantity".
        /// </summary>
        private const string TakeoffPropertyName = "TakeoffQuantity";
        private const string GroupingLevelPropertyName = "GroupingLevel";
        private const int TopLevel = 0;

        private const string IDsSql = @"
            declare @sourceIds table (SourceId bigint, TypeId bigint)
            declare @typeIds table (TypeId bigint)

            insert into @sourceIds
            select D.SourceId, D.TypeId
            from {0}.Quantity Q
            inner join {0}.Data D
	            on Q.SourceId = D.SourceId
            inner join Category C
	            on D.CategoryId = C.Id
            {2} --possible assembly pivot join
            where {1}
	            and D.IsType = 0 

            insert into @typeIds
            select distinct TypeId from @sourceIds
        ";
        /// <summary>
        /// {0} is the pivot table name. A left outer join keeps rows whose AssemblyCode has no
        /// pivot match, and the AC alias lets a where clause filter on pivot columns.
        /// </summary>
        private const string AssemblyCodePivotJoinSql = @"
            left outer join AssemblyCodePivot.{0} AC
                on D.AssemblyCode = AC.Code";

        private const string UpdateInstancePropertiesSql = @"
            update {1}
	            set {1}.[{2}] = {3}
            from {0}.Quantity Q
            inner join {0}.Data D
	            on Q.SourceId = D.SourceId
            inner join Category C
	            on D.CategoryId = C.Id
            where D.SourceId in (select SourceId from @sourceIds)";
        /// <summary>
        /// Matches both the type rows themselves and every row whose TypeId points to one of those
        /// types. A type property change therefore reaches all instances of the type, not only the
        /// instances the filter matched.
        /// </summary>
        private const string UpdateTypePropertiesSql = @"
            update {1}
	            set {1}.[{2}] = {3}
            from {0}.Quantity Q
            inner join {0}.Data D
	            on Q.SourceId = D.SourceId
            inner join Category C
	            on D.CategoryId = C.Id
            where D.SourceId in (select TypeId from @typeIds)
                or D.TypeId in (select TypeId from @typeIds)";

        /// <summary>
        /// Uses the same joins and filter as IDsSql but returns the instance SourceIds as a result
        /// set instead of filling table variables.
        /// </summary>
        private const string SelectSourceIdsSql = @" 
             select D.SourceId
            from {0}.Quantity Q
            inner join {0}.Data D
	            on Q.SourceId = D.SourceId
            inner join Category C
	            on D.CategoryId = C.Id
            {2} --possible assembly pivot join
            where {1}
	            and D.IsType = 0 ";

        /// <summary>
        /// Unlike the other templates, this one joins Quantity to Data on PK and returns PK cast to
        /// bigint.
        /// </summary>
        private const string SelectPksSql = @" 
             select CAST(D.PK as bigint) as PK
            from {0}.Quantity Q
            inner join {0}.Data D
	            on Q.PK = D.PK
            inner join Category C
	            on D.CategoryId = C.Id
            {2} --possible assembly pivot join
            where {1}
	            and D.IsType = 0 ";

        /// <summary>
        /// Builds one column catalog per version and lets SqlQueryVisitor write the grouped SQL. It
        /// then edits that text so only the deepest grouping level is returned. With two group-by
        /// fields, for example, the filter becomes GroupingLevel = 3. Each Replace changes the SQL
        /// only if the visitor output contains that exact text.
        /// </summary>
        [Trace]
        public IEnumerable<TakeoffInstance> GetInstances(IEnumerable<ModelVersion> versions, Domain.Entities.Takeoff.Query query, FederatedColumnCatalog federatedColumnCatalog)
        {
            var catalogs = versions.Select(federatedColumnCatalog.GetColumnCatalog).ToArray();
            var sql = SqlQueryVisitor.Write(query, catalogs);

            //Remove unnecessary last level object table, as we are grouping by properties to the very last level.
            sql = sql.Replace(UtilityDataQueryVisitor.GroupSingleInstancesSql, string.Empty);

            //We need only the values at the lowest grouping level, so we can skip the other values.
            sql = sql.Replace("select * from typesAndInstances", $"select * from typesAndInstances \nWhere GroupingLevel = {query.GroupSpecification.GroupByFieldsAndValues.Count + 1}");

            // NoCache stops Dapper from caching information for this command; the SQL text differs
            // for each query and grouping.
            var definition = new CommandDefinition(sql, flags: CommandFlags.NoCache);
            using (var r = Connection.ExecuteReader(definition))
            {
                // The reader is disposed as soon as Read returns, so rows are consumed from it
                // inside this block.
                return TakeoffInstanceReader.Read(r, federatedColumnCatalog.QuantityMetadata);
            }
        }

        /// <summary>
        /// Same SQL construction as GetInstances, run on a thread-pool task with a synchronous
        /// reader.
        /// </summary>
        [Trace]
        public Task<IEnumerable<TakeoffInstance>> GetInstancesAsync(
            IEnumerable<ModelVersion> versions, 
            Domain.Entities.Takeoff.Query query, 
            FederatedColumnCatalog federatedColumnCatalog, 
            CancellationToken cancellation)
        {
            return Task.Run(() =>
            {
                var catalogs = versions.Select(federatedColumnCatalog.GetColumnCatalog).ToArray();

                var sql = SqlQueryVisitor.Write(query, catalogs);

                //Remove unnecessary last level object table, as we are grouping by properties to the very last level.
                sql = sql.Replace(UtilityDataQueryVisitor.GroupSingleInstancesSql, string.Empty);

                //We need only the values at the lowest grouping level, so we can skip the other values.
                sql = sql.Replace("select * from typesAndInstances", $"select * from typesAndInstances \nWhere GroupingLevel = {query.GroupSpecification.GroupByFieldsAndValues.Count + 1}");

                // The token reaches the command through the CommandDefinition. This definition
                // does not set the NoCache flag.
                var definition = new CommandDefinition(sql, cancellationToken: cancellation);
                using (var r = Connection.ExecuteReader(definition))
                {
                    return TakeoffInstanceReader.Read(r, federatedColumnCatalog.QuantityMetadata);
                }
            });
        }

        /// <summary>
        /// Set once in the base constructor from the "exclude-typeaheads-query" setting. It is
        /// false when the setting is missing or doesn't parse as a bool.
        /// </summary>
        public bool ExcludeTypeAheads { get; private set; }

        public string MultipleValuesSignifierValue => "<MultipleValues>";

        public int NumericMultipleValuesSignifierValue => int.MinValue;

        /// <summary>
        /// Returns a new array on each call, holding 16 names.
        /// </summary>
        public IEnumerable<string> SchemaMandatoryProperties
        {
            get
            {
                //The pseudo columns are done separately - since they don't have Ids, they don't make it into the LightweightPropertyMetadata list.
                return new[]
                {
                    "CategoryId",
                    "UnitCost",
                    TakeoffPropertyName,
                    "TypePK",
                    "TypeId",
                    "TypeName",
                    "FamilyName",
                    "AssemblyCode",
                    "AssemblyDescription",
                    "Layer",
                    "ExternalReferenceName",
                    "Handle",
                    "SourceId",
                    "SourceDocumentId",
                    "IsType",
                    "SpecCategoryId"
                };
            }
        }

        public IEnumerable<string> SchemaOptionalSystemProperties
        {
            get
            {
                //The pseudo columns are done separately - since they don't have Ids, they don't make it into the LightweightPropertyMetadata list.
                return new[]
                {
                    "BimOsSequenceNumber"
                };
            }
        }

        /// <summary>
        /// Returns an empty string when the version's data columns have no AssemblyCode, so the {2}
        /// slot in the ID and select templates disappears and no pivot table is referenced.
        /// Otherwise it formats the join with the query's pivot table name.
        /// </summary>
        private string GetAssemblyCodePivotJoinSql(EditQuery query, Domain.Entities.ModelVersion modelVersion)
        {
            var columnCatalog = GetColumnCatalog(modelVersion);
            return !columnCatalog.DataMetadata.ContainsKey("AssemblyCode")
                ? string.Empty
                : string.Format(AssemblyCodePivotJoinSql, query.AssemblyCodePivotTableName);
        }

        /// <summary>
        /// Runs the connection constructor first, then checks the connection type and stores the
        /// cache service. The other constructors leave _cacheService null.
        /// </summary>
        public TakeoffRepository(IDbConnection connection, ICacheService cacheService, IEnvironmentService environmentService, IAssemblyCodeRepository assemblyCodeRepository, IUserRequestContext userRequestContext)
            : this(connection, environmentService, assemblyCodeRepository, userRequestContext)
        {
            if (connection is not AssembleSqlConnection)
                throw new ArgumentException("TakeoffRepository requires that the connection is an AssembleSqlConnection.");

            _cacheService = cacheService;
        }

        /// <summary>
        /// Opens the connection if it is closed, so later commands and readers can assume it is
        /// open.
        /// </summary>
        public TakeoffRepository(IDbConnection connection, IEnvironmentService environmentService, IAssemblyCodeRepository assemblyCodeRepository, IUserRequestContext userRequestContext)
            : this(environmentService, assemblyCodeRepository)
        {
            _userRequestContext = userRequestContext;
            Connection = connection as AssembleSqlConnection;
            if (Connection.State == ConnectionState.Closed)
                Connection.Open();
        }

        /// <summary>
        /// Stores the connection as given without opening it; the caller manages its state.
        /// </summary>
        public TakeoffRepository(AssembleSqlConnection connection, IEnvironmentService environmentService, IAssemblyCodeRepository assemblyCodeRepository, IUserRequestContext userRequestContext)
            : this(environmentService, assemblyCodeRepository)
        {
            _userRequestContext = userRequestContext;
            Connection = connection;
        }

        /// <summary>
        /// Maps a property name to an action that fills a MutableTakeoffValue from a column
        /// catalog. The base constructor registers only AssemblyCode.
        /// </summary>
        readonly Dictionary<string, Action<MutableTakeoffValue, IModelVersionColumnCatalog>> _derivablePropertyMappings = new Dictionary<string, Action<MutableTakeoffValue, IModelVersionColumnCatalog>>();

        /// <summary>
        /// Every other constructor chains here, so the AssemblyCode mapping and the toggle are
        /// always set up. A null environment service throws; a null assembly code repository is
        /// accepted.
        /// </summary>
        public TakeoffRepository(IEnvironmentService environmentService, IAssemblyCodeRepository assemblyCodeRepository)
        {
            _derivablePropertyMappings["AssemblyCode"] = new Action<MutableTakeoffValue, IModelVersionColumnCatalog>(DeriveAssemblyCode);
            _environmentService = environmentService ?? throw new System.ArgumentNullException(nameof(environmentService));
            _assemblyCodeRepository = assemblyCodeRepository;
            this.ExcludeTypeAheads = GetFeatureToggleConfigValue("exclude-typeaheads-query", false);
        }

        /// <summary>
        /// bool.TryParse accepts "true" or "false" in any letter case. Anything else, including
        /// null, gives defaultValue.
        /// </summary>
        private bool GetFeatureToggleConfigValue(string name, bool defaultValue)
        {
            var variable = _environmentService.GetSetting(name);
            return bool.TryParse(variable, out var result) ? result : defaultValue;
        }

        /// <summary>
        /// This Method retrieves the depth from the DB and then caches the depth on the modelVersion class, the retrieval is memoized during the
        /// lifetime of the modelVersion
        /// </summary>
        public int AssemblyCodeDepth(ModelVersion modelVersion)
        {
            // Null means not yet looked up. The lookup uses a new AssemblyCodeRepository on this
            // repository's connection and request context, keyed by the version's ProjectId.
            if (modelVersion.AssemblyCodeMaxLevel == null)
                modelVersion.AssemblyCodeMaxLevel = new AssemblyCodeRepository(Connection, _userRequestContext).AssemblyCodeDepth(modelVersion.ProjectId);

            return modelVersion.AssemblyCodeMaxLevel.Value;
        }
        /// <summary>
        /// Async form of the same memoization: ??= queries only while AssemblyCodeMaxLevel is null
        /// and stores the awaited depth.
        /// </summary>
        public async Task<int> AssemblyCodeDepthAsync(ModelVersion modelVersion) => modelVersion.AssemblyCodeMaxLevel ??= await new AssemblyCodeRepository(Connection, _userRequestContext).AssemblyCodeDepthAsync(modelVersion.ProjectId);

        public IEnumerable<AssembleObject> GetAllObjectsForModelVersion(ModelVersion modelVersion)
        {

            // With no model version or no schema name, it returns an empty list without touching
            // the database.
            if (modelVersion is null || string.IsNullOrWhiteSpace(modelVersion.SchemaName))
            {
                return new List<AssembleObject>();
            }

            // The column catalog is checked before the shared helper builds the metadata and query
            // text from it.
            CheckColumnCatalog(modelVersion);

            GetAllObjectsForModelVersionCommon(modelVersion, out var metadata, out var query);

            using (var command = Connection.CreateCommand(query))
            {
                // The timeout comes from the repository's CommandTimeout, not the connection
                // default.
                command.CommandTimeout = CommandTimeout;

                using (var reader = command.ExecuteReader())
                {
                    return AssembleObjectReader.Read(reader, metadata);
                }
            }
        }

        public async Task<IEnumerable<AssembleObject>> GetAllObjectsForModelVersionAsync(ModelVersion modelVersion, CancellationToken cancellationToken = new())
        {
            // Gathers the streamed objects by passing the list's Add as the callback.
            var result = new List<AssembleObject>();
            await GetAllObjectsForModelVersionAsync(modelVersion, result.Add, cancellationToken)
                .ConfigureAwait(false);

            return result;
        }

        public async Task GetAllObjectsForModelVersionAsync(
            ModelVersion modelVersion, 
            Action<AssembleObject> callback,
            CancellationToken cancellationToken = new())
        {
            // Returns without ever calling the callback when the version or its schema is missing.
            if (modelVersion is null || string.IsNullOrWhiteSpace(modelVersion.SchemaName))
            {
                return;
            }

            await CheckColumnCatalogAsync(modelVersion, true, cancellationToken)
                .ConfigureAwait(false);

            GetAllObjectsForModelVersionCommon(modelVersion, out var metadata, out var query);

            using (var command = Connection.CreateCommand(query))
            {
                command.CommandTimeout = CommandTimeout;

                using (var reader = await command.ExecuteReaderAsync(cancellationToken)
                                                  .ConfigureAwait(false))
                {
                    await AssembleObjectReader
                        .ReadAsync(reader, metadata, callback, cancellationToken)
                        .ConfigureAwait(false);
                }
            }
        }

        /// <summary>
        /// Read a number of properties of takeoff instances in a model version from the database.
        /// You have to supply a callback delegate to accept the properties of the instances being read.
        /// This method is useful when you don't need to read all the instances in the model version
        /// because the query is sufficiently selective, and also when you don't need to read all properties/columns
        /// in the model version.
        /// </summary>
        /// <param name="modelVersion">The model version to read from.</param>
        /// <param name="callback">The callback receiving the properties/column name and values for each takeoff instance in the model version.</param>
        /// <param name="condition">An optional condition (filter/where) to restrict the rows read. Typically includes search/selection criteria.</param>
        /// <param name="orderExpressions">Optional order by expressions.</param>
        /// <param name="limitExpression">Optional limit (top).</param>
        /// <param name="offsetExpression">Optional offset (skip).</param>
        /// <param name="columnNames">The list of column/property names to read. Null/missing means all columns.</param>
        /// <param name="includeNullValues">When true, the callback also receives the columns/properties with null values.</param>
        /// <param name="cancellationToken">The cancellation token.</param>
        public async Task GetObjectsPropertiesForModelVersionAsync(
            ModelVersion modelVersion,
            Func<List<(LightweightPropertyMetadata, object)>, CancellationToken, Task> callback,
            ConditionBase condition = null,
            IEnumerable<OrderExpression> orderExpressions = null,
            long? limitExpression = null,
            long? offsetExpression = null,
            IEnumerable<string> columnNames = null,
            bool includeNullValues = false,
            CancellationToken cancellationToken = new())
        {
            if (modelVersion == null) throw new ArgumentNullException(nameof(modelVersion));
            if (callback == null) throw new ArgumentNullException(nameof(callback));

            // Uses the lightweight catalog, whose metadata carries Ids and IsQuantity flags for
            // each column.
            var columnCatalog = await GetLightweightColumnCatalogAsync(modelVersion, cancellationToken)
                .ConfigureAwait(false);

            var allMetadata = columnCatalog.Metadata;

            // Pseudo columns have no positive Id, so they cannot be selected or filtered here.
            // ToDictionary throws if two metadata entries share a column name.
            var columnMap = allMetadata.Where(p => p.Id > 0)
                                       .ToDictionary(p => p.ColumnName);

            // A null columnNames selects every mapped column. Otherwise each name is resolved
            // through GetColumnMetadata.
            var propertiesToSelect = columnNames == null
                ? columnMap.Values.ToArray()
                : columnNames.Select(name => GetColumnMetadata(columnMap, name, "columnNames")).ToArray();

            // An empty list is rejected explicitly, because only null means all columns.
            if (columnNames != null && propertiesToSelect.Length == 0)
                throw new ArgumentException("Must not be empty array.", nameof(columnNames));

            // Sorting by Id fixes the column order. The select list is written from this array, so
            // reader ordinal i matches propertiesToSelect[i].
            Array.Sort(propertiesToSelect, (x, y) => x.Id - y.Id);

            // takeoffInSelection is true when a non-quantity (Data table) column is needed, and
            // instancesInSelection when a quantity (Quantity table) column is needed.
            var takeoffInSelection = propertiesToSelect.Any(IsNonQuantityProperty);
            var instancesInSelection = propertiesToSelect.Any(IsQuantityProperty);

            // Condition and order-by names go into one set, so a column used only for filtering or
            // sorting still decides which tables are read.
            var namesInWhereClauses = new HashSet<string>();

            condition?.CollectColumnNames(namesInWhereClauses);
            if (orderExpressions != null)
            {
                foreach (var oe in orderExpressions)
                {
                    oe.CollectColumnNames(namesInWhereClauses);
                }
            }

            var propertiesInWhereClauses = namesInWhereClauses.Select(name => GetColumnMetadata(columnMap, name, "condition")).ToArray();

            takeoffInSelection = takeoffInSelection || propertiesInWhereClauses.Any(IsNonQuantityProperty);
            instancesInSelection = instancesInSelection || propertiesInWhereClauses.Any(IsQuantityProperty);

            // Both tables are joined only when both kinds are needed. For example, selecting only
            // quantity columns with a condition on a data column sets both flags, so the query
            // joins.
            var selectAndJoin = takeoffInSelection && instancesInSelection;

            var databaseType = Connection.GetDatabaseType();

            var fb = FragmentBuilder.Create(databaseType);

            var sb = new StringBuilder("select ");

            if (selectAndJoin)
            {
                // we need to join
                fb.AppendColumnNameList(propertiesToSelect, p => p.IsQuantity ? "q" : "d", ",", false, sb);

                sb.Append(" from ");

                fb.AppendDataTableName(modelVersion, "d", sb);

                sb.Append(" inner join ");

                fb.AppendQuantityTableName(modelVersion, "q", sb);

                sb.Append(" on (");

                // Data and Quantity rows are matched on PK.
                fb.AppendColumnName("PK", "d", sb);

                sb.Append("=");

                fb.AppendColumnName("PK", "q", sb);

                sb.Append(")");

                // Select and join
                // from DataTable d inner join QuantityTable q on d.PK = q.PK  
            }
            else
            {
                // A single table is read without aliases, so column names stay unqualified.
                fb.AppendColumnNameList(propertiesToSelect, ",", false, sb);

                sb.Append(" from ");

                if (instancesInSelection)
                {
                    // no join required
                    fb.AppendQuantityTableName(modelVersion, sb);
                }
                else
                {
                    // no join required
                    fb.AppendDataTableName(modelVersion, sb);
                }
            }

            IContext context;

            if (selectAndJoin)
            {
                // create a context object that holds (reference to) the data used 
                // in the where clauses (conditions) and orders as parameters as well as a map from the data
                // values to parameter names. This will be populated in the BuildCondition method.
                context = ContextBase.Create(Connection.GetDatabaseType(), c => columnMap[c].IsQuantity ? "q" : "d", null);
            }
            else
            {
                // create a context object that holds (reference to) the data used 
                // in the where clauses (conditions) and orders as parameters as well as a map from the data
                // values to parameter names. This will be populated in the BuildCondition method.
                context = ContextBase.Create(Connection.GetDatabaseType(), null, null);
            }

            var parameters = new List<(string, object)>();

            // BuildCondition fills context.ExpressionToParameterMap. Its entries are then copied
            // as (parameter name, value) pairs to bind on the command.
            if (condition != null)
            {
                // WHERE
                sb.Append(" where ");

                var cb = ConditionBuilder.Create(Connection.GetDatabaseType());

                sb.Append(cb.BuildCondition(condition, context));

                // Record the parameter values and paramter names for execution later
                parameters.AddRange(context.ExpressionToParameterMap.Select(x => (x.Value, x.Key.GetDataParameterValue())));
            }

            if (orderExpressions != null)
            {
                // ORDER BY
                sb.Append(" order by ");
                // The order-by uses the same context, so its column aliases match the from clause.
                var eb = ExpressionBuilder.Create(Connection.GetDatabaseType());

                sb.Append(eb.BuildExpression(orderExpressions, context));
            }

            // These checks run after the SQL text is built but before anything executes. An offset
            // needs a limit, and a limit needs an order by.
            if (offsetExpression.HasValue && !limitExpression.HasValue)
            {
                throw new ArgumentException("An offset expression has been provided without a limit.");
            }

            if (limitExpression.HasValue)
            {
                if (orderExpressions == null)
                    throw new ArgumentException("A limit expression has been provided without an order by.");

                fb.AppendLimitOptionalOffsetExpression(limitExpression.Value, offsetExpression, sb);
            }

            // Only SQL Server raises deadlock priority. HIGH makes this session less likely to be
            // chosen as the deadlock victim during a long read, and the finally block restores
            // NORMAL even if reading or the callback throws.
            string cleanupCommand = null;

            try
            {
                if (databaseType == DatabaseType.SqlServer)
                {
                    cleanupCommand = "SET DEADLOCK_PRIORITY NORMAL";
                    await Connection.ExecuteAsync("SET DEADLOCK_PRIORITY HIGH").ConfigureAwait(false);
                }

                using (var command = Connection.CreateCommand(sb.ToString()))
                {
                    command.CommandTimeout = CommandTimeout;
                    // A null value is sent as DBNull, because ADO.NET treats a parameter whose
                    // Value is null as not supplied.
                    foreach (var (name, value) in parameters)
                    {
                        command.Parameters.AddWithValue(name, value ?? System.DBNull.Value);
                    }

                    // sequential access is important for memory
                    using (var reader = await command.ExecuteReaderAsync(
                        CommandBehavior.SequentialAccess, cancellationToken)
                        .ConfigureAwait(false))
                    {
                        while (await reader.ReadAsync(cancellationToken)
                            .ConfigureAwait(false))
                        {
                            // A new list per row lets the callback keep the row after the next
                            // read.
                            var currentRow = new List<(LightweightPropertyMetadata PropertyMetadata, object Value)>();

                            for (var i = 0; i < propertiesToSelect.Length; i++)
                            {
                                // Null columns are left out of the row unless includeNullValues is
                                // true. In that case they appear with a null value.
                                if (await reader.IsDBNullAsync(i, cancellationToken).ConfigureAwait(false))
                                {
                                    if (includeNullValues)
                                        currentRow.Add((propertiesToSelect[i], null));
                                }
                                else
                                {
                                    var value = await reader.GetFieldValueAsync<object>(i, cancellationToken).ConfigureAwait(false);
                                    currentRow.Add((propertiesToSelect[i], value));
                                }
                            }

                            // Each callback is awaited before the next row is read, so a slow
                            // consumer holds the reader and connection open.
                            await callback(currentRow, cancellationToken)
                                .ConfigureAwait(false);
                        }
                    }
                }
            }
            finally
            {
                if (cleanupCommand != null)
                {
                    await Connection.ExecuteAsync(cleanupCommand).ConfigureAwait(false);
                }
            }
        }



        /// <summary>
        /// Inserts an object with the specified properties and values with the option to 
        /// auto-generate a sequence number.
        /// </summary>
        /// <param name="modelVersion">Model version.</param>
        /// <param name="objectToInsert">Specification of the object to insert.</param>
        /// <param name="isSequencing">Generate a new sequence number?</param>
        /// <param name="cancellationToken">The cancellation token.</param>
        /// <returns>PK of inserted object.</returns>
        public async Task<long> InsertObjectAsync(
            ModelVersion modelVersion,
            IEnumerable<(LightweightPropertyMetadata PropertyMetadata, object Value)> objectToInsert,
            bool isSequencing = false,
            CancellationToken cancellationToken = new())
        {
            if (modelVersion == null)
                throw new ArgumentNullException(nameof(modelVersion));

            // A blank schema name is rejected as out of range, not null.
            if (string.IsNullOrWhiteSpace(modelVersion.SchemaName))
            {
                throw new ArgumentOutOfRangeException(nameof(modelVersion),
                    "Model version schema does not exist.");
            }

            if (objectToInsert == null)
                throw new ArgumentNullException(nameof(objectToInsert));

            // Item1 of each returned tuple is the property metadata; only these properties reach
            // the insert command.
            var propertiesWithValue = await ValidateAndFindPropertiesWithValueAsync(modelVersion, objectToInsert, cancellationToken).ConfigureAwait(false);

            var sqlBuilder = ObjectModificationBuilder.Create(Connection.GetDatabaseType());

            // The lightweight catalog is checked before the insert SQL is built for this version.
            await CheckLightweightColumnCatalogAsync(modelVersion, cancellationToken).ConfigureAwait(false);

            // The builder returns the insert text and outputs parameterMappings, which
            // InsertSingleObjectAsync uses to bind the property values. isSequencing is passed
            // through so the builder can generate a sequence number.
            var insertSql = sqlBuilder
                .BuildInsertCommand(modelVersion, 
                    propertiesWithValue.Select(x => x.Item1),
                    out var parameterMappings,
                    isSequencing);

            // The transaction is opened on the underlying connection. If the insert throws, the
            // transaction is disposed uncommitted, and disposal rolls it back.
            using (var transaction = Connection.Underlying.BeginTransaction())
            {
                var pk = await InsertSingleObjectAsync(Connection, insertSql, parameterMappings, propertiesWithValue, transaction, cancellationToken)
                    .ConfigureAwait(false);

                transaction.Commit();
                // The PK is returned only after the commit succeeds.
                return pk;
            }
        }
    }
}
