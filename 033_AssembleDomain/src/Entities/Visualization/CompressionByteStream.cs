/*
 * Byte buffer that records whether its contents are compressed. Compress and Decompress call
 * CompressionHelper only when the state must change, so repeated calls do nothing.
 * EntityCompressionByteStream adds source, category, material, vertex count and source document
 * identifiers to the buffer.
 */
using Assemble.Domain.Interfaces;
using Assemble.Domain.Utility;

namespace Assemble.Domain.Entities.Visualization
{
    public class CompressionByteStream : IByteStream
    {
        /// <summary>
        /// Assigning Bytes directly does not update IsCompressed, so the caller must keep the two
        /// consistent.
        /// </summary>
        public byte[] Bytes { get; set; }
        public bool IsCompressed { get; private set; }

        public CompressionByteStream(byte[] bytes, bool isCompressed)
        {
            Bytes = bytes;
            IsCompressed = isCompressed;
        }

        public void Compress()
        {
            if (IsCompressed)
            {
                return;
            }
            // Bytes is replaced before the flag is set, so if compression throws, the stream keeps
            // its old bytes and stays uncompressed.
            Bytes = CompressionHelper.Compress(Bytes);
            IsCompressed = true;
        }
        public void Decompress()
        {
            if (!IsCompressed)
            {
                return;
            }
            Bytes = CompressionHelper.Decompress(Bytes);
            IsCompressed = false;
        }
        /// <summary>
        /// Reports the length of the current buffer, compressed or not, and throws if Bytes is
        /// null.
        /// </summary>
        public int Count { get { return Bytes.Length; } }
    }

    public class EntityCompressionByteStream : CompressionByteStream
    {
        public long SourceId { get; set; }
        public string CategoryName { get; set; }
        public int MaterialId { get; set; }
        public int VertexCount { get; set; }
        public long SourceDocumentId { get; set; }

        /// <summary>
        /// Material id, vertex count and source document id default to 0 when omitted.
        /// </summary>
        public EntityCompressionByteStream(long sourceId, string categoryName, byte[] bytes, bool isCompressed,
            int materialId = 0, int vertexCount = 0, long sourceDocumentId = 0)
            : base(bytes, isCompressed)
        {
            SourceId = sourceId;
            CategoryName = categoryName;
            MaterialId = materialId;
            VertexCount = vertexCount;
            SourceDocumentId = sourceDocumentId;
        }
    }
}
