/*
 * One changed item: its ids, a type name, and a map from keys to lists of UpdateValue. During
 * serialization a non-empty Updates map moves into CompressedObjectData. After deserialization a
 * non-empty byte array is inflated back into Updates.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Assemble.Common.Dto.Utility;

namespace Assemble.Dto.Contracts
{
    [Serializable]
    [DataContract]
    public class UpdateItem
    {
        public UpdateItem()
        {
            Updates = new Dictionary<string, List<UpdateValue>>();
        }

        [DataMember]
        public string UniqueId { get; set; }

        [DataMember]
        public long SourceId { get; set; }

        [DataMember]
        public Dictionary<string, List<UpdateValue>> Updates { get; set; }

        [DataMember]
        public string TypeName { get; set; }

        [DataMember]
        byte[] CompressedObjectData { get; set; }


        [OnSerializing]
        void OnSerializing(StreamingContext context)
        {
            if (Updates != null && Updates.Count > 0)
            {
                CompressedObjectData = ObjectCopier.DeflateObject(Updates);
                // An empty map replaces the original, so the Updates member is still written but
                // carries nothing the bytes already hold.
                Updates = new Dictionary<string, List<UpdateValue>>();
            }
        }

        [OnDeserialized]
        void OnDeserialized(StreamingContext context)
        {
            if (CompressedObjectData != null && CompressedObjectData.Length > 0)
            {
                Updates = ObjectCopier.InflateObject<Dictionary<string, List<UpdateValue>>>(CompressedObjectData);
                CompressedObjectData = null;
            }
        }
    }
}
