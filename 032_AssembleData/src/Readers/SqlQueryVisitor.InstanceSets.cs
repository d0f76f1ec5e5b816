/*
 * Builds T-SQL text for instance sets and returns it as a string without running it. One group of
 * methods makes PK subqueries from GUID-reference instance rules. Another group creates, merges or
 * intersects stored sets in dbo.InstanceSet and dbo.Instance. A third combines per-model-version
 * CTEs into one federated result. GetInstancesSql is the shared core that selects SourceId and
 * SourceDocumentId; the set-building scripts embed its output. The federated builders select from
 * per-version names such as cte{id}, values{id} and details{id}, so the visitor methods they call
 * must emit CTEs or tables with those exact names.
 */
using System.Globalization;
using System.Text;

using Assemble.Common.Extensions;
using Assemble.Domain;
using Assemble.Domain.BusinessObjects;
using Assemble.Domain.Entities;
using Assemble.Domain.Entities.Takeoff;
using Assemble.Domain.Exceptions;
using Assemble.Domain.Interfaces;

using static Assemble.Domain.Constants;

namespace Assemble.Data.Readers
{
    public partial class SqlQueryVisitor
    {
        /// <summary>
        /// Returns an empty string when instanceRules is empty. Otherwise it builds a PK subquery
        /// over the version's Data table. Only the first non-excluded rule and the first excluded
        /// rule that have a GUID-reference condition are used, and only those GUID conditions are
        /// joined. If rules exist but none has a GUID condition, the subquery selects every PK.
        /// With asCte, version 7 gives "sel7 as (SELECT D.PK FROM [ModelVersion7].Data D ... ),",
        /// and the trailing comma lets another CTE follow.
        /// </summary>
        public static string GetInstanceRulesSubquery(IModelVersionColumnCatalog columnCatalog, IList<Rule> instanceRules, bool asCte = true)
        {
            StringBuilder sb = new StringBuilder();

            var tableName = $"[ModelVersion{columnCatalog.ModelVersionId}].Data";

            var dataQuery = $"SELECT D.PK FROM {tableName} D";

            var queryAlias = $"sel{columnCatalog.ModelVersionId}";

            if (instanceRules.Any())
            {
                if (asCte)
                {
                    sb.AppendFormat("{0} as ", queryAlias);
                }

                sb.AppendFormat("(\n{0}\n", dataQuery);

                Rule? rulesIncl =
                    instanceRules.FirstOrDefault(r => r.IsExcluded == false && r.Conditions.Any(x => x.IsGuidReference()));

                Rule? rulesExcl =
                    instanceRules.FirstOrDefault(r => r.IsExcluded && r.Conditions.Any(x => x.IsGuidReference()));

                // With no include rule, the first half of the EXCEPT is left unfiltered, so the
                // result is every PK minus the excluded ones.
                if (rulesIncl is not null)
                {
                    sb.AppendLine(InstanceFilterExpressionHelper.JoinClause(rulesIncl.Conditions.Where(x => x.IsGuidReference()), columnCatalog.IsMergedModel));
                }

                if (rulesExcl is not null)
                {
                    // EXCEPT repeats the full base select, so the excluded half returns the same
                    // single PK column as the included half.
                    sb.AppendLine("EXCEPT\n")
                        .AppendLine(dataQuery)
                        .AppendLine(InstanceFilterExpressionHelper.JoinClause(rulesExcl.Conditions.Where(x => x.IsGuidReference()), columnCatalog.IsMergedModel));
                }

                sb.AppendLine("\n)");
                if (asCte)
                    sb.Append(",");
            }

            return sb.ToString();
        }

        /// <summary>
        /// Only checks for rules with InstanceRules(primary, true), but builds the subquery from
        /// InstanceRules(primary, false). It passes asCte false, so the subquery appears inline as
        /// a derived table. The join keeps only IsType = 0 rows whose PK is in that table. When
        /// there are no rules, the result is an empty string and the caller's FROM clause is
        /// unchanged.
        /// </summary>
        public static string GetInstancesSetSecondaryJoinSql(Query query, IModelVersionColumnCatalog primaryColumnCatalog, IModelVersionColumnCatalog secondaryColumnCatalog, string alias = "sel", string dataAlias = "D")
        {
            var clause = string.Empty;
            var rules = query.InstanceRules(primaryColumnCatalog, true);

            if (rules.Any())
            {
                clause = $"\nINNER JOIN {GetInstanceRulesSecondarySubquery(primaryColumnCatalog, secondaryColumnCatalog, query.InstanceRules(primaryColumnCatalog, false), false)} as {alias} on {dataAlias}.IsType = 0  AND  {alias}.PK = {dataAlias}.PK\n";
            }
            return clause;
        }

        /// <summary>
        /// Same shape as GetInstanceRulesSubquery, but the PKs come from the secondary version's
        /// Data table (alias s). Rule conditions are joined against the primary model through
        /// UniqueId, and the join clause uses the primary catalog's IsMergedModel flag.
        /// </summary>
        public static string GetInstanceRulesSecondarySubquery(IModelVersionColumnCatalog primaryColumnCatalog, IModelVersionColumnCatalog secondaryColumnCatalog, IList<Rule> instanceRules, bool asCte = true)
        {
            StringBuilder sb = new StringBuilder();

            var tableName = $"[ModelVersion{secondaryColumnCatalog.ModelVersionId}].Data";

            var dataQuery = $"SELECT s.PK FROM {tableName} s";

            var queryAlias = $"sel{secondaryColumnCatalog.ModelVersionId}";
            // This UniqueId join is appended before the rule join in both halves of the EXCEPT, so
            // both halves map secondary rows to primary rows in the same way.
            var joinFilter = $"INNER JOIN {primaryColumnCatalog.Schema}.Data d on s.UniqueId = d.UniqueId\n";

            if (instanceRules.Any())
            {
                if (asCte)
                {
                    sb.AppendFormat("{0} as ", queryAlias);
                }

                sb.AppendFormat("(\n{0}\n", dataQuery);

                Rule? rulesIncl =
                    instanceRules.FirstOrDefault(r => r.IsExcluded == false && r.Conditions.Any(x => x.IsGuidReference()));

                Rule? rulesExcl =
                    instanceRules.FirstOrDefault(r => r.IsExcluded && r.Conditions.Any(x => x.IsGuidReference()));

                if (rulesIncl is not null)
                {
                    sb.Append(joinFilter)
                        .AppendLine(InstanceFilterExpressionHelper.JoinClause(rulesIncl.Conditions.Where(x => x.IsGuidReference()), primaryColumnCatalog.IsMergedModel));
                }

                if (rulesExcl is not null)
                {
                    sb.AppendLine("EXCEPT\n")
                        .AppendLine(dataQuery)
                        .Append(joinFilter)
                        .AppendLine(InstanceFilterExpressionHelper.JoinClause(rulesExcl.Conditions.Where(x => x.IsGuidReference()), primaryColumnCatalog.IsMergedModel));
                }

                sb.AppendLine("\n)");
                if (asCte)
                    sb.Append(",");
            }

            return sb.ToString();
        }

        public static string MergeInstanceSetsSql(Query query, IModelVersionColumnCatalog columnCatalog, bool instanceSetExcluded, bool isExcluded, Guid instanceSetGuid)
        {
            return $@"
{Declaration}
DECLARE @instances as Instances; --Table Type

INSERT INTO @instances 
{GetInstancesSql(query, columnCatalog, true)}

IF EXISTS (SELECT * FROM dbo.InstanceSet WHERE [Guid] = '{instanceSetGuid}')
    BEGIN
		{string.Format(MergeCall, instanceSetGuid, instanceSetExcluded ? 1 : 0, isExcluded ? 1 : 0)}
	END
    ELSE
    BEGIN 
        DECLARE @newSet TABLE([Guid] uniqueidentifier, [Id] int)		
		DECLARE @newInstanceSetId int
		
		INSERT INTO dbo.InstanceSet (ModelId, IsExcluded)
		OUTPUT Inserted.[Guid], Inserted.Id into @newSet
		VALUES({columnCatalog.ModelId}, {(isExcluded ? 1 : 0)})

		SELECT @newInstanceSetGuid = [Guid], @newInstanceSetId = Id 
		FROM @newSet 

		INSERT INTO dbo.Instance		
		SELECT @newInstanceSetId, SourceId, ISNULL(SourceDocumentId,0)
		  FROM @instances

        SELECT @instanceCount = count(*) from @instances
		SELECT @newInstanceSetGuid as [Guid], @instanceCount as [Count]
    END
";
        }

        public static string MergeInstanceRuleSql(InstanceRule instanceRule, string whereClause, bool @add = true)
        {
            var isExcluded = @add ? instanceRule.IsExcluded : !instanceRule.IsExcluded;
            return $@"
{Declaration}
DECLARE @instances as Instances; --Table Type

INSERT INTO @instances 
SELECT x.*
FROM (SELECT NULL AS SourceDocumentId) AS dummy
CROSS APPLY
(
  SELECT
    SourceId,
    SourceDocumentId AS SourceDocumentId
  FROM [ModelVersion{instanceRule.VersionId}].Data 
{whereClause}
) AS x;

{string.Format(MergeCall, instanceRule.Guid, instanceRule.IsExcluded ? 1 : 0, isExcluded ? 1 : 0)}
";
        }

        public static string GetInstancesSql(Query query, IModelVersionColumnCatalog columnCatalog, bool withSelect)
        {
            var sb = new StringBuilder()
                     .AppendFormat("{0}D.SourceId", withSelect ? "SELECT " : string.Empty)
                     .AppendLine(columnCatalog.IsMergedModel && columnCatalog.DataMetadata.ContainsKey("SourceDocumentId") ? ",D.SourceDocumentId" : ", 0 as SourceDocumentId");
            // An EditQuery takes the edit-specific where clause, and any other Query takes the
            // specific-tables clause aliased to D.
            var whereClause = query is EditQuery q ?
                                  GetWhereClauseForEdit(q, columnCatalog, false) :
                                  GetSpecificTablesWhereClause(query, columnCatalog, "D");
            sb.AppendLine()
              .AppendFormat($"FROM [{columnCatalog.Schema}].[Data] as D")
              .AppendLine()
              .AppendFormat($"INNER JOIN [{columnCatalog.Schema}].Quantity as Q ON Q.PK = D.PK")
              .AppendLine()
              .AppendLine("INNER JOIN dbo.Category as C ON D.CategoryId = C.Id")
              .Append(GetAssembleCodeJoin(query, columnCatalog, "D."))
              .Append(GetInstancesSetJoinSql(query, columnCatalog, "sel", "D"))
              .AppendFormat("WHERE D.IsType = 0 {0}", string.IsNullOrWhiteSpace(whereClause) ? string.Empty : " AND " + whereClause)
              .AppendLine();
            // The ghost filters are appended after the WHERE line. depth starts at 0 because this
            // statement is not nested inside another one.
            var depth = 0;
            VisitGhostFilters(columnCatalog, sb, ref depth, query.TurnOffCurtainWallGhostFilter, false, true, false);

            return sb.ToString();
        }

        public static string CreateInstanceSetSql(Query query, IModelVersionColumnCatalog columnCatalog, bool isExcluded)
        {
            var sb = new StringBuilder(@"
DECLARE @setId int, @instanceCount int
DECLARE @setTable table (Id int, [Guid] [uniqueidentifier])

INSERT INTO dbo.InstanceSet (ModelId, IsExcluded)
OUTPUT Inserted.ID, Inserted.[Guid] into @setTable");
            sb.AppendFormat(@"
VALUES ({0}, {1})

SELECT @setId = Id FROM @setTable

INSERT INTO dbo.Instance
SELECT @setId,
{2}", columnCatalog.ModelId, isExcluded ? 1 : 0, GetInstancesSql(query, columnCatalog, false));

            // Takes the Value of each non-GUID condition as a string. A value that is not a string
            // becomes null.
            var refRules = query.InstanceRules(columnCatalog, false).SelectMany(r => r.Conditions.Where(c => !c.IsGuidReference())).Select(c => c.Value as string);

            // Only for DefaultAssembleIdProvider, each value is parsed as a long and written back.
            // For example, "12" and "34" give "VALUES (12), (34)". A null or non-integer value
            // throws before any SQL is returned. UNION adds these ids to the query rows with
            // SourceDocumentId 0 and removes duplicates between the two sources.
            if(columnCatalog.UniqueIdProvider is DefaultAssembleIdProvider && refRules.Any())
            {
                var uniqueIds = string.Join(", ", refRules.Select(c => $" ({long.Parse(c!, NumberStyles.Integer, CultureInfo.InvariantCulture).ToString(CultureInfo.InvariantCulture)})"));
                sb.AppendFormat("\nUNION\n SELECT @setId as SetId, x.SourceId, 0 as SourceDocumentId FROM ( VALUES {0} ) as x(SourceId)", uniqueIds);
            }

            sb.AppendLine();

            // The count is read back from dbo.Instance, so it includes the literal ids and
            // reflects the UNION de-duplication.
            sb.AppendLine(@"
SELECT @instanceCount = count(*) from dbo.Instance where InstanceSetId = @setId
SELECT top 1 [Guid], @instanceCount as Count from @setTable
");
            return sb.ToString();
        }

        public static string GetInstanceRuleIntersectionSql(Query query, IModelVersionColumnCatalog columnCatalog, InstanceRule instanceRule)
        {
            var sb = new StringBuilder(@"
DECLARE @setId int, @setGuid uniqueidentifier,  @instanceCount int, @deleteRule bit
DECLARE @setTable table (Id int, [Guid] [uniqueidentifier])
DECLARE @instanceTVP AS dbo.Instances
DECLARE @fromRulesTVP as dbo.Instances
")
                .AppendFormat(@"
INSERT INTO @fromRulesTVP (SourceId, SourceDocumentId) 
{0}


INSERT INTO @instanceTVP (SourceId, SourceDocumentId) 
SELECT SourceId, SourceDocumentId 
FROM @fromRulesTVP

INTERSECT

SELECT i.SourceId, i.SourceDocumentId FROM dbo.Instance i 
INNER JOIN dbo.InstanceSet s on s.Id = i.InstanceSetId 
WHERE s.[Guid] = '{1}' 

SET @setGuid = NULL
SET @deleteRule = 0
SELECT @instanceCount = Count(*) FROM @instanceTVP 

IF @instanceCount = (SELECT Count(*) FROM @fromRulesTVP)
    SET @deleteRule = 1

IF @instanceCount != 0 AND @deleteRule = 0
BEGIN
    INSERT INTO dbo.InstanceSet (ModelId)
    OUTPUT Inserted.ID, Inserted.[Guid] into @setTable
    VALUES ({2})
    
    SELECT @setId = Id, @setGuid = [Guid] FROM @setTable 
    
     INSERT INTO dbo.Instance (InstanceSetId, SourceId, SourceDocumentId)
     SELECT @setId, SourceId, SourceDocumentId 
     FROM @instanceTVP

END

SELECT @setGuid as [Guid], @instanceCount as Count, @deleteRule as DeleteRule
", GetInstancesSql(query, columnCatalog, true), instanceRule.Guid, columnCatalog.ModelId);


            return sb.ToString();
        }

        /// <summary>
        /// If any query asks for temp tables, the whole batch uses them. The per-version aggregates
        /// then run as separate statements before the WITH, and each #details table is truncated
        /// and dropped after the final select. Otherwise the aggregates are joined with commas into
        /// the CTE list. isects INTERSECTs every version's details, so only rows identical in all
        /// versions are returned.
        /// </summary>
        public static string GetFederatedMutablePropertiesSql(Dictionary<ModelVersion, EditQuery> queries, FederatedColumnCatalog federatedColumnCatalog)
        {
            var useTempTables = queries.Any(q => q.Value.UseTempTables);

            var sb = new StringBuilder();
            EnterComment(sb);

            var selects = new List<string>();
            var aggQueries = new List<string>();
            var dropTables = new List<string>();
            foreach (var (modelVersion, editQuery) in queries)
            {
                var mvColumnCatalog = federatedColumnCatalog.GetColumnCatalog(modelVersion);

                selects.Add($"select * from {(useTempTables ? "#" : string.Empty)}details{mvColumnCatalog.ModelVersionId}");
                aggQueries.Add(VisitMutableProperties(editQuery, mvColumnCatalog));
                if (useTempTables)
                {
                    dropTables.Add(
                        $"TRUNCATE TABLE #details{mvColumnCatalog.ModelVersionId};");
                    dropTables.Add($"DROP TABLE #details{mvColumnCatalog.ModelVersionId};");
                }
            }

            if (useTempTables)
            {
                sb.AppendLine(aggQueries.StringJoin($"{Environment.NewLine}"));
                // The leading semicolon ends the statement before it, which T-SQL requires before
                // WITH.
                sb.AppendLine(";with");

            }
            else
            {
                sb.AppendLine(";with");
                sb.AppendLine(aggQueries.StringJoin($",{Environment.NewLine}"));
                // This comma separates the last aggregate CTE from isects.
                sb.Append(",");
            }

            sb.AppendLine("isects as (");
            sb.AppendFormat("{0}", selects.StringJoin($"{Environment.NewLine}INTERSECT{Environment.NewLine}"));
            sb.AppendLine(")");
            sb.AppendLine("SELECT * from isects");
            sb.AppendLine();

            if (useTempTables)
            {
                sb.AppendLine(dropTables.StringJoin(Environment.NewLine));
            }
            ExitComment(sb);
            return sb.ToString();
        }

        /// <summary>
        /// Each version's VisitMutableValues output is appended with a comma after it, so alld
        /// follows directly. alld UNIONs the versions by position in a fixed order: Count,
        /// InstanceId, SourceDocumentId, UnitCost, total cost, filtered extra columns,
        /// TakeoffQuantity. The final SELECT has no GROUP BY, so all rows collapse into one
        /// aggregate row.
        /// </summary>
        public static string GetFederatedObjectValuesSql(Dictionary<ModelVersion, EditQuery> queries, FederatedColumnCatalog columnCatalog, IList<string> columns)
        {
            var selects = new List<string>();
            // Lowercased names that each version's select already lists explicitly, so the
            // caller's columns list does not add them twice.
            var alreadyIncluded = new[] { "count", "unitcost", "takeoffquantity", TotalCostPropertyName.ToLowerInvariant() };

            var sb = new StringBuilder();
            EnterComment(sb);

            // Pre-sizes the builder. For example, 3 queries reserve 32000 + 3 × 8000 = 56000
            // characters.
            sb.EnsureCapacity(32000 + queries.Count * 8000);

            sb.AppendLine(";with");
            foreach (var (modelVersion, editQuery) in queries)
            {
                var mvColumnCatalog = columnCatalog.GetColumnCatalog(modelVersion);
                // A version without SourceDocumentId uses its negated version id; version 12 gives
                // -12. An extra column is kept only if it is CategoryName, is ColorOverrides when
                // the version has instance colors, or appears in that version's metadata.
                var innerSelect = $"select [Count], InstanceId," +
                                  $"{(mvColumnCatalog.DataMetadata.ContainsKey("SourceDocumentId") ? " SourceDocumentId," : "-" + mvColumnCatalog.ModelVersionId.ToString() + " as SourceDocumentId,")} UnitCost, {TotalCostPropertyName}, {(columns.Any() ? columns.Where(x =>
                                        !alreadyIncluded.Contains(x.ToLowerInvariant()) &&
                                        (x == "CategoryName" || (x == "ColorOverrides" && mvColumnCatalog.HasInstanceColors) || mvColumnCatalog.MetadataDictionary.ContainsKey(x))
                                   ).Select(x => $"[{x}]").StringJoin(", ") + "," : string.Empty)} TakeoffQuantity from cte{mvColumnCatalog.ModelVersionId}";

                selects.Add(innerSelect);

                // this section needs to be a compound select. Union vs Union All begins to get complicated when we have many databases, and many rows per datbase
                sb.Append(VisitMutableValues(editQuery, mvColumnCatalog, columns));
                sb.Append(",");
            }

            sb.AppendLine("alld as (");
            sb.AppendFormat("{0}", selects.StringJoin($"{Environment.NewLine}UNION{Environment.NewLine}"));
            sb.AppendLine(")").AppendLine();

            sb.AppendLine("SELECT").AppendLine("Sum(Count) as Count, Max(InstanceId) as InstanceId,");
            if (columnCatalog.DataMetadata.ContainsKey("SourceDocumentId"))
            {
                // Null and 0 compare as equal here. If all rows share one SourceDocumentId that
                // value is returned; otherwise int.MinValue marks mixed values.
                sb.AppendFormat("CASE WHEN Max(COALESCE([SourceDocumentId],0)) = Min(COALESCE([SourceDocumentId],0)) THEN Max([SourceDocumentId]) ELSE {0} END as [SourceDocumentId],", int.MinValue).AppendLine();
            }

            if (columns.Contains("ColorOverrides") && columnCatalog.HasInstanceColors)
            {
                // A null color counts as '000,000,000'. If the colors differ, the literal
                // '<MultipleValues>' is returned instead.
                sb.AppendLine("[ColorOverrides] = CASE WHEN MAX(COALESCE(ColorOverrides, '000,000,000')) = MIN(COALESCE(ColorOverrides, '000,000,000')) THEN max(ColorOverrides) ELSE '<MultipleValues>' END,");
            }

            sb.AppendLine(GetUnitCostAggregated())
              .AppendLine(GetTotalCostAggregated(string.Empty, string.Empty));
            if (columns.Any())
            {
                // GetGroupAdditionalColumn can return several expressions for one column. The
                // leading comma is added only when at least one expression is produced.
                var additionalColumns = string.Join(", ", columns.Where(x => !alreadyIncluded.Contains(x.ToLowerInvariant()))
                                                                 .SelectMany(x => GetGroupAdditionalColumn(x, columnCatalog, string.Empty)));
                if (!string.IsNullOrWhiteSpace(additionalColumns))
                    sb.AppendFormat(",{0}", additionalColumns);
            }

            sb.AppendLine()
              .AppendLine(GetTakeoffQuantity())
              .AppendLine()
              .AppendLine("FROM alld");
            sb.AppendLine();
            ExitComment(sb);
            return sb.ToString();
        }

        /// <summary>
        /// Wraps each version's distinct property values in a values{id} CTE that ends in "),", so
        /// isects follows directly. isects UNIONs the versions, so a row appears once even when
        /// several versions return it.
        /// </summary>
        public static string GetFederatedPropertyValuesSql(Dictionary<ModelVersion, EditQuery> queries, FederatedColumnCatalog columnCatalog, IList<string> columns)
        {
            var selects = new List<string>();

            var sb = new StringBuilder();
            EnterComment(sb);

            sb.AppendLine(";with");
            foreach (var (modelVersion, editQuery) in queries)
            {
                var mvColumnCatalog = columnCatalog.GetColumnCatalog(modelVersion);
                var innerSelect =
                    $"select * from values{mvColumnCatalog.ModelVersionId}";

                selects.Add(innerSelect);

                // this section needs to be a compound select. Union vs Union All begins to get complicated when we have many databases, and many rows per datbase
                sb.AppendFormat("values{0} as (", mvColumnCatalog.ModelVersionId);

                sb.Append(VisitDistinctPropertyValues(modelVersion, mvColumnCatalog, columns, editQuery.TurnOffCurtainWallGhostFilter));

                sb.Append("),");
            }

            sb.AppendLine("isects as (");
            sb.AppendFormat("{0}", selects.StringJoin($"{Environment.NewLine}UNION{Environment.NewLine}"));
            sb.AppendLine(")");
            sb.AppendLine("SELECT * from isects");
            ExitComment(sb);
            return sb.ToString();
        }
    }
}
