/*
 * Represents a filter for a single instance set, identified by guid. It passes the guid, the
 * exclude flag and the merged flag to InstanceFilterExpressionHelper.WhereClause for all SQL text,
 * then parenthesizes what comes back.
 */
namespace Assemble.Domain.Entities.Takeoff
{
    using Assemble.Common.Extensions;
    using Assemble.Domain.Interfaces;

    public class InstanceFilterExpression : IGenerateFilterExpression
    {
        private readonly string _guid;
        private readonly bool _exclude;
        private readonly bool _isMerged;

        public InstanceFilterExpression(string guid, bool exclude, bool isMerged)
        {
            _guid = guid;
            _exclude = exclude;
            _isMerged = isMerged;
        }

        /// <summary>
        /// The empty alias leaves SourceId unqualified. The prefixed form below uses the helper's
        /// default alias instead.
        /// </summary>
        public string FilterExpression => InstanceFilterExpressionHelper.WhereClause(_guid, _exclude, _isMerged, "").Parenthesize();

        public string FilterExpressionWithPrefixes => InstanceFilterExpressionHelper.WhereClause(_guid, _exclude, _isMerged).Parenthesize();

        public string FilterExpressionWithAlias => FilterExpressionWithPrefixes;

        public bool HasEqualityOperation => true;
    }
}
