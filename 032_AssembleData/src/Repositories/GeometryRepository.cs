/*
 * Reads and writes per-model geometry and instance colour data held in a SQL Server schema named
 * by the model version. Geometry reads are built as SQL text. Category fragments from
 * ExcludedCategories and FilteredCategories are joined into WHERE clauses, a Generate method
 * produces the statement, and HydrateGeometryStream runs it and maps each row to an
 * EntityCompressionByteStream. Key and id column expressions come from the model version's
 * UniqueIdProvider, so one set of templates serves merged and non-merged models. Count and size
 * first call HasGeometry and return 0 when it is false. Colour overrides are upserted with MERGE
 * into InstanceColors, read back through a provider-supplied join, and deleted by id list;
 * failures are logged and rethrown wrapped in a new Exception.
 */
using Assemble.Data.Interfaces;
using Assemble.Data.Repositories;
using Assemble.Domain;
using Assemble.Domain.BusinessObjects;
using Assemble.Domain.Entities;
using Assemble.Domain.Entities.Takeoff;
using Assemble.Domain.Entities.Visualization;
using Assemble.Domain.Interfaces;
using Microsoft.Extensions.Logging;
using Assemble.Public.Logging;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Text;
using Dapper;
using ILogger = Microsoft.Extensions.Logging.ILogger;
using Rule = Assemble.Domain.BusinessObjects.Rule;
using Assemble.Common.Extensions;


namespace Assemble.Data.Repositories
{
    public class GeometryRepository : IGeometryRepository
    {
		/// <summary>
		/// Stored as the concrete AssembleSqlConnection; the constructor throws ArgumentException
		/// for any other IDbConnection, and also for null, since the `as` cast then yields null.
		/// </summary>
		private readonly AssembleSqlConnection _connection;
		/// <summary>
		/// Used in this class only by BulkSaveColorOverrides, to obtain the SQL that selects the
		/// instance keys an edit query affects.
		/// </summary>
		private readonly ITakeoffRepository _takeoffRepository;

		public GeometryRepository(IDbConnection connection, ITakeoffRepository takeoffRepository)
        {
			_connection = connection as AssembleSqlConnection ?? throw new ArgumentException("GeometryRepository requires that the connection is an AssembleSqlConnection.");
			_takeoffRepository = takeoffRepository;
		}

        /// <summary>
        /// Returns false without touching the database when modelVersion is null or its SchemaName
        /// is blank. Otherwise it is true when the ModelVersion row with this Id has a non-null
        /// GeometryResourceId. The schema name acts only as a guard and does not appear in the
        /// query.
        /// </summary>
        public bool HasGeometry(ModelVersion modelVersion)
        {
            if (modelVersion == null || string.IsNullOrWhiteSpace(modelVersion.SchemaName)) return false;

            using (var cmd = _connection.CreateCommand($"select 1 from ModelVersion where Id = {modelVersion.Id} and GeometryResourceId is not null"))
            {
                try
                {
                    using (SqlDataReader dr = cmd.ExecuteReader())
                    {
                        // HasRows is true as soon as one row matches, so no data needs to be read.
                        return dr.HasRows;
                    }
                }
                catch (Exception ex)
                {
                    var errorMessage = $"Caught exception checking HasGeometry for model {modelVersion.Id}";
                    Logger.LogError(ex, errorMessage);
                    // Callers receive a plain Exception carrying the message, with the original
                    // error as InnerException.
                    throw new Exception(errorMessage, ex);
                }
            }
        }


        /// <summary>
        /// Static, so every instance shares one logger.
        /// </summary>
        private static readonly ILogger Logger = LoggerFactoryWrapper.GetCurrentClassLogger();

        /// <summary>
        /// Category names removed from the paged stream, instance, count and size queries; null or
        /// empty applies no exclusion.
        /// </summary>
        public IEnumerable<string> ExcludedCategories { get; set; }
        /// <summary>
        /// Candidate category names that are excluded only when a rule or filter passed to
        /// GetGeometryStream asks for that name.
        /// </summary>
        public IEnumerable<string> FilteredCategories { get; set; }

        /// <summary>
        /// Fragment for SQL run directly. Each name goes in single quotes with its apostrophes
        /// doubled, so {"Doors", "Men's"} gives " AND C.Name NOT IN ('Doors','Men''s')". It returns
        /// an empty string when there is nothing to exclude, so callers can append it
        /// unconditionally. A null name becomes ''.
        /// </summary>
        protected string ExcludedCategoriesSql
        {
            get
            {
                if (ExcludedCategories == null || !ExcludedCategories.Any())
                    return string.Empty;

                return string.Format(" AND C.Name NOT IN ({0})", string.Join(",", ExcludedCategories.Select(x => string.Format("'{0}'", x?.Replace("'", "''")))));
            }
        }

        /// <summary>
        /// Same fragment for text placed inside an EXEC('...') literal, so quoting is doubled once
        /// more. "Men's" becomes ''Men''''s'', which the inner statement sees as 'Men''s' once EXEC
        /// has unwrapped the outer literal.
        /// </summary>
        protected string ExcludedCategoriesSqlDynamic
        {
            get
            {
                if (ExcludedCategories == null || !ExcludedCategories.Any())
                    return string.Empty;

                return string.Format(" AND C.Name NOT IN ({0})", string.Join(",", ExcludedCategories.Select(x => string.Format("''{0}''", x?.Replace("'", "''''")))));
            }
        }

        /// <summary>
        /// Keeps the FilteredCategories names for which some filter has Property "CategoryName",
        /// Operator "isNot" and a Value equal to the name (ordinal, case-sensitive ==). With
        /// FilteredCategories {Walls, Doors} and one filter {CategoryName, isNot, Doors}, the
        /// result is " AND C.Name NOT IN ('Doors')". filters must not be null, because Any would
        /// throw.
        /// </summary>
        public string GetFilteredCategoriesSql(IEnumerable<FilterRule> filters, bool dynamic = false)
        {

            if (FilteredCategories == null || !FilteredCategories.Any()) return string.Empty;

            var categories = FilteredCategories.Where(x =>
                filters.Any(y =>
                    y.Value == x &&
                    y.Operator == "isNot" &&
                    y.Property == "CategoryName"
                )
            ).ToList();

            // An empty string here means no rule excluded any candidate, and the query gets no
            // extra condition.
            if (!categories.Any()) return string.Empty;

            // dynamic picks the EXEC-literal quoting used by ExcludedCategoriesSqlDynamic;
            // otherwise the direct quoting of ExcludedCategoriesSql is used.
            return string.Format(" AND C.Name NOT IN ({0})",
                string.Join(",", categories.Select(x => (dynamic ? string.Format("''{0}''", x?.Replace("'", "''''")) : string.Format("'{0}'", x?.Replace("'", "''"))))));
        }

        /// <summary>
        /// Rule-based variant. A name is excluded when some rule has IsExcluded set, Property
        /// "CategoryName", and a condition with Operator.Equals whose Value equals the name. Other
        /// operators on that property do not exclude.
        /// </summary>
        public string GetFilteredCategoriesSql(IEnumerable<Rule> rules, bool dynamic = false)
        {

            if (FilteredCategories == null || !FilteredCategories.Any()) return string.Empty;

            var categories = FilteredCategories.Where(x =>
                rules.Any(y =>
                    y.IsExcluded && y.Property == "CategoryName" && y.Conditions.Any(z => (z.Value == x && z.Operator == Operator.Equals)
               )
                )
            ).ToList();

            if (!categories.Any()) return string.Empty;

            return string.Format(" AND C.Name NOT IN ({0})",
                string.Join(",", categories.Select(x => (dynamic ? string.Format("''{0}''", x?.Replace("'", "''''")) : string.Format("'{0}'", x?.Replace("'", "''"))))));
        }


        /// <summary>
        /// Paged stream filtered by a rule set. ruleset itself is not null-checked, so it must be
        /// supplied.
        /// </summary>
        public IList<EntityCompressionByteStream> GetGeometryStream(RuleSet ruleset, ModelVersion modelVersion, int skip, int take)
        {


            if (modelVersion == null) throw new ArgumentNullException("modelVersion");

            Logger.LogTrace("Attempting to load geometry stream for Model Version with schema: {0} and IsMerged = {1}", modelVersion.SchemaName, modelVersion.IsMerged);

            // Keeps rules aimed at this model's ModelId, plus untargeted rules whose TargetId is
            // null.
            var rules = ruleset.Rules.FindAll(x => x.TargetId == modelVersion.ModelId || x.TargetId == null).ToList();

            // The plain fragment serves the CTE branch of GenerateSql. The dynamic fragment below
            // serves its EXEC branches, and the SQL decides at run time which one is used.
            var where = string.Format("{0}{1}", ExcludedCategoriesSql, GetFilteredCategoriesSql(rules));

            var dynamicWhere = string.Format("{0}{1}", ExcludedCategoriesSqlDynamic, GetFilteredCategoriesSql(rules, true));

            return GetGeometryStream(modelVersion, skip, take, where, dynamicWhere);
        }

        public IList<EntityCompressionByteStream> GetGeometryStream(IEnumerable<FilterRule> filters, ModelVersion modelVersion, int skip, int take)
        {

            if (modelVersion == null) throw new ArgumentNullException("modelVersion");

            Logger.LogTrace("Attempting to load geometry stream for Model Version with schema: {0} and IsMerged = {1}", modelVersion.SchemaName, modelVersion.IsMerged);

            // Null becomes an empty list. A lazy sequence is materialised once, because
            // GetFilteredCategoriesSql is called twice and rescans the filters for every candidate
            // category. An existing IList is reused as it is.
            var flist = filters == null ? new List<FilterRule>() : filters as IList<FilterRule> ?? filters.ToList();

            var where = string.Format("{0}{1}", ExcludedCategoriesSql, GetFilteredCategoriesSql(flist));

            var dynamicWhere = string.Format("{0}{1}", ExcludedCategoriesSqlDynamic, GetFilteredCategoriesSql(flist, true));

            return GetGeometryStream(modelVersion, skip, take, where, dynamicWhere);
        }

        /// <summary>
        /// Shared end of both paged overloads: build the SQL from the prepared fragments, run it,
        /// and wrap any failure with the model id.
        /// </summary>
        private IList<EntityCompressionByteStream> GetGeometryStream(ModelVersion modelVersion, int skip, int take, string additionalWhere, string additionalWhereDynamic)
        {
            var idprovider = modelVersion.UniqueIdProvider;
            var sql = GenerateSql(modelVersion, skip, take, additionalWhere, idprovider, additionalWhereDynamic);

            try
            {
                return HydrateGeometryStream(sql);
            }
            catch (Exception ex)
            {
                var errorMessage = $"Caught exception obtaining geometry for model {modelVersion.Id}";
                Logger.LogError(ex, errorMessage);    
                throw new Exception(errorMessage, ex);
            }
        }

        /// <summary>
        /// Paging template with placeholders {0} schema, {1} skip, {2} take, {3} plain fragment,
        /// {4} geometry id expression, {5} geometry key, {6} data key, {7} skip+take and {8} EXEC
        /// fragment. When Geometry has an Id column, rows are chosen by G.Id BETWEEN skip AND
        /// skip+take, which is inclusive: skip 1 and take 100 covers Ids 1 to 101. Otherwise OFFSET
        /// skip-1 and FETCH take+1 also return rows 1 to 101. In both branches skip is 1-based and
        /// a page can hold take+1 rows.
        /// </summary>
        private static string GenerateSql(ModelVersion modelVersion, int skip, int take, string additionalWhere, IUniqueIdProvider idprovider, string additionalWhereDynamic)
        {

            // Statements that name G.Id or D.SourceDocumentId run through EXEC, so they are
            // compiled only when that branch runs. Schemas lacking those columns still get a batch
            // that compiles. Tables without SourceDocumentId return 0 in its place. Every branch
            // keeps only geometry with a Volume and at most 65535 vertices or an unknown vertex
            // count.
            string sql = string.Format(@"
	IF EXISTS (SELECT 1 FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_SCHEMA = '{0}' AND TABLE_NAME = 'Geometry' AND COLUMN_NAME = 'Id') 
BEGIN	
    IF EXISTS (SELECT 1 FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_SCHEMA = '{0}' AND TABLE_NAME = 'Data' AND COLUMN_NAME = 'SourceDocumentId') 
	BEGIN
        EXEC('SELECT {4} as SourceId,			            
                C.Name as CategoryName,
                G.Serialized,
                G.MaterialId,
			    COALESCE(G.VertexCount,0) as VertexCount,
			    D.SourceDocumentId          
        FROM   [{0}].[Geometry]  as G 
        INNER JOIN [{0}].[Data] as D on D.{6} = G.{5}
        INNER JOIN [dbo].[Category] as C on C.Id = D.CategoryId
        INNER JOIN [{0}].[Material] as M on M.Id = G.MaterialId    
	    WHERE (G.[Id] BETWEEN {1} AND {7})
            AND (G.Volume IS NOT NULL) AND (G.VertexCount <= 65535 or G.VertexCount is null){8}
	    ORDER BY G.[Id]')
    END
    ELSE
    BEGIN
        EXEC('SELECT {4} as SourceId,			            
                C.Name as CategoryName,
                G.Serialized,
                G.MaterialId,
			    COALESCE(G.VertexCount,0) as VertexCount,
			    0 as SourceDocumentId          
        FROM   [{0}].[Geometry]  as G 
        INNER JOIN [{0}].[Data] as D on D.{6} = G.{5}
        INNER JOIN [dbo].[Category] as C on C.Id = D.CategoryId
        INNER JOIN [{0}].[Material] as M on M.Id = G.MaterialId    
	    WHERE (G.[Id] BETWEEN {1} AND {7})
            AND (G.Volume IS NOT NULL) AND (G.VertexCount <= 65535 or G.VertexCount is null){8}
	    ORDER BY G.[Id]')


    END
END
ELSE
BEGIN
	with cte_g as (
	SELECT G.{5} as SourceId	 			
		FROM [{0}].[Geometry] as G
		INNER JOIN [{0}].[Data] as D on D.{6} = G.{5}
		INNER JOIN [dbo].[Category] as C on C.Id = D.CategoryId		
        INNER JOIN [{0}].[Material] as M on M.Id = G.MaterialId
		WHERE (G.Volume IS NOT NULL) AND (G.VertexCount <= 65535 or G.VertexCount is null){3}
	ORDER BY {5}
	offset ({1} - 1) rows
		  fetch next ({2} + 1) rows only 
	)

	SELECT CAST(R.SourceId as bigint) as SourceId,
           C.Name as CategoryName, 
           G.Serialized,
           G.MaterialId,
           COALESCE(G.VertexCount,0) as VertexCount,
           0 as SourceDocumentId
    FROM cte_g R
    INNER JOIN [{0}].[Geometry] as G on R.SourceId = G.{5}
	INNER JOIN [{0}].[Data] as D on D.{6} = G.{5}
	INNER JOIN [dbo].[Category] as C on C.Id = D.CategoryId
	INNER JOIN [{0}].[Material] as M on M.Id = G.MaterialId
	ORDER BY SourceId
END
",
                modelVersion.SchemaName,
                skip,
                take,
                additionalWhere,
                idprovider.GeometryId("G", modelVersion.Id).EscapeApostropheForSql(),
                idprovider.GeometryForeignKey,
                idprovider.DataKey,
                skip + take,
                additionalWhereDynamic);
            // The CTE branch casts SourceId to bigint because HydrateGeometryStream reads it with
            // GetInt64.
            return sql;
        }

        /// <summary>
        /// Every query fed to this method must return exactly these aliases with matching types:
        /// SourceId bigint, CategoryName string, Serialized binary, MaterialId int and VertexCount
        /// int. A type mismatch makes the typed getters throw. Rows are added in the order the SQL
        /// returns them, so each query's ORDER BY decides the stream order.
        /// </summary>
        private IList<EntityCompressionByteStream> HydrateGeometryStream(string sql)
        {
            var results = new List<EntityCompressionByteStream>();
            using (SqlCommand cmd = _connection.CreateCommand(sql))
            {
                using (SqlDataReader dr = cmd.ExecuteReader())
                {
                    // Ordinals are resolved once per result set rather than on every row.
                    var idIdx = dr.GetOrdinal("SourceId");
                    var geomIdx = dr.GetOrdinal("Serialized");
                    var categoryIdx = dr.GetOrdinal("CategoryName");
                    var materialIdx = dr.GetOrdinal("MaterialId");
                    var vertexCountIdx = dr.GetOrdinal("VertexCount");
                    var sourceDocumentIdx = dr.GetOrdinal("SourceDocumentId");

                    while (dr.Read())
                    {
                        // SourceDocumentId goes through Convert.ToInt64 because it is a literal
                        // integer 0 in some branches and a table column in others. A NULL value
                        // there would make Convert throw.
                        var esbs = new EntityCompressionByteStream(
                            dr.GetInt64(idIdx),
                            dr.GetString(categoryIdx),
                            (byte[])dr[geomIdx],
                            true,
                            dr.GetInt32(materialIdx),
                            dr.GetInt32(vertexCountIdx),
                            Convert.ToInt64(dr.GetValue(sourceDocumentIdx)));

                        results.Add(esbs);
                    }
                }
                return results;
            }
        }

        /// <summary>
        /// Loads only the listed instances. A null list logs a warning and returns an empty array.
        /// An empty but non-null list gives "in ()", which the server rejects, and that surfaces as
        /// the wrapped exception.
        /// </summary>
        public IList<EntityCompressionByteStream> GetGeometryStream(ModelVersion modelVersion, List<long> instances)
        {

            if (modelVersion == null) throw new ArgumentNullException("modelVersion");

            Logger.LogTrace("Attempting to load geometry stream for Model Version with schema: {0} and IsMerged = {1}", modelVersion.SchemaName, modelVersion.IsMerged);

            if (instances == null)
            {
                Logger.LogWarning("GetGeometryStream called with null instance list");
                // Each id passes through the provider's TransformId before being joined into the
                // IN list.
                return new EntityCompressionByteStream[0];
            }
            var idprovider = modelVersion.UniqueIdProvider;
            // Runs directly, with no EXEC, so it uses the unescaped geometry id expression and the
            // plain ExcludedCategoriesSql. The CTE carries Transparency so the outer query can
            // order by Transparency, MaterialId and CategoryName while returning only the six
            // columns the hydrator reads. SourceDocumentId is always 0 here.
            var sql = string.Format(
@";WITH cte AS
(
    SELECT  {3} as SourceId,
            G.Serialized,
            C.Name as CategoryName,
            G.Size,
            G.Volume,
            G.MaterialId,
            COALESCE(G.VertexCount,0) as VertexCount,
            M.Transparency            
    FROM   [{0}].[Geometry]  as G 
    INNER JOIN [{0}].[Data] as D on D.{5} = G.{4}
    INNER JOIN [dbo].[Category] as C on C.Id = D.CategoryId
    INNER JOIN [{0}].[Material] as M on M.Id = G.MaterialId
    WHERE (G.Volume IS NOT NULL) AND (G.VertexCount <= 65535 or G.VertexCount is null){2} AND G.{4} in ({1})
)
    SELECT  SourceId, 
            CategoryName,
            Serialized,
            MaterialId,
            VertexCount,
            0 as SourceDocumentId
FROM cte
ORDER BY Transparency, MaterialId, CategoryName",
                modelVersion.SchemaName,
                string.Join(",", instances.Select(id => idprovider.TransformId(id, modelVersion.Id))),
                ExcludedCategoriesSql,
                idprovider.GeometryId("G", modelVersion.Id),
                idprovider.GeometryForeignKey,
                idprovider.DataKey);

            try
            {
                return HydrateGeometryStream(sql);
            }
            catch (Exception ex)
            {
                // Unlike the paged path, this message also embeds the exception text.
                var errorMessage = $"Caught exception obtaining geometry for model {modelVersion.Id}. {ex}";
                Logger.LogError(ex, errorMessage);   
                throw new Exception(errorMessage, ex);
            }
        }

        /// <summary>
        /// Inclusion fragment for text inside EXEC, quoted the same way as
        /// ExcludedCategoriesSqlDynamic. Null or empty input gives an empty string, which means all
        /// categories. A null entry throws, because Replace is called on it directly.
        /// </summary>
        private string GetIncludedCategoriesSql(params string[] categories)
        {
            if (categories == null || !categories.Any())
                return string.Empty;

            return " AND C.Name in (" + string.Join(",", categories.Select(c => "''" + c.Replace("'", "''''") + "''")) + ")";
        }

        /// <summary>
        /// Whole-model query without paging. SourceId is read straight from the G.SourceId column
        /// rather than from the provider's geometry id expression. Both branches run through EXEC
        /// because the template names D.SourceDocumentId, which may not exist in the schema.
        /// </summary>
        private static string GenerateSqlForConversion(ModelVersion modelVersion, IUniqueIdProvider idprovider, string whereClause)
        {
            var sql = string.Format(@"
    IF EXISTS (SELECT 1 FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_SCHEMA = '{0}' AND TABLE_NAME = 'Data' AND COLUMN_NAME = 'SourceDocumentId') 
	BEGIN
        EXEC('SELECT G.SourceId,               
                C.Name as CategoryName,
                G.Serialized,
                G.MaterialId,
			    COALESCE(G.VertexCount,0) as VertexCount,
			    D.SourceDocumentId          
        FROM   [{0}].[Geometry]  as G 
        INNER JOIN [{0}].[Data] as D on D.{3} = G.{2}
        INNER JOIN [dbo].[Category] as C on C.Id = D.CategoryId
        INNER JOIN [{0}].[Material] as M on M.Id = G.MaterialId    
	    WHERE (G.Volume IS NOT NULL) AND (G.VertexCount <= 65535 or G.VertexCount is null){4}
	    ORDER BY M.Transparency, G.MaterialId, CategoryName')
    END
    ELSE
    BEGIN
        EXEC('SELECT G.SourceId as SourceId,
                C.Name as CategoryName,
                G.Serialized,
                G.MaterialId,
			    COALESCE(G.VertexCount,0) as VertexCount,
			    0 as SourceDocumentId          
        FROM   [{0}].[Geometry]  as G 
        INNER JOIN [{0}].[Data] as D on D.{3} = G.{2}
        INNER JOIN [dbo].[Category] as C on C.Id = D.CategoryId
        INNER JOIN [{0}].[Material] as M on M.Id = G.MaterialId    
	    WHERE (G.Volume IS NOT NULL) AND (G.VertexCount <= 65535 or G.VertexCount is null){4}
	    ORDER BY M.Transparency, G.MaterialId, CategoryName')
    END",
                modelVersion.SchemaName,
                idprovider.GeometryId("G", modelVersion.Id).EscapeApostropheForSql(),
                idprovider.GeometryForeignKey,
                idprovider.DataKey,
                whereClause);
            return sql;
        }

        /// <summary>
        /// Same shape as GenerateSqlForConversion, except SourceId is the provider's geometry id
        /// expression {1}. That expression is apostrophe-escaped because it sits inside the EXEC
        /// literal.
        /// </summary>
        private static string GenerateSql(ModelVersion modelVersion, IUniqueIdProvider idprovider, string whereClause)
        {
            var sql = string.Format(@"
    IF EXISTS (SELECT 1 FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_SCHEMA = '{0}' AND TABLE_NAME = 'Data' AND COLUMN_NAME = 'SourceDocumentId') 
	BEGIN
        EXEC('SELECT {1} as SourceId,			            
                C.Name as CategoryName,
                G.Serialized,
                G.MaterialId,
			    COALESCE(G.VertexCount,0) as VertexCount,
			    D.SourceDocumentId          
        FROM   [{0}].[Geometry]  as G 
        INNER JOIN [{0}].[Data] as D on D.{3} = G.{2}
        INNER JOIN [dbo].[Category] as C on C.Id = D.CategoryId
        INNER JOIN [{0}].[Material] as M on M.Id = G.MaterialId    
	    WHERE (G.Volume IS NOT NULL) AND (G.VertexCount <= 65535 or G.VertexCount is null){4}
	    ORDER BY M.Transparency, G.MaterialId, CategoryName')
    END
    ELSE
    BEGIN
        EXEC('SELECT {1} as SourceId,			            
                C.Name as CategoryName,
                G.Serialized,
                G.MaterialId,
			    COALESCE(G.VertexCount,0) as VertexCount,
			    0 as SourceDocumentId          
        FROM   [{0}].[Geometry]  as G 
        INNER JOIN [{0}].[Data] as D on D.{3} = G.{2}
        INNER JOIN [dbo].[Category] as C on C.Id = D.CategoryId
        INNER JOIN [{0}].[Material] as M on M.Id = G.MaterialId    
	    WHERE (G.Volume IS NOT NULL) AND (G.VertexCount <= 65535 or G.VertexCount is null){4}
	    ORDER BY M.Transparency, G.MaterialId, CategoryName')
    END",
                modelVersion.SchemaName,
                idprovider.GeometryId("G", modelVersion.Id).EscapeApostropheForSql(),
                idprovider.GeometryForeignKey,
                idprovider.DataKey,
                whereClause);
            return sql;
        }

        /// <summary>
        /// Common path for the category overloads. Only the inclusion fragment is applied;
        /// ExcludedCategories and FilteredCategories are not added to these queries.
        /// </summary>
        protected IList<EntityCompressionByteStream> GetGeometryStream(ModelVersion modelVersion, params string[] categories)
        {
            if (modelVersion == null) throw new ArgumentNullException("modelVersion");
            Logger.LogTrace("Attempting to load geometry stream for Model Version with schema: {0}", modelVersion.SchemaName);

            var idprovider = modelVersion.UniqueIdProvider;
            var whereClause = GetIncludedCategoriesSql(categories);
            var sql = GenerateSql(modelVersion, idprovider, whereClause);

            try
            {
                return HydrateGeometryStream(sql);
            }
            catch (Exception ex)
            {
                var errorMessage = $"Caught exception obtaining geometry for model {modelVersion.Id}. {ex}";
                Logger.LogError(ex, errorMessage);
                    throw new Exception(errorMessage, ex);
            }
        }

        public IList<EntityCompressionByteStream> GetGeometryStream(ModelVersion modelVersion)
        {
            // An empty array yields no category condition, so the whole model is returned.
            return GetGeometryStream(modelVersion, new string[0]);
        }

        /// <summary>
        /// A null category would throw inside GetIncludedCategoriesSql.
        /// </summary>
        public IList<EntityCompressionByteStream> GetGeometryStream(ModelVersion modelVersion, string category)
        {
            return GetGeometryStream(modelVersion, new string[] { category });
        }

        /// <summary>
        /// categories must not be null, since ToArray is called on it.
        /// </summary>
        public IList<EntityCompressionByteStream> GetGeometryStream(ModelVersion modelVersion, IEnumerable<string> categories)
        {
            return GetGeometryStream(modelVersion, categories.ToArray());
        }

        /// <summary>
        /// Same flow as the category overloads, but built with GenerateSqlForConversion, so
        /// SourceId comes from G.SourceId.
        /// </summary>
        public IList<EntityCompressionByteStream> GetGeometryStreamForConversion(ModelVersion modelVersion, IEnumerable<string> categories)
        {
            if (modelVersion == null) throw new ArgumentNullException("modelVersion");
            Logger.LogTrace("Attempting to load geometry stream for Model Version with schema: {0}", modelVersion.SchemaName);

            var idprovider = modelVersion.UniqueIdProvider;
            var whereClause = GetIncludedCategoriesSql(categories.ToArray());
            var sql = GenerateSqlForConversion(modelVersion, idprovider, whereClause);

            try
            {
                return HydrateGeometryStream(sql);
            }
            catch (Exception ex)
            {
                var errorMessage = $"Caught exception obtaining geometry for model {modelVersion.Id}. {ex}";
                Logger.LogError(ex, errorMessage);
                throw new Exception(errorMessage, ex);
            }
        }


        public int GetGeometryCount(ModelVersion modelVersion)
        {

            // HasGeometry returns false for a null model or blank schema, so those inputs return 0
            // without a query.
            if (this.HasGeometry(modelVersion))
            {
                // Key columns come from IsMerged rather than the provider. Merged models join
                // G.DataPK to D.PK; others join SourceId to SourceId. ExcludedCategoriesSql
                // applies here, but FilteredCategories does not, and unlike the stream queries
                // there is no Material join.
                var sql = string.Format(@"
            SELECT  count(G.{2})
            FROM   [{0}].[Geometry]  as G 
            INNER JOIN [{0}].[Data] as D on D.{3} = G.{2}
            INNER JOIN [dbo].[Category] as C on C.Id = D.CategoryId
            WHERE (G.Volume IS NOT NULL) ANd (G.VertexCount <= 65535 or VertexCount IS NULL){1}",
                    modelVersion.SchemaName,
                    ExcludedCategoriesSql,
                    modelVersion.IsMerged ? "DataPK" : "SourceId",
                    modelVersion.IsMerged ? "PK" : "SourceId");

                try
                {
                    using (SqlCommand cmd = _connection.CreateCommand(sql))
                    {
                        // COUNT returns an int in SQL Server, which matches the unboxing cast.
                        return (int)cmd.ExecuteScalar();
                    }
                }
                catch (Exception ex)
                {
                    var errorMessage = $"Caught exception obtaining geometry count for model {modelVersion.Id}";
                    Logger.LogError(ex, errorMessage);       
                    throw new Exception(errorMessage, ex);
                }
            }
            else
                return 0;
        }

        public long GetGeometrySize(ModelVersion modelVersion)
        {
            // modelVersion is dereferenced here, before HasGeometry, so it must not be null in
            // this method.
            var idprovider = modelVersion.UniqueIdProvider;
            if (this.HasGeometry(modelVersion))
            {
                // ISNULL turns the SUM over no rows into 0 instead of NULL, which the long
                // unboxing could not accept. Only the Volume condition and the category exclusions
                // filter the rows; vertex count is not checked.
                var sql = string.Format(@"
                    SELECT ISNULL(Sum(G.Size) ,0) 
                    FROM [{0}].[Geometry] as G 
                    INNER JOIN [{0}].[Data] as D on D.{3} = G.{2}
                    INNER JOIN [dbo].[Category] as C on C.Id = D.CategoryId
                    WHERE G.Volume IS NOT NULL{1}",
                    modelVersion.SchemaName,
                    ExcludedCategoriesSql,
                     idprovider.GeometryForeignKey,
                    idprovider.DataKey);

                try
                {
                    using (SqlCommand cmd = _connection.CreateCommand(sql))
                    {
                        return (long)cmd.ExecuteScalar();
                    }
                }
                catch (Exception ex)
                {
                    var errorMessage = $"Caught exception obtaining geometry size for model {modelVersion.Id}";
                    Logger.LogError(ex, errorMessage);     
                    throw new Exception(errorMessage, ex);
                }
            }
            return 0;
        }

        public void BulkSaveColorOverrides(ModelVersion modelVersion, EditQuery query, ColorOverride colorOverride)
        {
            var sbsql = new StringBuilder();
            var merged = modelVersion.IsMerged;

            // Returns SQL that selects the affected instance keys; it is embedded as the MERGE
            // source aliased Source(PK).
            var effectedQuery = _takeoffRepository.GetEffectedInstanceIdSql(query, modelVersion);
            

            // {3} is the InstanceColors key: the provider's InstanceColorsForeignKey for merged
            // models and SourceId otherwise. Matched keys get the single colour; missing keys are
            // inserted. For merged models the insert also writes 0 into SourceDocumentId and
            // SourceId, through {2} and {8}. The colour components are written into the text as
            // literals.
            sbsql.AppendFormat(@"
                MERGE INTO [{0}].InstanceColors as Target
                USING ( 
                        {1}
                      )
		                AS Source(PK)
	                ON Target.{3} = Source.PK
	                WHEN MATCHED THEN 
		                UPDATE SET Red = {4}, Green = {5}, Blue = {6},  Alpha = {7}
	                WHEN NOT MATCHED THEN
		                INSERT ({3}, {2}Red, Green, Blue, Alpha) VALUES (PK, {8}{4}, {5}, {6}, {7});",
                modelVersion.SchemaName,
                effectedQuery,
                merged ? "SourceDocumentId, SourceId, " : string.Empty,
                merged ? modelVersion.UniqueIdProvider.InstanceColorsForeignKey : "SourceId",
                colorOverride.Red,
                colorOverride.Green,
                colorOverride.Blue,
                colorOverride.Alpha,
                merged ? "0, 0, " : string.Empty
            );

            // Starts the follow-up statement on a new line; the MERGE template already ends with
            // the semicolon that T-SQL requires after MERGE.
            sbsql.AppendLine();

            if (merged)
            {
                // Sets SourceId and SourceDocumentId from the Data row whose PK equals the colour
                // row's key. It has no WHERE, so it runs over every InstanceColors row in the
                // schema, not only the ones just inserted.
                sbsql.AppendLine(string.Format("update I set I.SourceId = D.SourceId, I.SourceDocumentId = D.SourceDocumentId from [{0}].InstanceColors I inner join [{0}].Data D on I.{1} = D.PK", modelVersion.SchemaName, modelVersion.UniqueIdProvider.InstanceColorsForeignKey));
            }

            string sql = sbsql.ToString();

            DynamicParameters dp = new DynamicParameters();
            // Binds the parameter named by query.SourceIdTableParameter as a table-valued
            // parameter of SQL type dbo.Instances, built from the edit query's instance table, for
            // use by the statement text.
            dp.Add(query.SourceIdTableParameter, query.GetEditQueryInstanceParameterTable().AsTableValuedParameter("dbo.Instances"));
            

            try
            {
                _connection.Execute(sql, dp);
            }
            catch (Exception ex)
            {
                var errorMessage = $"Caught exception saving color overrides for model {modelVersion.Id}";
                Logger.LogError(ex, errorMessage);  
                throw new Exception(errorMessage, ex);
            }
        }

        public void SaveColorOverrides(ModelVersion modelVersion, IEnumerable<ColorOverride> colorOverrides)
        {
            var sbsql = new StringBuilder();
            var merged = modelVersion.IsMerged;

            // One VALUES row per override. Id 42 with colour 255,0,0,128 gives "(42,255,0,0,128)",
            // or "(42,0, 255,0,0,128)" for a merged model, where the extra 0 fills the
            // SourceDocumentId source column. An empty sequence leaves VALUES with no rows, which
            // the server rejects.
            string items = string.Join(",\n", colorOverrides.Select(item => string.Format("({0},{1}{2},{3},{4},{5})",
                                                      item.Id,
                                                      merged ? "0, " : string.Empty,
                                                      item.Red,
                                                      item.Green,
                                                      item.Blue,
                                                      item.Alpha
                                                  )));

            // {5} is the key column, chosen as in BulkSaveColorOverrides. Matched rows take each
            // row's own colour. If two Ids in one batch match the same existing row, SQL Server
            // fails the MERGE.
            sbsql.AppendFormat(
@"
                MERGE INTO [{0}].InstanceColors as Target
                USING ( VALUES 
			            {1}
                        )
		                AS Source(PK, {2}Red, Green, Blue, Alpha)
	                ON Target.{5} = Source.PK
	                WHEN MATCHED THEN 
		                UPDATE SET Red = Source.Red, Green = Source.Green, Blue = Source.Blue, Alpha = Source.Alpha
	                WHEN NOT MATCHED THEN
		                INSERT ({5}, {3}Red, Green, Blue, Alpha) VALUES (PK, {4}Red, Green, Blue, Alpha);",
                modelVersion.SchemaName,
                items,
                merged ? "SourceDocumentId,  " : string.Empty,
                merged ? "SourceDocumentId, SourceId,  " : string.Empty,
                merged ? "0, 0,  " : string.Empty,
                merged ? modelVersion.UniqueIdProvider.InstanceColorsForeignKey : "SourceId"
                );

            sbsql.AppendLine();

            if (merged)
            {
                // Fills SourceId and SourceDocumentId from Data for all colour rows, just as
                // BulkSaveColorOverrides does.
                sbsql.AppendLine(string.Format("update I set I.SourceId = D.SourceId, I.SourceDocumentId = D.SourceDocumentId from [{0}].InstanceColors I inner join [{0}].Data D on I.{1} = D.PK", modelVersion.SchemaName, modelVersion.UniqueIdProvider.InstanceColorsForeignKey));
            }

            string sql = sbsql.ToString();

            try
            {
                using (SqlCommand cmd = _connection.CreateCommand(sql)) { cmd.ExecuteNonQuery(); }
            }
            catch (Exception ex)
            {
                var errorMessage = $"Caught exception saving color overrides for model {modelVersion.Id}";
                Logger.LogError(ex, errorMessage);
                throw new Exception(errorMessage, ex);
            }
        }

        public List<ColorOverride> LoadColorOverrides(ModelVersion modelVersion)
        {
            var colorOverrides = new List<ColorOverride>();
            // Selects the provider's id expression for alias "D", renamed to the
            // InstanceColorsForeignKey column name, plus the colour bytes. The provider also
            // supplies a join clause, keyed on the model id and the alias "I", that is appended to
            // the query.
            string sql =  string.Format("select {2} as {1}, I.Red, I.Green, I.Blue, I.Alpha from [{0}].InstanceColors I\n{3}", modelVersion.SchemaName, modelVersion.UniqueIdProvider.InstanceColorsForeignKey, modelVersion.UniqueIdProvider.Id("D", modelVersion.Id), modelVersion.UniqueIdProvider.InstanceColorsAdditionalJoin(modelVersion.Id, "I"));

            try
            {
                using (SqlCommand cmd = _connection.CreateCommand(sql))
                {
                    using (SqlDataReader dr = cmd.ExecuteReader())
                    {
                        while (dr.Read())
                        {
                            // These are unboxing casts, so the key column must arrive as bigint
                            // and each colour as tinyint; any other SQL type throws
                            // InvalidCastException.
                            colorOverrides.Add(new ColorOverride((long)dr[modelVersion.UniqueIdProvider.InstanceColorsForeignKey],
                                                                 (byte)dr["Red"],
                                                                 (byte)dr["Green"],
                                                                 (byte)dr["Blue"],
                                                                 (byte)dr["Alpha"]));
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                var errorMessage = $"Caught exception loading color overrides for model {modelVersion.Id}";
                Logger.LogError(ex, errorMessage);
                throw new Exception(errorMessage, ex);
            }

            return colorOverrides;
        }

        /// <summary>
        /// Deletes the colour overrides for the given keys. A null or empty list adds no WHERE and
        /// so deletes every row in the schema's InstanceColors.
        /// </summary>
        public void ResetColorOverrides(ModelVersion modelVersion, List<long> ids)
        {
            var sb = new StringBuilder(string.Format("delete from [{0}].InstanceColors ", modelVersion.SchemaName));
            var where = "where " + modelVersion.UniqueIdProvider.InstanceColorsForeignKey + " in (";

            if (ids != null && ids.Count > 0)
            {
                sb.Append(where);
                // Writes all ids but the last with a trailing comma, then closes with the last
                // one: [5, 9, 12] gives "where <key> in (5,9,12)".
                for (var x = 0; x < ids.Count - 1; x++)
                {
                    sb.AppendFormat("{0},", ids[x]);
                }
                sb.Append(ids[ids.Count - 1]);
                sb.Append(")");
            }

            string sql = sb.ToString();

            try
            {
                using (SqlCommand cmd = _connection.CreateCommand(sql)) { cmd.ExecuteNonQuery(); }
            }
            catch (Exception ex)
            {
                // This message, unlike the others, does not include the model id.
                var errorMessage = "Caught exception resetting color overrides for model";
                Logger.LogError(ex, errorMessage);   
                throw new Exception(errorMessage, ex);
            }
        }
    }
}
