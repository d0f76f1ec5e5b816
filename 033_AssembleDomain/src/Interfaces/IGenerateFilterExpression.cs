/*
 * Exposes one filter expression in three string forms: plain, with prefixes and with an alias. It
 * also reports whether an equality operation is present.
 */
namespace Assemble.Domain.Interfaces
{
    public interface IGenerateFilterExpression
    {
        string FilterExpression { get; }
        string FilterExpressionWithPrefixes { get; }
        string FilterExpressionWithAlias { get; }

        bool HasEqualityOperation { get; }
    }
}
