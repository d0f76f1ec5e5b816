namespace Assemble.Domain.Entities.Sync
{
    /// <summary>
    /// Synchronization options - sync to Revit or sync from Revit
    /// </summary>
    public enum SyncType
    {
        /// <summary>
        /// FromView is 0 and is the value of an unset field.
        /// </summary>
        FromView,   
        Everything,
        SyncInfoModel,
        View,
        Model
    }
}
