/*
 * Describes an update query: model version, minimum fetch size, sync settings in SyncInfo, and
 * per-category UpdateQueryInfoItem entries. SyncType, SyncFromViewType and TakeoffViewId store
 * nothing here. They read and write straight through SyncInfo and travel only inside it.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Assemble.Common.Dto.Utility;
using Assemble.Domain.Entities.Sync;

namespace Assemble.Dto.Contracts
{
    [Serializable]
    [DataContract]
    public class UpdateQueryInfo
    {
        public UpdateQueryInfo()
        {
            this.UpdateQueryInfoItems = new List<UpdateQueryInfoItem>();
            // These defaults apply only to constructed instances. A deserialized instance takes
            // MinFetchSize and SyncInfo from the data.
            this.MinFetchSize = 1000;
            this.SyncInfo = new SyncInfo();
        }

        [DataMember]
        public SyncInfo SyncInfo
        {
            get;
            set;
        }
        /// <summary>
        /// Each pass-through needs a non-null SyncInfo. After SyncInfo is set to null, these
        /// accessors throw NullReferenceException.
        /// </summary>
        public SyncType SyncType
        {
            get {
                return this.SyncInfo.SyncType;
            }
            set
            {
                this.SyncInfo.SyncType = value;
            }
        }
        public SyncFromViewType SyncFromViewType
        {
            get
            {
                return this.SyncInfo.SyncFromViewType;
            }
            set
            {
                this.SyncInfo.SyncFromViewType = value;
            }
        }
        public int TakeoffViewId
        {
            get
            {
                return this.SyncInfo.TakeoffViewId;
            }
            set
            {
                this.SyncInfo.TakeoffViewId = value;
            }
        }

        [DataMember]
        public int ModelVersionId
        {
            get;
            set;
        }

        [DataMember]
        public List<UpdateQueryInfoItem> UpdateQueryInfoItems
        {
            get;
            set;
        }

        [DataMember]
        public int MinFetchSize
        {
            get;
            set;
        }
    }

    /// <summary>
    /// Per-category query state: category id and name, completion and split flags, Skip and Take
    /// values, and MutableValueCount. Nothing in this type reads them.
    /// </summary>
    [Serializable]
    [DataContract]
    public class UpdateQueryInfoItem
    {
        [DataMember]
        public int CategoryId
        {
            get;
            set;
        }

        [DataMember()]
        public string CategoryName
        {
            get;
            set;
        }
        
        [DataMember]
        public bool IsComplete
        {
            get;
            set;
        }

        [DataMember]
        public bool CategorySplit
        {
            get;
            set;
        }

        [DataMember]
        public int Skip
        {
            get;
            set;
        }

        [DataMember]
        public int Take
        {
            get;
            set;
        }

        [DataMember]
        public int MutableValueCount
        {
            get;
            set;
        }
    }
}
