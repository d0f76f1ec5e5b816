/*
 * Update payload whose QueryInfo and DataItemLists travel only as compressed byte arrays.
 * OnSerializing packs each non-null property into its backing store through ObjectCopier and
 * clears the property. OnDeserialized unpacks the stores and clears them. Only the two byte fields
 * are data members, so the properties are never written directly.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Assemble.Common.Dto.Utility;

namespace Assemble.Dto.Contracts
{
    [Serializable]
    [DataContract]
    public class UpdateDto
    {
        [DataMember()]
        private byte[] _compressedQueryInfoBackingStore;

        [DataMember()]
        private byte[] _compressedDataItemListsBackingStore;
        
        public UpdateDto()
        {
        }

        [OnSerializing]
        private void OnSerializing(StreamingContext context)
        {
            //Compress the QueryInfo
            if (QueryInfo != null)
            {
                _compressedQueryInfoBackingStore = ObjectCopier.DeflateObject(QueryInfo);
                // Clearing leaves the sending instance holding only bytes. A second serialization
                // sends the same stored bytes again, because the cleared property is skipped.
                QueryInfo = null;
            }

            //Compress the DataItemLists
            if (DataItemLists != null)
            {
                _compressedDataItemListsBackingStore = ObjectCopier.DeflateObject(DataItemLists);
                DataItemLists = null;
            }
        }

        [OnDeserialized]
        private void OnDeserialized(StreamingContext context)
        {
            //Decompress the QueryInfo
            if (_compressedQueryInfoBackingStore != null)
            {
                // Each store is inflated into the same type that OnSerializing deflated.
                QueryInfo = ObjectCopier.InflateObject<UpdateQueryInfo>(_compressedQueryInfoBackingStore);
                _compressedQueryInfoBackingStore = null;
            }

            //Decompress the DataItemLists
            if (_compressedDataItemListsBackingStore != null)
            {
                DataItemLists = ObjectCopier.InflateObject<List<UpdateItemList>>(_compressedDataItemListsBackingStore);
                _compressedDataItemListsBackingStore = null;
            }
        }


        public UpdateQueryInfo QueryInfo
        {
            get;
            set;
        }

        public List<UpdateItemList> DataItemLists
        {
            get;
            set;
        }
    }
}
