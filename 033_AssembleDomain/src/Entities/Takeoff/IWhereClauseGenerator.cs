using System.Collections.Generic;

namespace Assemble.Domain.Entities.Takeoff
{
    /// <summary>
    /// Where clause generator interface
    /// </summary>
    public interface IWhereClauseGenerator
    {
        /// <summary>
        /// Plain where clause. Used by query strategies 
        /// joining primarily to assemble_meta.diagramviewobjects
        /// </summary>
        string WhereClause { get; }

        /// <summary>
        /// Where clause with dvo alias. Used by query strategies 
        /// joining primarily to various commonobjectassetypes
        /// </summary>
        string WhereClauseWithAlias { get; }

        /// <summary>
        /// Where clause with prefix. Used by query strategies 
        /// joining to primarily to diagramviewobjects in
        /// multiple revision information
        /// </summary>
        string WhereClauseWithPrefix { get; }

        /// <summary>
        /// Where clause with prefix. Used by query strategies 
        /// joining to primarily to diagramviewobjects in
        /// multiple revision information
        /// </summary>
        string WhereClauseWithPrefixExcludeInstanceSet { get; }

        /// <summary>
        /// Where clause column names.
        /// </summary>
        IEnumerable<string> ColumnNames { get; }
    }
}
