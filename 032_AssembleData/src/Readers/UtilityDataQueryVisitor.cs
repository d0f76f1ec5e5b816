namespace Assemble.Data.Readers;

/// <summary>
/// Fragments of the SQL that <see cref="SqlQueryVisitor"/> writes, for callers that edit it.
/// </summary>
internal static class UtilityDataQueryVisitor
{
    /// <summary>
    /// The group rows of a hierarchy query and the UNION ALL that joins them to the type and instance rows.
    /// </summary>
    internal static readonly string GroupSingleInstancesSql = "select * from groups" + Environment.NewLine + "UNION ALL";
}
