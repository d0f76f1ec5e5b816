namespace Assemble.Domain.Entities.Sync
{
    /// <summary>
    /// Sync from view options
    /// </summary>
    public enum SyncFromViewType
    {
        /// <summary>
        /// Columns is 0 and is the value of an unset field.
        /// </summary>
        Columns,
        Everything,
        TypesOnly
    }
}
