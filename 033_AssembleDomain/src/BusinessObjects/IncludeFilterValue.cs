namespace Assemble.Domain.BusinessObjects
{
    /// <summary>
    /// The allowable 'include' filter settings for indexes and units of work.
    /// <para>Corresponds to <see cref="SettingsForIndexing.IncludeOrphaned"/>.</para>
    /// <para>Corresponds to <see cref="SettingsForIndexing.IncludeDistant"/>.</para>
    /// </summary>
    public enum IncludeFilterValue
    {
        /// <summary>
        /// None is 0 and is the value of an unset field; Full is 2.
        /// </summary>
        None,

        Partial,

        Full
    }
}
