/*
 * Turns a Query object into SQL text by dispatching on its query type to a visit method, and every
 * visit method appends its fragment to one shared StringBuilder. The static Write overloads create
 * a fresh visitor and set its primary, secondary or federated column catalogs depending on whether
 * the query is a comparison. Run then visits the query and returns the accumulated string. Sync
 * queries are assembled in a fixed order: the sourceIds CTE opens a WITH chain, the props and
 * propsEx CTEs extend it with leading commas, and a final statement reads from them. Because later
 * fragments name earlier CTEs, that call order must be kept.
 */
using System;
using Microsoft.Extensions.Logging;
using Assemble.Domain.Entities.Takeoff;
using Assemble.Domain.Interfaces;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Primitives;
using Assemble.Data.Readers;
using System.Diagnostics;
using ConstraintCondition = Assemble.Domain.BusinessObjects.Condition;
using ConstraintOperator = Assemble.Domain.BusinessObjects.Operator;
using ConstraintGroup = Assemble.Domain.BusinessObjects.Constraint;
using ConstraintRule = Assemble.Domain.BusinessObjects.Rule;
using System.Runtime.CompilerServices;
using Assemble.Domain.Entities;
using Assemble.Domain.Exceptions;
using System.Reflection;

namespace Assemble.Data.Readers;

public partial class SqlQueryVisitor
{
    /// <summary>
    /// The buffer is only ever appended to, so the final SQL is the concatenation of fragments in
    /// the order the visit methods ran.
    /// </summary>
    private readonly StringBuilder _stringBuilder;

    /// <summary>
    /// Placeholder {1} is concatenated directly onto IsType with no separator, so whatever is
    /// passed acts as a prefix and must carry its own dot if it is a table alias.
    /// </summary>
    private const string CurtainWallsGhostsFilter = "NOT ({0} in ('Doors','Windows') AND {1}IsType = 0 AND {2})";
    private const string StructuralTrussesGhostsFilter = "NOT ({0} = 'Structural Trusses' AND {1}IsType = 0 AND {2})";

    private const string PrimaryAlias = "PrimaryAlias_";
    private const string SecondaryAlias = "SecondaryAlias_";
    private const string GETPARENTCODEBYLEVEL_FUNC = "dbo.FN_GetParentCodeByLevel";

    private IModelVersionColumnCatalog _primaryModelVersionColumnCatalog;
    private IModelVersionColumnCatalog _secondaryModelVersionColumnCatalog;
    private ComparisonProperties _comparisonProperties;
    private IEnumerable<IModelVersionColumnCatalog> _federatedColumnCatalogs;
    private IEnumerable<ColumnCatalogPair> _comparisonVersionPairs;
    /// <summary>
    /// Starts as an empty list so non-comparison visits can enumerate it; the pair-based Write
    /// overload replaces it with the caller's sequence.
    /// </summary>
    private IEnumerable<PropertyMetadata> _comparisonMergedMetadatas = new List<PropertyMetadata>();

    /// <summary>
    /// Each Write overload assigns this before visiting, using an empty list when no update values
    /// are supplied.
    /// </summary>
    private IEnumerable<MutableTakeoffValue> _updateProperties;

    private int _depth;
    private int _indent = 2;

    private const string VARIANCE_TYPE_TAKEOFFS_TEMP_TABLE_NAME = "takeoffTypes";
    private const string Declaration = "DECLARE @newInstanceSetGuid uniqueidentifier, @instanceCount int;";
    private const string MergeCall = @"EXEC dbo.MergeInstances '{0}',{1}, {2}, @instances, @newInstanceSetGuid output, @instanceCount output
SELECT @newInstanceSetGuid as [Guid], @instanceCount as [Count]";

    /// <summary>
    /// Pre-sizing the buffer to 4096 characters avoids repeated growth while the usual multi-CTE
    /// scripts are built.
    /// </summary>
    protected SqlQueryVisitor()
    {
        _stringBuilder = new StringBuilder();
        _stringBuilder.EnsureCapacity(4096);
    }

    /// <summary>
    /// Frame 0 is this method and frame 1 is the static Enter/ExitComment, so the base offset of 2
    /// reaches that method's caller. Example: VisitX calls EnterComment(), which calls
    /// EnterComment(sb, 1), which calls this with 1, so StackFrame(3) resolves to VisitX.
    /// </summary>
    private static string CallingFunctionName(int stackFrameDepth = 0)
    {
        StackFrame callerFrame = new StackFrame(2 + stackFrameDepth);
        MethodBase caller = callerFrame.GetMethod();
        return caller.Name;
    }

    /// <summary>
    /// Writes the marker only when IsHardcoreSqlLogging is true. The marker is a SQL block comment
    /// padded with spaces on both sides, so it cannot fuse with neighbouring tokens or change the
    /// query.
    /// </summary>
    public static void EnterComment(StringBuilder stringBuilder, int stackFrameDepth = 0)
    {
        if (IsHardcoreSqlLogging)
        {
            stringBuilder.Append(" /*** ");
            stringBuilder.Append(CallingFunctionName(stackFrameDepth));
            stringBuilder.Append(" (enter) ***/ ");
        }
    }
    /// <summary>
    /// Passes 1 so the extra frame of this instance wrapper is skipped and the marker names the
    /// visit method that called it.
    /// </summary>
    public void EnterComment()
    {
        EnterComment(_stringBuilder, 1);
    }

    public static void ExitComment(StringBuilder stringBuilder, int stackFrameDepth = 0)
    {
        if (IsHardcoreSqlLogging)
        {
            stringBuilder.Append(" /*** ");
            stringBuilder.Append(CallingFunctionName(stackFrameDepth));
            stringBuilder.Append(" (exit) ***/ ");
        }
    }

    public void ExitComment()
    {
        ExitComment(_stringBuilder, 1);
    }

    public static string Write(Query query, params IModelVersionColumnCatalog[] columnCatalogs)
    {
        // Casting null selects the overload that takes update values, and that overload
        // substitutes an empty list for the null.
        return Write(query, (IEnumerable<MutableTakeoffValue>)null, columnCatalogs);
    }

    /// <summary>
    /// Catalog pairs are used only for comparison queries. For a comparison with no pairs, no SQL
    /// is produced and an empty string is returned. Every pair is kept, but the comparison
    /// properties and the primary and secondary catalogs come from the first pair only. For a
    /// non-comparison query the primary catalog stays null.
    /// </summary>
    public static string Write(Query query, IEnumerable<PropertyMetadata> mergedMetadata, params ColumnCatalogPair[] columnCatalogPairs)
    {
        var visitor = new SqlQueryVisitor { _updateProperties = new List<MutableTakeoffValue>(), };

        if (query is not null && query.IsComparison)
        {
            if (columnCatalogPairs.Length == 0)
            {
                return string.Empty;
            }
            visitor._comparisonVersionPairs = columnCatalogPairs;
            visitor._comparisonMergedMetadatas = mergedMetadata;
            visitor._comparisonProperties = columnCatalogPairs[0].ComparisonProperties;
            visitor._primaryModelVersionColumnCatalog = columnCatalogPairs[0].PrimaryVersionColumnCatalog;
            visitor._secondaryModelVersionColumnCatalog = columnCatalogPairs[0].SecondaryVersionColumnCatalog;
        }

        return Run(visitor, query);
    }

    /// <summary>
    /// Whenever the query is non-null, columnCatalogs[0] is read, so at least one catalog must be
    /// passed. Comparison queries need exactly two catalogs; any other count returns an empty
    /// string before anything is visited.
    /// </summary>
    public static string Write(Query query, IEnumerable<MutableTakeoffValue> updateProperties, params IModelVersionColumnCatalog[] columnCatalogs)
    {
        var visitor = new SqlQueryVisitor { _updateProperties = updateProperties ?? new List<MutableTakeoffValue>(), };

        if (query is not null)
        {
            visitor._primaryModelVersionColumnCatalog = columnCatalogs[0];

            if (!query.IsComparison)
            {
                // The effective federated catalogs are materialised once, so later visit steps
                // enumerate a fixed list.
                visitor._federatedColumnCatalogs = query.GetEffectiveColumnCatalogs(columnCatalogs).ToList();
            }

            if (query.IsComparison)
            {
                if (columnCatalogs.Length != 2)
                {
                    return string.Empty;
                }
                visitor._secondaryModelVersionColumnCatalog = columnCatalogs[1];
                visitor._comparisonProperties = new ComparisonProperties(columnCatalogs[0], columnCatalogs[1]);
                visitor._comparisonVersionPairs = new List<ColumnCatalogPair> { new ColumnCatalogPair(columnCatalogs[0], columnCatalogs[1]), };
            }
        }

        return Run(visitor, query);
    }

    /// <summary>
    /// The value returned by Visit is ignored; only the buffer matters. A null query appends
    /// nothing and yields an empty string.
    /// </summary>
    private static string Run(SqlQueryVisitor visitor, Query query)
    {
        visitor.Visit(query);
        var queryString = visitor._stringBuilder.ToString();

        Logger.LogTrace("Generated SQL query: {0}", queryString);

        return queryString;
    }

    /// <summary>
    /// Several query types share one visit method. The Edit and Sync cases convert with 'as', so a
    /// query whose runtime type does not match reaches its method as null. Any type not listed
    /// throws ArgumentOutOfRangeException.
    /// </summary>
    public virtual Query Visit(Query query)
    {
        if (query is null) return null;

        switch (query.QueryType)
        {
            case QueryType.GroupBy:
                return this.VisitGroupBy(query);
            case QueryType.Items:
                return this.VisitItems(query);
            case QueryType.Details:
            case QueryType.DetailsWithSchlush:
            case QueryType.ElementDetails:
                return this.VisitDetails(query);
            case QueryType.Hierarchy:
            case QueryType.ComponentHierarchy:
                return this.VisitHierarchy(query);
            case QueryType.TreeHierarchy:
            case QueryType.GroupHierarchy:
                return this.VisitTreeHierarchy(query);
            case QueryType.SourceIds:
                return this.VisitColumnInfoSourceIds(query, this._primaryModelVersionColumnCatalog);
            case QueryType.GroupTakeoffQuantity:
                return this.VisitGroupLevelTakeoffQuantity(query);
            case QueryType.Item:
                return this.VisitItem(query);
            case QueryType.Group:
                return this.VisitGroup(query);
            case QueryType.SplitTypeCheck:
                return this.VisitSplitTypeCheck(query);
            case QueryType.DistinctCategories:
                return this.VisitDistinctCategories(query);
            case QueryType.MutableUpdate:
                return this.VisitUpdate(query as EditQuery);
            case QueryType.TransferAssemblyProperties:
                return this.VisitTransferAssemblyProperties(query);
            case QueryType.AssembleObjects:
                return this.VisitAssembleObjects(query);
            case QueryType.Instances:
            case QueryType.InstanceSummary:
            case QueryType.InstanceIds:
                return VisitInstances(query);
            case QueryType.AvailableProperties:
            case QueryType.MutableProperties:
            case QueryType.CompoundStructureProperties:
                return this.VisitAvailableProperties(query);
            case QueryType.DistinctPropertyValues:
                return this.VisitDistinctPropertyValues(query);
            case QueryType.InstancePropertyValues:
                return this.VisitInstancePropertyValues(query);
            case QueryType.EnumPropertyValues:
                return this.VisitEnumPropertyValues(query);
            case QueryType.MixedEditProperties:
                return this.VisitMixedEditProperties(query as EditQuery);
            case QueryType.MixedEditQuantity:
                return this.VisitMixedEditTakeoffQuantity(query as EditQuery);
            case QueryType.MixedEditAvailableProperties:
                return this.VisitMixedEditAvailableProperties(query as EditQuery);
            case QueryType.SyncPropertyUpdateBean:
                return this.VisitPropertyUpdateBean(query as SyncQuery);
            case QueryType.SyncPropertyUpdateBeanParameters:
                return this.VisitPropertyUpdateBeanParameters(query as SyncQuery);
            case QueryType.SyncAvailableParameters:
                return this.VisitParametersAvailableForSync(query as SyncQuery);
            case QueryType.SyncAggregatedProperties:
                return this.VisitAggregatedParametersForSync(query as SyncQuery);
            default:
                throw new ArgumentOutOfRangeException($"The Query of type {query.QueryType} is not supported");
        }
    }

    /// <summary>
    /// The name is inserted twice, so the drop is guarded by an existence check. For example,
    /// "propsTemp" gives IF OBJECT_ID('tempdb..#propsTemp') IS NOT NULL DROP TABLE #propsTemp,
    /// which does not fail when the table is absent.
    /// </summary>
    public static string DropTempTable(string tempTableName)
    {
        return string.Format("IF OBJECT_ID('tempdb..#{0}') IS NOT NULL DROP TABLE #{0}", tempTableName);
    }

    /// <summary>
    /// Before emitting SQL, this adds a category restriction to whichever filter mechanism the
    /// query uses. A rule set with rules wins, then federated filters, then plain filters. The
    /// query object is changed in place, so visiting the same query twice adds the restriction
    /// again.
    /// </summary>
    protected virtual Query VisitSourceIdsCte(SyncQuery query)
    {
        if (query.CategoryInfos != null && query.CategoryInfos.Any())
        {
            if (query.RuleSet is not null && query.RuleSet.Rules.Any())
            {
                // Duplicate category ids collapse through GroupBy into one Equal condition each;
                // category ids 5, 5 and 7 give two conditions, for 5 and for 7.
                var categoryIdRuleSet = new ConstraintGroup(
                    "CategoryId",
                    Assemble.Domain.BusinessObjects.PropertyType.Number,
                    false,
                    query.CategoryInfos.GroupBy(x => x.Id).Select(x => new ConstraintCondition(ConstraintOperator.Equal, x.Key)).ToArray());

                var includedRules = query.RuleSet.Rules.Where(r => !r.IsExcluded);
                if (includedRules.Any())
                {
                    foreach (var rule in includedRules)
                    {
                        // The same constraint instance is placed first in every included rule.
                        rule.Constraints.Insert(0, categoryIdRuleSet);
                    }
                }
                else
                {
                    // When every rule is excluded, a new rule holding only the category constraint
                    // is added, so the category limit still applies.
                    query.RuleSet.Rules.Add(new ConstraintRule(categoryIdRuleSet));
                }
            }
            else if (query.FederatedFilters is not null)
            {
                query.FederatedFilters.GlobalFilters.AddRange(
                    query.CategoryInfos.GroupBy(x => x.Id)
                    .Select(x => new FilterRule
                    {
                        Operator = "is",
                        Property = "CategoryId",
                        Value = x.Key.ToString()
                    }));
            }
            else
            {
                // Filters may be null. The category filters are placed ahead of any existing ones.
                var filters = query.Filters ?? new List<FilterRule>();
                query.Filters = query.CategoryInfos.GroupBy(x => x.Id)
                    .Select(
                        x => new FilterRule
                        {
                            Operator = "is",
                            Property = "CategoryId",
                            Value = x.Key.ToString()
                        })
                    .Concat(filters);
            }
        }

        // The leading semicolon ends any statement written before it, such as the DECLARE in
        // VisitParametersAvailableForSync, because WITH must follow a terminated statement. Later
        // CTEs join this chain with a leading comma.
        _stringBuilder.AppendFormat(@"            
                ;WITH
                sourceIds
                AS
                ( 
                {0}
                ) ", GetContainedObjectsSourceIdClause(query, _primaryModelVersionColumnCatalog, true));

        return query;
    }

    /// <summary>
    /// props joins the property catalog rows, either through the lookup table or directly, to
    /// sourceIds and Data. ElementId is the SourceId for instance properties and the TypeId for
    /// properties inherited from the type, so a type parameter is attributed to its type element.
    /// propsEx then adds ColumnCatalog metadata, keeping only properties that are not Assemble and
    /// not of the quantity data type.
    /// </summary>
    protected virtual Query VisitPropsCte(SyncQuery query, bool useTempTable = false, string tempTable = "propsTemp", bool withDistinct = false)
    {
        bool hasLookup = _primaryModelVersionColumnCatalog.HasSourceColumnCatalogLookup;
        string schema = _primaryModelVersionColumnCatalog.Schema;
        string schemaModelPart = $"Model{this._primaryModelVersionColumnCatalog.ModelId}";
        // Chooses the table alias that supplies ColumnName and InheritedFromType: the
        // SourceColumnCatalog join when a lookup table is used, otherwise the catalog table
        // itself.
        string scp = hasLookup ? "scc" : "p";
        // For merged models, SourceDocumentId must also match so that the same SourceId from
        // different documents does not multiply rows.
        string whereDuplicatedResultCondition = _primaryModelVersionColumnCatalog.IsMergedModel ? "and s.SourceDocumentId = p.SourceDocumentId" : string.Empty;
        string andDuplicatedResultCondition = _primaryModelVersionColumnCatalog.IsMergedModel ? " and s.SourceDocumentId = d.SourceDocumentId" : string.Empty;
        string fromJoin = hasLookup
            ? $@"
                    FROM [{schema}].SourceColumnCatalogLookup p
				    INNER JOIN [{schemaModelPart}].SourceColumnCatalog scc on p.SCC_PK = scc.PK
				    INNER JOIN sourceIds s on s.Id = p.SourceId {whereDuplicatedResultCondition}
				    INNER JOIN [{schema}].Data as d on s.Id = d.SourceId {andDuplicatedResultCondition} "
            : $@"
                    FROM [{schema}].SourceColumnCatalog p
				    INNER JOIN sourceIds s on s.Id = p.SourceId {whereDuplicatedResultCondition}
				    INNER JOIN [{schema}].Data as d on s.Id = d.SourceId {andDuplicatedResultCondition} ";

        // Category ids are de-duplicated; ids 3, 3 and 9 give "AND d.CategoryId in (3, 9)". With
        // no categories this is empty.
        string filterOnKnownCategoryId = query.CategoryInfos != null && query.CategoryInfos.Any()
            ? $@"AND d.CategoryId in ({string.Join(", ", query.CategoryInfos.GroupBy(x => x.Id).Select(y => y.Key))})"
            : string.Empty;

        string withDistinctClause = withDistinct ? "DISTINCT" : string.Empty;
        _stringBuilder.Append($@"                                    
                ,props 
                AS
                (
                SELECT                 
                {withDistinctClause}
				CASE WHEN {scp}.InheritedFromType = 0 THEN d.SourceId ELSE d.TypeId END as ElementId
				,{scp}.ColumnName Name
                ,{scp}.InheritedFromType
                ,d.CategoryId
                {fromJoin}
                WHERE 
                    IsReadOnly = 0
                    {filterOnKnownCategoryId}
                    {GetUpdateBeanParameterScope(query, $"{scp}.ColumnName")}
                )");

        // In temp-table mode, props is materialised with SELECT INTO, which completes the CTE
        // statement. propsEx therefore starts a new WITH that reads from #tempTable. The temp
        // table remains afterwards; DropTempTable with the same name removes it.
        if (useTempTable)
        {
            // The placeholders are: {0} schema, {1} category filter, {2} temp table name, {3} the
            // opening of the propsEx column list. The "(" inside {3} is closed by the ")" at the
            // end of the template.
            _stringBuilder.AppendFormat(
                @"
                SELECT  *
                INTO #{2}
                FROM props

                ;WITH propsEx
                  {3}
	            FROM  #{2} d	            
	            INNER JOIN [{0}].ColumnCatalog c on c.ColumnName = d.Name
	            WHERE 
                    c.IsAssemble = 0 
	                AND c.DataType <> 'quantity'
                    {1}
                )",
                _primaryModelVersionColumnCatalog.Schema,

                (query.CategoryInfos != null && query.CategoryInfos.Any()) ? string.Format("AND d.CategoryId in ({0})", string.Join(", ", query.CategoryInfos.GroupBy(x => x.Id).Select(y => y.Key))) : string.Empty, 
                tempTable,
                @"AS
                (
		          SELECT 
		         d.ElementId
		        ,d.Name
		        ,d.CategoryId
		        ,d.InheritedFromType                
		        ,c.PropertyName as Display
		        ,c.SourceParameterType
		        ,c.SourceStorageType
		        ,c.SourceParameterGroup
		        ,c.PropertyName
		        ,c.ReferencedCategory
                ,c.IsCustom");
        }
        else
        {
            // Without a temp table, propsEx continues the existing WITH chain with a comma and
            // reads props directly.
            _stringBuilder.AppendFormat(
                @"
                ,propsEx
                  {2}
	            FROM  props d	            
	            INNER JOIN [{0}].ColumnCatalog c on c.ColumnName = d.Name
	            WHERE 
                    c.IsAssemble = 0 
	                AND c.DataType <> 'quantity'
                    {1}
                )",
                _primaryModelVersionColumnCatalog.Schema,
                query.CategoryInfos != null && query.CategoryInfos.Any() ? string.Format("AND d.CategoryId in ({0})", string.Join(", ", query.CategoryInfos.GroupBy(x => x.Id).Select(y => y.Key))) : string.Empty,
                @"AS
                (
		          SELECT 
		         d.ElementId
		        ,d.Name
		        ,d.CategoryId
		        ,d.InheritedFromType                
		        ,c.PropertyName as Display
		        ,c.SourceParameterType
		        ,c.SourceStorageType
		        ,c.SourceParameterGroup
		        ,c.PropertyName
		        ,c.ReferencedCategory
                ,c.IsCustom");
        }

        return query;
    }

    protected virtual Query VisitAggregatedParametersForSync(SyncQuery query)
    {
        VisitSourceIdsCte(query);
        // DISTINCT matters here because instances sharing a type produce identical rows keyed by
        // the TypeId; collapsing them counts each type property once.
        VisitPropsCte(query, false, "propsTemp", true);

        // propCounts counts properties per element, and categoryCounts totals per category.
        // Example: category 4 with element A having 3 properties and element B having 2 gives
        // ItemCount 2 and MutableValueCount 5. Categories whose name contains "Placeholders" are
        // dropped.
        _stringBuilder.AppendLine(@"                                                    
                ,propCounts as
		         (
			        SELECT CategoryId, ElementId, 
                    Count(Name) as MutableValueCount 
			        FROM propsEx
			        WHERE ElementId is not null
			        Group by CategoryId, ElementId	
		         ),
		         categoryCounts as
		         (
			        SELECT CategoryId, Count(ElementId) as ItemCount, Sum(MutableValueCount) as MutableValueCount
			        FROM propCounts
			        GROUP BY CategoryId
		         ) 		
        select
        c.Id, 
	    c.Name Name, 
        c.RevitCategoryName RevitCategoryName,
		p.MutableValueCount as MutableValueCount,
		p.ItemCount
        from Category c
            inner join categoryCounts p
	            on c.Id = p.CategoryId
            Where c.Name not like '%Placeholders%'             
            order by c.Name");

        return query;
    }

    protected virtual Query VisitParametersAvailableForSync(SyncQuery query)
    {
        // The table variable is declared before the sourceIds CTE because a declaration cannot sit
        // inside the WITH statement; the semicolon that sourceIds emits ends this statement.
        _stringBuilder.AppendLine("DECLARE @modelparameters AS dbo.ParameterTableType");

        VisitSourceIdsCte(query);       
        
        var hasLookup = this._primaryModelVersionColumnCatalog.HasSourceColumnCatalogLookup;
        var schema = this._primaryModelVersionColumnCatalog.Schema;
        var schemaModelPart = $"Model{this._primaryModelVersionColumnCatalog.ModelId}";
        // "P" reads the lookup-mode props CTE columns directly, while "S" reads the
        // SourceColumnCatalog row that is joined back by PK in the other mode.
        var scp = hasLookup ? "P" : "S";

        string cteSyntax = null;

        // Grouping keeps one row per column name, read-only flag and inheritance combination. The
        // MAX SourceId or MAX PK serves only as a representative row for joining back to Data.
        if (hasLookup)
        {
            cteSyntax = $@",props AS (
				    SELECT MAX(M.SourceId) as SourceId, ColumnName, IsReadOnly as IsReadOnly, InheritedFromType
				    FROM [{schema}].SourceColumnCatalogLookup M
				    INNER JOIN [{schemaModelPart}].SourceColumnCatalog scc on M.SCC_PK = scc.PK
				    INNER JOIN sourceIds SS on SS.Id = M.SourceId
				    GROUP BY ColumnName, IsReadOnly, InheritedFromType
			    )";
        }
        else
        {
            cteSyntax = $@",props AS (
                    SELECT Max(PK) as PK, ColumnName, IsReadOnly as IsReadOnly, InheritedFromType
                    FROM [{schema}].SourceColumnCatalog as M 	
                    INNER JOIN sourceIds as SS on SS.Id = M.SourceId	        
                    Group by ColumnName, IsReadOnly, InheritedFromType			   
                )";
        }

        var foreignKeyClause = hasLookup
            ? $@"inner join [{schema}].Data as D on D.SourceId = p.SourceId
                  inner join [{schema}].ColumnCatalog as CC on {scp}.ColumnName = CC.ColumnName"
            : $@"inner join [{schema}].SourceColumnCatalog as S on S.PK = p.PK
                  inner join [{schema}].Data as D on S.SourceId = D.SourceId  
                  inner join [{schema}].ColumnCatalog as CC on {scp}.ColumnName = CC.ColumnName";

        // Fills the parameter table with the writable, non-Assemble, non-quantity rows, then reads
        // named results from dbo.GetMutableProperties. The IsReadOnly = 0 filter is applied again
        // to the function's output.
        _stringBuilder.Append($@"                        
            {cteSyntax}

	        INSERT INTO @modelParameters            
            SELECT
			   DISTINCT
			   1 AS SourceId
	            ,{scp}.ColumnName
                ,1 as SourceColumnCatalogId
	            ,{scp}.InheritedFromType
	            ,{scp}.IsReadOnly
                ,D.IsType
                ,1 as TypeId
	            ,D.CategoryId	
	            ,CC.DataType
	            ,CC.Display
	            ,CC.SourceParameterType
	            ,CC.ReferencedCategory
	            ,CC.SourceStorageType
	            ,CC.IsAssemble
	            ,CC.SourceParameterGroup
	            ,CC.PropertyName
              FROM props as p
              {foreignKeyClause} 
              WHERE {scp}.IsReadOnly = 0 AND CC.ISAssemble = 0 AND CC.DataType <> 'quantity' 
              {GetUpdateBeanParameterScope(query, "p.ColumnName")}

            SELECT Distinct Name, Label, ReferencedCategory, RevitUpdateType FROM dbo.GetMutableProperties(@modelParameters,1) 
			WHERE IsReadOnly = 0");
        return query;
    }
}
