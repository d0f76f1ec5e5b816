/*
 * Builds SQL text that limits data rows to particular instances. WhereClause gives an EXISTS or
 * NOT EXISTS test against one named instance set, and JoinClause gives an instance join plus an
 * OR'd WHERE list from a set of conditions. Guid strings have their single quotes doubled before
 * being embedded, and numeric source ids are parsed as long and written back out in the invariant
 * culture. With the merged flag set, both methods also match on source document id.
 */
namespace Assemble.Domain.Entities.Takeoff
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Linq;
    using Assemble.Common.Extensions;
    using Assemble.Domain.BusinessObjects;
    using Assemble.Domain.Interfaces;

    public static class InstanceFilterExpressionHelper
    {
        public static string JoinClause(IEnumerable<Condition> conditions, bool isMerged)
        {
            // Guid references form the true group and plain source ids the false group, so there
            // are at most two groups and the instance join is appended at most once.
            var groups = conditions.GroupBy(c => c.IsGuidReference());
            var conditionsParts = new List<string>();
            var join = @"
INNER JOIN dbo.Instance i on d.IsType = 0 AND i.SourceId = d.SourceId
";

            if (isMerged)
            {
                join += " AND ISNULL(i.SourceDocumentId,0) = ISNULL(d.SourceDocumentId,0)\n";
            }

            var result = string.Empty;
            foreach (var part in groups)
            {
                if (part.Key)
                {
                    result += join;
                    conditionsParts.Add(
                        $"\ni.InstanceSetId in (SELECT Id FROM dbo.InstanceSet WHERE [Guid] in ({string.Join(", ", part.Select(x => $"'{Convert.ToString((object)x.Value)?.Replace("'", "''")}'"))}))");
                }
                else
                {
                    // long.Parse throws on any value that is not an integer string, so one bad id
                    // fails the whole clause.
                    conditionsParts.Add(
                        $"\nd.IsType = 0 AND d.SourceId in ({part.Select(x => long.Parse(Convert.ToString((object)x.Value, CultureInfo.InvariantCulture), NumberStyles.Integer, CultureInfo.InvariantCulture).ToString(CultureInfo.InvariantCulture)).StringJoin(", ")})");
                }
            }

            result += "\nWHERE";
            // Each group becomes one predicate, joined with OR. For example, one guid group and
            // one id group give two OR'd predicates after WHERE.
            result += conditionsParts.StringJoin(" OR \n");
            return result;
        }

        /// <summary>
        /// alias is placed directly before the column names, so it must carry its own trailing dot,
        /// as in the default "D.".
        /// </summary>
        public static string WhereClause(string guid, bool exclude, bool isMerged, string alias = "D.")
        {
            var result =
                $"{(exclude ? "NOT" : string.Empty)} EXISTS (SELECT 1 FROM dbo.Instance i inner join dbo.InstanceSet s on i.InstanceSetId = s.Id WHERE s.[Guid] = '{guid?.Replace("'", "''")}' AND i.SourceId = {alias}SourceId \n";
            if (isMerged)
            {
                // Both documents are wrapped in ISNULL, so a null document on both sides counts as
                // equal.
                result += $" AND ISNULL(i.SourceDocumentId,0) = ISNULL({alias}SourceDocumentId,0) ";
            }

            result += ")";

            return result;
        }
    }
}
