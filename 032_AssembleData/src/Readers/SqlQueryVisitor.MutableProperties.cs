/*
 * Generates T-SQL text for take-off editing and import: each method appends fragments to a
 * StringBuilder or interpolated string and returns the script for a caller to run. The federated
 * methods give every model version its own values{ModelVersionId} CTE through the per-version
 * Visit methods, then combine them with UNION ALL or INTERSECT. VisitMutableProperties chains an
 * ids, props and details step, either as CTEs or, when the query sets UseTempTables, as #ids and
 * #details temp tables. BuildMutablePropertiesSql and VisitSourceColumnCatalogDetails supply the
 * props and details bodies. GetImportableInfoSql assembles an import script whose #SourceIds temp
 * table, filled from the @sourceIds variable, is what the final data select joins against.
 */
using Assemble.Domain.Entities;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Text;
using Assemble.Common.Extensions;
using Assemble.Domain.Entities.Takeoff;
using Assemble.Domain.Interfaces;

namespace Assemble.Data.Readers
{
    public partial class SqlQueryVisitor
    {
        /// <summary>
        /// Each dictionary entry yields a CTE named values{ModelVersionId} whose body comes from
        /// VisitAvailableTakeoffQuantities, and isects stacks them all with UNION ALL, so rows from
        /// every version are kept, duplicates included. With versions 5 and 7 the script reads
        /// ';with values5 as (...),values7 as (...),isects as (select * from values5 UNION ALL
        /// select * from values7) SELECT * from isects'.
        /// </summary>
        public static string GetFederatedAvailableTakeoffQuantities(Dictionary<ModelVersion, EditQuery> queries,
            FederatedColumnCatalog columnCatalog)
        {
            var internalSqls = new List<string>();
            var sb = new StringBuilder();
            EnterComment(sb, 0);
            // The leading semicolon ends any statement placed before this script, since a WITH
            // clause must begin its own statement.
            sb.AppendLine(";with");
            foreach (var kvp in queries)
            {
                // Each ModelVersion key is resolved to its own column catalog, whose
                // ModelVersionId names the CTE and whose schema is used by the rendered SQL.
                var columnCatalogInternal = columnCatalog.GetColumnCatalog(kvp.Key);
                
                internalSqls.Add($"select * from values{columnCatalogInternal.ModelVersionId}");
                sb.AppendFormat("values{0} as (", columnCatalogInternal.ModelVersionId);
                sb.Append(VisitAvailableTakeoffQuantities(kvp.Value, columnCatalogInternal));
                // Every version CTE ends with a comma because isects is always appended after the
                // loop as the last CTE.
                sb.Append("),");
            }

            sb.AppendLine("isects as (");
            sb.AppendFormat("{0}", internalSqls.StringJoin($"{Environment.NewLine}UNION ALL{Environment.NewLine}"));
            sb.AppendLine(")");
            sb.AppendLine("SELECT * from isects");
            ExitComment(sb, 0);
            return sb.ToString();
        }

        /// <summary>
        /// Same layout as GetFederatedAvailableTakeoffQuantities, but each version contributes the
        /// SourceId and Name of instance elements in categoryName, and INTERSECT keeps only pairs
        /// found in every version. If version 5 returns (10, 'A') and (11, 'B') and version 7
        /// returns only (10, 'A'), the result is (10, 'A'); INTERSECT also removes duplicate rows.
        /// </summary>
        public static string GetFederatedElementSelectionsSql(Dictionary<ModelVersion, EditQuery> queries,
            FederatedColumnCatalog columnCatalog, string categoryName)
        {
            var internalSqls = new List<string>();
            var sb = new StringBuilder();
            EnterComment(sb, 0);
            sb.AppendLine(";with");
            foreach (var kvp in queries)
            {
                var columnCatalogInternal = columnCatalog.GetColumnCatalog(kvp.Key);
                sb.AppendFormat("values{0} as (", columnCatalogInternal.ModelVersionId);
                internalSqls.Add($"select * from values{columnCatalogInternal.ModelVersionId}");
                // No document id is passed, so the per-version selection is not narrowed to one
                // source document.
                sb.Append(VisitReferenceInstances(categoryName, columnCatalogInternal));
                sb.Append("),");
            }

            sb.AppendLine("isects as (");
            sb.AppendFormat("{0}", internalSqls.StringJoin($"{Environment.NewLine}INTERSECT{Environment.NewLine}"));
            sb.AppendLine(")");
            sb.AppendLine("SELECT * from isects");
            ExitComment(sb, 0);
            return sb.ToString();
        }

        /// <summary>
        /// Quotes in the category name are doubled before it goes into the N'' literal, so a
        /// category named Owner's becomes N'Owner''s'. Only instance rows (IsType = 0) are
        /// returned, with their SourceId and Name.
        /// </summary>
        protected static string VisitReferenceInstances(string referencedCategoryName,
            IModelVersionColumnCatalog columnCatalog, long sourceDocumentId = 0)
        {
            var sb = new StringBuilder();
            EnterComment(sb, 0);
            sb.Append(
                $"SELECT D.SourceId, D.Name FROM [{columnCatalog.Schema}].Data as D \r\n                    INNER JOIN Category as C on D.CategoryId = C.Id \r\n                    WHERE D.IsType = 0 AND C.Name = N'{referencedCategoryName?.Replace("'", "''")}'");
            // The document filter is added only when the Data table has a SourceDocumentId column.
            // With the default of 0, callers that pass no id match rows from every document.
            if (columnCatalog.DataMetadata.ContainsKey("SourceDocumentId") && sourceDocumentId != 0)
            {
                sb.Append($" AND D.SourceDocumentId = {sourceDocumentId}");
            }

            ExitComment(sb, 0);
            return sb.ToString();
        }

        protected static string VisitAvailableTakeoffQuantities(EditQuery query,
            IModelVersionColumnCatalog columnCatalog)
        {
            // The query is tagged as an available-quantities request before Write renders it
            // against this single catalog.
            query.QueryType = QueryType.AvailableTakeoffQuantities;
            return Write(query, new[] { columnCatalog });
        }

        protected static string VisitDistinctPropertyValues(ModelVersion version,
            IModelVersionColumnCatalog columnCatalog, IList<string> propertyNames, bool turnOffCurtainWalGhostFiler)
        {
            // A new Query is built rather than an EditQuery, carrying the property names, the
            // version's datasource and the curtain-wall ghost filter flag into Write.
            var query = new Query()
            {
                QueryType = QueryType.DistinctPropertyValues,
                PropertyNames = propertyNames,
                Datasource = version.ModelDatasource,
                TurnOffCurtainWallGhostFilter = turnOffCurtainWalGhostFiler
            };
            return Write(query, new[] { columnCatalog });
        }

        protected static string VisitMutableValues(EditQuery query, IModelVersionColumnCatalog columnCatalog,
            IList<string> additionalColumns)
        {
            var sb = new StringBuilder();
            // The Write output is wrapped as cte{ModelVersionId} as ( ... ) with no WITH and no
            // trailing comma, so the caller places it inside its own CTE list; QueryType and
            // AdditionalColumns are assigned on the query before Write renders it.
            sb.AppendFormat("cte{0} as (", columnCatalog.ModelVersionId);
            query.QueryType = QueryType.ModifiableTakeoffValues;
            query.AdditionalColumns = additionalColumns;

            sb.AppendLine(Write(query, new[] { columnCatalog }));

            sb.Append(")");

            return sb.ToString();
        }

        /// <summary>
        /// Without temp tables the result is three chained CTEs, ids{id}, props{id} and
        /// details{id}. With UseTempTables the source-id clause comes first, then ';with props{id}'
        /// feeds a SELECT ... INTO #details{id}, and #ids{id} is truncated and dropped at the end,
        /// after #details has been filled. The order matters: props reads the id set, and details
        /// reads both props and the id set.
        /// </summary>
        protected static string VisitMutableProperties(EditQuery query, IModelVersionColumnCatalog columnCatalog)
        {
            // The same ids{id} or #ids{id} name is rebuilt in BuildMutablePropertiesSql and
            // VisitSourceColumnCatalogDetails, so all three must stay in step.
            var sourceIdTable =
                $"{(query.UseTempTables ? "#" : string.Empty)}ids{columnCatalog.ModelVersionId}";

            var sb = new StringBuilder();
            if (!query.UseTempTables)
            {
                sb.AppendFormat("{0} as (", sourceIdTable);
                sb.AppendLine();
            }

            sb.AppendLine(GetContainedObjectsSourceIdClause(query, columnCatalog, true));

            // In temp-table mode the id step is a separate statement, so props starts a new WITH;
            // in CTE mode the ids CTE is closed and followed by a comma.
            sb.AppendLine(query.UseTempTables ? ";with" : "),");
            sb.AppendFormat("props{0} as (", columnCatalog.ModelVersionId);
            sb.AppendLine();
            sb.Append(BuildMutablePropertiesSql(query, columnCatalog));
            sb.AppendLine();
            sb.Append(")");

            if (!query.UseTempTables)
            {
                sb.Append(",");
                sb.AppendFormat("details{0} as (", columnCatalog.ModelVersionId);
                sb.AppendLine();
            }

            if (columnCatalog.HasSourceColumnCatalog)
            {
                VisitSourceColumnCatalogDetails(query, columnCatalog, sb);
            }
            else
            {
                // Without a source column catalog, details groups the default property rows from
                // props and keeps a group only if it occurs at least as often as there are
                // selected ids. With 3 ids, a property matched by all 3 elements has count 3 and
                // is kept, while one matched by 2 is dropped.
                sb.AppendLine(
                    @"SELECT Name, Label, Context, DataType,EditType, Required, ReferencedCategory, MinimumValue, Mask, RevitUpdateType, ParameterGroup, IsReadOnly, IsAssemble, SourceParameterType");

                if (query.UseTempTables)
                {
                    // SELECT ... INTO must name the target between the column list and FROM, so
                    // this line sits before the from clause.
                    sb.AppendLine($"    into #details{columnCatalog.ModelVersionId}");
                }

                sb.AppendLine(
                    $@"
    from props{columnCatalog.ModelVersionId}
    group by Name, Label, Context, DataType, EditType, Required, ReferencedCategory, MinimumValue, Mask, RevitUpdateType, ParameterGroup, IsReadOnly, IsAssemble, SourceParameterType
    having count(*) >= (select count(*) from {sourceIdTable})");
            }

            sb.AppendLine();
            if (query.UseTempTables)
            {
                // The id table is removed only at the end, because the details select and its
                // count subquery still read it.
                sb.AppendLine($"TRUNCATE TABLE {sourceIdTable};");
                sb.AppendLine($"DROP TABLE {sourceIdTable};");
            }
            else
            {
                // Closes the details CTE opened above.
                sb.Append(")");
            }

            return sb.ToString();
        }

        #region ModifiableDetailsOne - cost one query queries

        /// <summary>
        /// Builds the props body. With a source column catalog it returns one row per catalog
        /// column shared by all selected elements: the having clause compares each group's row
        /// count with the number of ids, and Max(SourceId) keeps one element id for the group,
        /// which VisitSourceColumnCatalogDetails joins back to the id set. Without one it lists
        /// default MutableTakeoffProperty rows for each selected element.
        /// </summary>
        private static string BuildMutablePropertiesSql(EditQuery query, IModelVersionColumnCatalog columnCatalog)
        {
            var sourceIdTable =
                $"{(query.UseTempTables ? "#" : string.Empty)}ids{columnCatalog.ModelVersionId}";

            if (columnCatalog.HasSourceColumnCatalog)
            {
                // For a merged model whose Data has SourceDocumentId, the id match also compares
                // document ids, so equal SourceIds from different documents are not joined
                // together.
                var isMergedWithSourceCatalogLookup =
                    columnCatalog.IsMergedModel && columnCatalog.DataMetadata.ContainsKey("SourceDocumentId");

                // first is the alias whose SourceId is aggregated and document-matched: the lookup
                // table SSCLU when it exists, otherwise the SourceColumnCatalog alias SCC itself.
                var first = "SSCLU";
                var sourceClause = string.Format("SCC"); //source column catalog
                string sourceDocumentMatch, fromClause;
                if (columnCatalog.HasSourceColumnCatalogLookup)
                {
                    sourceDocumentMatch = isMergedWithSourceCatalogLookup
                        ? $" AND SS.SourceDocumentId = {first}.SourceDocumentId"
                        : string.Empty;
                    // With the lookup, the version-level SourceColumnCatalogLookup maps each
                    // element to rows of the model-level SourceColumnCatalog through SCC_PK, and
                    // column metadata comes from the version's ColumnCatalog by name.
                    fromClause = $@"
	                    FROM {sourceIdTable} as SS  		
                        INNER JOIN [{columnCatalog.Schema}].SourceColumnCatalogLookup as {first} on SS.Id = {first}.SourceId {sourceDocumentMatch}
                        INNER JOIN [Model{columnCatalog.ModelId}].SourceColumnCatalog {sourceClause} on {first}.SCC_PK = {sourceClause}.PK     
                        INNER JOIN [{columnCatalog.Schema}].ColumnCatalog as c on c.ColumnName = {sourceClause}.ColumnName";
                }
                else
                {
                    first = sourceClause;
                    sourceDocumentMatch = isMergedWithSourceCatalogLookup
                        ? $" AND SS.SourceDocumentId = {sourceClause}.SourceDocumentId"
                        : string.Empty;
                    // Without the lookup, the version schema's own SourceColumnCatalog is joined
                    // straight to the id set.
                    fromClause = $@"
	                    FROM [{columnCatalog.Schema}].SourceColumnCatalog as {sourceClause}
                        INNER JOIN {sourceIdTable} as SS on SS.Id = {sourceClause}.SourceId {sourceDocumentMatch}
                        INNER JOIN [{columnCatalog.Schema}].ColumnCatalog as c on c.ColumnName = {sourceClause}.ColumnName";
                }

                // UniqueId and UniqueTypeId are never offered. With 4 selected ids and one row per
                // element per column, a column seen on all 4 forms a group of 4 and passes; if its
                // IsReadOnly differs between elements, the group splits into smaller groups and
                // each one fails.
                return $@"
                    --max source id is going to be our canonical record since the others have the same values
	                SELECT Max({first}.SourceId) as Id, {sourceClause}.ColumnName, {sourceClause}.IsReadOnly as IsReadOnly, {sourceClause}.InheritedFromType, 
		                c.DataType, c.Display, c.SourceParameterType, c.ReferencedCategory, c.SourceStorageType, c.PropertyName,					
                            c.IsAssemble, c.SourceParameterGroup

                    {fromClause}

	                Where {sourceClause}.ColumnName not in ('UniqueId', 'UniqueTypeId')
	                Group by {sourceClause}.ColumnName, {sourceClause}.IsReadOnly, {sourceClause}.InheritedFromType, 
		                c.DataType, c.Display, c.SourceParameterType, c.ReferencedCategory, c.SourceStorageType, c.PropertyName,
		                c.IsAssemble, c.SourceParameterGroup
	                having count(*) >= (SELECT count(*) FROM {sourceIdTable})";
            }
            else
            {
                // CategoryAssociation is matched by substring: a property associated with
                // 'Walls,Floors' matches the Walls category through like '%Walls%', and a NULL
                // association matches every category. The WHERE drops Type-context properties for
                // elements whose TypeId is NULL.
                return $@"
                SELECT 
	                m.Name,
	                m.Label,
	                m.Context,
	                m.DataType,
	                m.EditType,
	                m.[Required],
	                NULL as ReferencedCategory,
	                m.MinimumValue, 
	                m.Mask,
	                m.RevitUpdateType,
	                m.DefaultGroup as ParameterGroup,
	                0 as IsReadOnly,
	                CASE WHEN m.RevitUpdateType = 0 THEN 1 ELSE 0 END as IsAssemble,
	                NULL as SourceParameterType
                FROM dbo.MutableTakeoffProperty m
                --category check
                INNER JOIN Category c on (m.CategoryAssociation IS NULL OR m.CategoryAssociation like '%' + c.Name +'%')
                INNER JOIN {sourceIdTable} d on d.CategoryId = c.Id
                --check missing type
                WHERE (d.TypeId IS NOT NULL OR m.Context <> 'Type')";
            }
        }

        /// <summary>
        /// Appends the details select that merges catalog columns from props with the shared
        /// MutableTakeoffProperty definitions. The FULL OUTER JOIN keeps properties found on only
        /// one side; the inner m query admits only definitions whose Name matches a column of this
        /// version case-sensitively, or whose RevitUpdateType is 0. Each CASE below takes its first
        /// matching branch, so branch order sets priority.
        /// </summary>
        private static void VisitSourceColumnCatalogDetails(EditQuery query, IModelVersionColumnCatalog columnCatalog,
            StringBuilder sb)
        {
            var sourceIdTable =
                $"{(query.UseTempTables ? "#" : string.Empty)}ids{columnCatalog.ModelVersionId}";
            
            sb.AppendLine($@"
    SELECT
	DISTINCT");
            VisitMutableNameLabel(sb);
            sb.AppendLine(",");
            VisitMutableContext(sb);
            sb.AppendLine(",");
            // With no m row, a plain column whose SourceStorageType is 'Double' gets EditType
            // 'plain' and Mask 'numeric', while a 'YesNo' column gets 'boolean'. RevitUpdateType
            // is 0 for Assemble columns, 1 for type-inherited and 2 for instance columns, falling
            // back to the default property's value or Context. The INTO clause is emitted only in
            // temp-table mode.
            sb.Append($@"
	COALESCE(p.DataType, m.DataType) as DataType
	,CASE 
		  WHEN m.EditType IS NOT NULL THEN m.EditType 
          WHEN p.SourceParameterType = 'URL' THEN 'url'
          WHEN p.SourceParameterType = 'YesNo' OR p.DataType = 'bit' THEN 'boolean'
          WHEN p.ReferencedCategory IS NOT NULL OR p.SourceStorageType = 'ElementId' THEN 'element' 
          WHEN p.SourceStorageType = 'string' THEN 'typeAhead' ELSE 'plain' END as EditType
	,COALESCE(m.Required, 0) as Required   
    ,p.ReferencedCategory
	,m.MinimumValue
	,CASE ------------------MASK------------------------ 
        WHEN m.Mask IS NOT NULL THEN m.Mask 
        WHEN p.SourceStorageType = 'Double' or p.DataType = 'quantity' THEN 'numeric' 
        WHEN p.SourceParameterType = 'URL' THEN 'url'
        ELSE NULL END as Mask
	,CASE --------------------------REVITUPDATETYPE ----------------------------------
		 WHEN p.IsAssemble = 1 THEN 0 
		 WHEN p.InheritedFromType = 1 THEN 1
		 WHEN p.InheritedFromType = 0 THEN 2
		 WHEN m.Name IS NOT NULL AND p.ColumnName IS NULL THEN m.RevitUpdateType 
		 WHEN m.Context = 'type' THEN 1 
         WHEN m.Context = 'instance' THEN 2 ELSE 0 END as RevitUpdateType
    ,CASE 
		WHEN p.IsAssemble = 1 THEN COALESCE(cust.PropertyGroup, m.DefaultGroup, 'Assemble') 
		ELSE COALESCE(p.SourceParameterGroup, m.DefaultGroup, 'Other') END as ParameterGroup 	 		
	,CASE ----------------READONLY --------------------
        WHEN p.Display like '%Lookup%' THEN 1
        WHEN p.Display in ('Desired Number of Risers') AND p.InheritedFromType = 0 THEN 1
        WHEN p.Display in ('Roughness', 'Absorptance', 'Begin with Riser', 'End with Riser', 'Chairs', 'Middle Stringers') AND p.InheritedFromType = 1 THEN 1
        WHEN p.Display in ('Automatically Embed', 'Structural', 'Monolithic Stairs') AND p.SourceParameterType = 'YesNo' THEN 1  
		WHEN p.SourceParameterType in ('Text', 'Integer', 'Number', 'URL', 'YesNo', 'Currency') THEN p.IsReadOnly  --Revit Parameter
			WHEN p.SourceParameterType in ('Invalid', 'Text') AND p.SourceStorageType = 'Integer' AND e.Id IS NOT NULL  THEN p.IsReadOnly   --enumeration with mapping in assemble		    
			WHEN p.ReferencedCategory IS NOT NULL AND p.ReferencedCategory <> 'Levels' AND p.SourceStorageType = 'ElementId' THEN p.IsReadOnly
			WHEN p.SourceParameterType is NULL AND m.Name IS NOT NULL THEN 0	--ours like AssembleTotalCost, ColorOverrides
			ELSE 1 END as IsReadOnly		
	,COALESCE(p.IsAssemble,1) as IsAssemble
   ,p.SourceParameterType
    {(query.UseTempTables ? $"INTO #details{columnCatalog.ModelVersionId}" : string.Empty)}
	FROM {sourceIdTable} as d 
	INNER JOIN props{columnCatalog.ModelVersionId} as p on p.Id = d.Id
	INNER JOIN dbo.Category as c on d.CategoryId = c.Id
	LEFT OUTER JOIN dbo.EnumerationMap as e on e.PropertyName = p.ColumnName 
		AND (e.CategoryName IS NULL OR e.CategoryName like '%' +  c.Name + '%')
	FULL OUTER JOIN (
            SELECT mp.* FROM dbo.MutableTakeoffProperty as mp
            INNER JOIN [ModelVersion{columnCatalog.ModelVersionId}].ColumnCatalog cc on cc.ColumnName = mp.Name Collate SQL_Latin1_General_CP1_CS_AS
            or mp.RevitUpdateType = 0
            )
      as m on m.Name = p.ColumnName
	LEFT OUTER JOIN dbo.CustomPropertyDefinition as cust on cust.Name = p.PropertyName 
	WHERE ISNULL(c.IsReferenced,0) = 0 
	AND (m.CategoryAssociation IS NULL OR m.CategoryAssociation like '%' + c.Name + '%')");
        }

        /// <summary>
        /// Name prefers the source column name and Label prefers the default property's label, so a
        /// catalog column keeps its own name but shows a defined label override. The alias
        /// parameters let callers with other table aliases reuse the fragment; no leading comma is
        /// written.
        /// </summary>
        public static void VisitMutableNameLabel(StringBuilder sb, string defaultMpTableAlias = "m",
            string sourceColCatAlias = "p")
        {
            sb.Append($@"
COALESCE({sourceColCatAlias}.ColumnName, {defaultMpTableAlias}.Name) as Name
,COALESCE({defaultMpTableAlias}.Label, {sourceColCatAlias}.Display) as Label");
        }

        /// <summary>
        /// Type-inherited columns report 'Type'; otherwise a matching default property supplies its
        /// Context, and anything else is 'Instance'. For example, InheritedFromType = 0 with no m
        /// row gives 'Instance'.
        /// </summary>
        public static void VisitMutableContext(StringBuilder sb, string defaultMpTableAlias = "m",
            string sourceColCatAlias = "p")
        {
            sb.Append($@"CASE 
		WHEN {sourceColCatAlias}.InheritedFromType = 1 THEN 'Type'
		WHEN {defaultMpTableAlias}.Name IS NOT NULL THEN {defaultMpTableAlias}.Context
		ELSE 'Instance' END as Context");
        }

        #endregion ModifiableDetailsOne

        /// <summary>
        /// Uses the same quote-doubled category filter as VisitReferenceInstances, but returns
        /// names only, reads the version's SchemaName and applies no document filter.
        /// </summary>
        public static string GetReferenceInstanceValuesSql(ModelVersion version, string referencedCategoryName)
        {
            var sql =
                $"SELECT D.Name FROM [{version.SchemaName}].Data as D \r\n                    INNER JOIN Category as C on D.CategoryId = C.Id \r\n                    WHERE D.IsType = 0 AND C.Name = N'{referencedCategoryName?.Replace("'", "''")}'";
            return sql;
        }


        /// <summary>
        /// Builds one script in three parts: expand the id set, select parameter and
        /// Assemble-property info, then select the element data. modelColumns decides whether model
        /// parameters are included, and the catalog's source column catalog and lookup flags pick
        /// which builder writes them.
        /// </summary>
        public static string GetImportableInfoSql(ModelVersion modelVersion, IEnumerable<string> modelColumns,
            IEnumerable<string> assembleColumns, IEnumerable<string> dataColumnNames)
        {
            var isMerged = modelVersion.IsMerged;
            var columnCatalog = modelVersion.ColumnCatalog;
            var hasSourceColumnCatalogLookup = columnCatalog.HasSourceColumnCatalogLookup;
            var metadataForInitialSetup = columnCatalog.GetMetadata(dataColumnNames);
            var modelSchema = modelVersion.ModelSchemaName;
            var versionSchema = modelVersion.SchemaName;
            var docMatchSourceIdInstance = string.Empty;
            var docMatchSourceIdType = string.Empty;
            // Non-merged versions emit a constant 0 document id, so #SourceIds and the result keep
            // the same columns as in the merged case.
            var sourceDocColInstance = "0 as SourceDocumentId,";
            var sourceDocColType = "0 as QuerySourceDocumentId,";
            // Merged versions match elements by document as well as by SourceId.
            if (isMerged)
            {
                docMatchSourceIdInstance = "and s.SourceDocumentId = d.SourceDocumentId";
                docMatchSourceIdType = "where SourceDocumentId = d.SourceDocumentId";
                sourceDocColInstance = "d.SourceDocumentId,";
                sourceDocColType = @"d.SourceDocumentId QuerySourceDocumentId,";
            }

            // Quantity columns are read from the Quantity row and the rest from Data: metadata for
            // Area (a quantity) and Mark gives 'q.[Area],d.[Mark]'.
            var csvFields = metadataForInitialSetup.Select(x =>
                x.IsQuantity ? $"q.[{x.ColumnName}]" : $"d.[{x.ColumnName}]").StringJoin(",");

            // #SourceIds is copied from the @sourceIds variable, then extended with rows whose
            // TypeId is a listed id, so choosing a type also pulls in its instances. Because the
            // INSERT has no column list, @sourceIds must supply the document id column before
            // SourceId, matching sourceDocColInstance.
            var getTypesFromInstances = $@"
                IF OBJECT_ID('tempdb..#SourceIds') IS NOT NULL
				    DROP TABLE #SourceIds

                SELECT * INTO #SourceIds FROM @sourceIds

                INSERT INTO #SourceIds
                SELECT {sourceDocColInstance} d.SourceId
                FROM {versionSchema}.Data d
                INNER JOIN #SourceIds s
                    ON s.SourceId = d.TypeId {docMatchSourceIdInstance}
                WHERE d.SourceId not in (select SourceId from #SourceIds {docMatchSourceIdType})";

            // The final select returns distinct rows for the selected elements with their
            // requested fields, category name and unit cost.
            var sql = $@"           
                select DISTINCT {sourceDocColInstance} d.SourceId, d.IsType, {csvFields},
                    {sourceDocColType} c.Name as CategoryName, q.UnitCost
                from [{versionSchema}].Data d
                inner join [{versionSchema}].Quantity q
                    on d.PK = q.PK
                inner join Category c
                    on c.Id = d.CategoryId
                inner join #SourceIds s
	                on d.SourceId = s.SourceId {docMatchSourceIdInstance}";

            // if they don't want model cols, just return the rest
            if (modelColumns == null || !modelColumns.Any())
            {
                // Without model columns, only the Assemble-property snippet runs between the id
                // setup and the data select.
                return $@"{getTypesFromInstances}
                          {AssemblePropsSqlSnippet(versionSchema, assembleColumns, sourceDocColInstance, docMatchSourceIdInstance)}
                          {sql}";
            }

            string propsSql;
            if (columnCatalog.HasSourceColumnCatalog)
            {
                if (hasSourceColumnCatalogLookup)
                {
                    propsSql =
                        BuildModelParametersSqlSelectUsingLookup(modelSchema, versionSchema, modelColumns, isMerged);
                }
                else
                {
                    propsSql = BuildModelParametersSqlSelect(versionSchema, modelColumns, isMerged);
                }
            }
            else
            {
                propsSql = BuildDefaultModelParametersSql(versionSchema, modelColumns, isMerged);
            }

            var assemblePropSql =
                AssemblePropsSqlSnippet(versionSchema, assembleColumns, sourceDocColInstance, docMatchSourceIdInstance);

            // When Assemble columns are requested, their snippet is prefixed with union all, so it
            // continues the last select written by propsSql instead of standing alone.
            if (assembleColumns != null && assembleColumns.Any())
            {
                assemblePropSql = " union all " + assemblePropSql;
            }

            return $@"
                    {getTypesFromInstances}
                    {propsSql}
                    {assemblePropSql}
                    {sql}";
        }

        /// <summary>
        /// Fills #ModelParameters with the non-read-only catalog entries of the selected elements,
        /// then returns those whose label is in modelColumns, unioned with the snippet from
        /// GetUnionMutableTakoffPropertyToColumnCatalog.
        /// </summary>
        private static string BuildModelParametersSqlSelect(string versionSchema, IEnumerable<string> modelColumns,
            bool isMerged)
        {
            var docMatchSourceId = string.Empty;
            var sourceDocColumn = @",0 as SourceDocumentId";
            if (isMerged)
            {
                docMatchSourceId = @"and s.SourceDocumentId = d.SourceDocumentId";
                // The @ prefix marks a verbatim identifier, so this assigns the same
                // sourceDocColumn variable.
                @sourceDocColumn = @",d.SourceDocumentId";
            }

            // Each requested name becomes a quote-doubled N'' literal for the IN list: Mark and
            // Owner's Note give N'Mark',N'Owner''s Note'.
            var modelColumnParametersCsv = modelColumns.Select(x => @"N'" + x?.Replace("'", "''") + "'").StringJoin(",");
            var columnCatalogSnippet = GetUnionMutableTakoffPropertyToColumnCatalog(versionSchema, sourceDocColumn,
                docMatchSourceId, modelColumnParametersCsv);
            // In the insert, a type-inherited parameter is recorded under the element's TypeId
            // instead of its own SourceId, so its value belongs to the type. The final select
            // filters on COALESCE(M.Label, D.Display), the shown label rather than the column
            // name, and only catalog columns from Data, or UnitCost, pass. Its IsReadOnly CASE
            // repeats the rules in VisitSourceColumnCatalogDetails.
            var sql = $@"
			    {GetCreateModelParametersTempTable()}
            
                ; WITH props --(Name, Label, Context, EditType, [Required],MinimumValue, Mask, ParameterGroup, IsReadOnly, IsAssemble, ReferencedCategory, DataType)
                AS
                (
                SELECT PK, ColumnName, IsReadOnly as IsReadOnly, InheritedFromType
                FROM [{versionSchema}].SourceColumnCatalog as d 	
                INNER JOIN #SourceIds as s 
                    on s.SourceId = d.SourceId {docMatchSourceId}
                )
        
                INSERT INTO #ModelParameters
                SELECT
                     case when p.InheritedFromType = 1 then d.TypeId else s.SourceId end as SourceId
                    {sourceDocColumn}
	                ,s.ColumnName
                    ,s.PK as SourceColumnCatalogId
	                ,s.InheritedFromType
	                ,s.IsReadOnly
                    ,d.IsType
                    ,d.TypeId
	                ,d.CategoryId	
	                ,CC.DataType
	                ,CC.Display
	                ,CC.SourceParameterType
	                ,CC.ReferencedCategory
	                ,CC.SourceStorageType
	                ,CC.IsAssemble
	                ,CC.SourceParameterGroup
	                ,CC.PropertyName
                    FROM props as p
                    inner join [{versionSchema}].SourceColumnCatalog as s 
		                on s.PK = p.PK
                    inner join [{versionSchema}].Data as d
		                on s.SourceId = d.SourceId {docMatchSourceId} 
                    inner join [{versionSchema}].ColumnCatalog as CC 
		                on s.ColumnName = CC.ColumnName  
                    where S.IsReadOnly = 0

			     SELECT	distinct
				    D.SourceId
                    {sourceDocColumn}
				    ,CC.DataType 
				    ,CC.SourceParameterType
                    ,D.InheritedFromType IsType
				    ,COALESCE(D.ColumnName, M.Name) as Name
				    ,COALESCE(M.Label, D.Display) as Label 	
				    ,CASE
					    WHEN D.Display like '%Lookup%' THEN 1
					    WHEN D.Display in ('Desired Number of Risers') AND D.InheritedFromType = 0 THEN 1
					    WHEN D.Display in ('Roughness', 'Absorptance', 'Begin with Riser', 'End with Riser', 'Chairs', 'Middle Stringers') AND D.InheritedFromType = 1 THEN 1
					    WHEN D.Display in ('Automatically Embed', 'Structural', 'Monolithic Stairs') AND D.SourceParameterType = 'YesNo' THEN 1  
					    WHEN D.SourceParameterType in ('Text', 'Integer', 'Number', 'URL', 'YesNo', 'Currency') THEN D.IsReadOnly  --Revit Parameter
					    WHEN D.SourceParameterType in ('Invalid', 'Text') AND D.SourceStorageType = 'Integer' AND E.Id IS NOT NULL  THEN D.IsReadOnly   --enumeration with mapping in assemble		    
					    WHEN D.ReferencedCategory IS NOT NULL AND D.ReferencedCategory <> 'Levels' AND D.SourceStorageType = 'ElementId' THEN D.IsReadOnly
					    WHEN D.SourceParameterType is NULL AND M.Name IS NOT NULL THEN 0	--ours like AssembleTotalCost, ColorOverrides
					    ELSE 1 END 
                    as IsReadOnly
				    FROM #ModelParameters as D  
				    INNER JOIN dbo.Category as C 
					    on C.Id = D.CategoryId
				    INNER JOIN [{versionSchema}].ColumnCatalog CC
					    ON D.ColumnName = CC.ColumnName
					    and (cc.TableName = 'Data' OR cc.ColumnName = 'UnitCost')
				    LEFT OUTER JOIN dbo.MutableTakeoffProperty as M 
					    on M.Name = D.ColumnName
				    LEFT OUTER JOIN dbo.EnumerationMap as E 
					    on E.PropertyName = D.PropertyName AND (E.CategoryName IS NULL OR E.CategoryName like '%' +  C.Name + '%')	
				    where D.SourceId is not null and COALESCE(M.Label, D.Display) in ({modelColumnParametersCsv}) 

                    union
                    
                    {columnCatalogSnippet}
                ";
            return sql;
        }
    }
}
