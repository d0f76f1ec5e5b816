/*
 * Carries one category's upload package across a data contract. Geometry is not a data member
 * itself: OnSerializing packs it with GeometryWriter into the private GeometryData bytes, and
 * OnDeserialized rebuilds the list with GeometryReader and then drops the bytes, so senders and
 * receivers only ever use Geometry.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using Assemble.Public.Data.Geometry;

namespace Assemble.Dto.Contracts
{
    /// <summary>
    /// One upload package of a category: its objects keyed by source id, geometry and attachments.
    /// </summary>
    [Serializable]
    [DataContract]
    public class CategoryDto
    {
        [DataMember]
        public ApplicationCategory Name { get; set; }

        [DataMember]
        public Dictionary<long, ObjectDto> Objects { get; set; }

        [DataMember]
        public List<AttachmentDto> Attachments { get; set; }

        /// <summary>
        /// Sent as GeometryData, in the layout of GeometryWriter.
        /// </summary>
        public List<GeometryDefinition> Geometry { get; set; }

        /// <summary>
        /// Private, so callers only see Geometry; it holds the packed bytes between OnSerializing
        /// on the sender and OnDeserialized on the receiver.
        /// </summary>
        [DataMember]
        private byte[] GeometryData { get; set; }

        [DataMember]
        public int ModelVersionId { get; set; }

        [DataMember]
        public Guid ModelVersionGuid { get; set; }

        [DataMember]
        public bool UseMultipartUpload { get; set; }

        [OnSerializing]
        private void OnSerializing(StreamingContext context)
        {
            // With no geometry nothing is packed, so the receiver gets no bytes and leaves
            // Geometry null.
            if (Geometry == null) return;
            using var stream = new MemoryStream();
            GeometryWriter.WriteAll(stream, Geometry);
            GeometryData = stream.ToArray();
        }

        [OnDeserialized]
        private void OnDeserialized(StreamingContext context)
        {
            if (GeometryData != null) Geometry = GeometryReader.ReadAll(new MemoryStream(GeometryData));
            // Cleared once Geometry is rebuilt, so the packed copy is not kept next to the list.
            GeometryData = null;
        }
    }

    [Serializable]
    [DataContract]
    public class ObjectDto
    {
        /// <summary>
        /// ByteSize counts two bytes per character of key, name and value text, e.g. key "Mark",
        /// name "Mark" and value "C-1" give 2 × (4 + 4 + 3) = 22.
        /// </summary>
        [DataMember]
        public Dictionary<string, ParameterDto> ParameterDtos { get; set; }

        [DataMember]
        public bool IsType { get; set; }

        [DataMember]
        public bool IsNullType { get; set; }

        /// <summary>
        /// Approximate size of the parameters in bytes, used to split a category into upload chunks.
        /// </summary>
        public long ByteSize => ParameterDtos?.Sum(p => 2L * (p.Key.Length + (p.Value?.Name?.Length ?? 0) + (p.Value?.Value?.ToString().Length ?? 0))) ?? 0;
    }

    [Serializable]
    [DataContract]
    public class AttachmentDto
    {
        [DataMember]
        public string Name { get; set; }

        [DataMember]
        public byte[] Data { get; set; }
    }
}
