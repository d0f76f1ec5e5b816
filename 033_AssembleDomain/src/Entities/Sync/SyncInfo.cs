using System.Runtime.Serialization;

namespace Assemble.Domain.Entities.Sync
{
    /// <summary>
    /// Contains information about what to be synce
    /// </summary>
    [DataContract]
    public class SyncInfo
    {
        /// <summary>
        /// Basic CTor
        /// </summary>
        public SyncInfo()
        {
            // Defaults to syncing everything. TakeoffViewName has no DataMember, so it is dropped
            // when the object goes through DataContract serialization.
            this.SyncType = Sync.SyncType.Everything;
        }

        /// <summary>
        /// Gets or sets the sync type.
        /// </summary>
        /// <value>The sync type.</value>
        [DataMember]
        public SyncType SyncType { get; set; }

        /// <summary>
        /// Gets or sets the takeoff view type.
        /// </summary>
        /// <value>The takeoff view type.</value>
        [DataMember]
        public SyncFromViewType SyncFromViewType { get; set; }

        /// <summary>
        /// Gets or sets the takeoff view id of a specific takeoff to be synced to or from.
        /// </summary>
        /// <value>The takeoff view id.</value>
        [DataMember]
        public int TakeoffViewId { get; set; }

        /// <summary>
        /// Gets or sets the takeoff view name.
        /// </summary>
        /// <value>The takeoff view name.</value>
        public string TakeoffViewName { get; set; }
    }
}
