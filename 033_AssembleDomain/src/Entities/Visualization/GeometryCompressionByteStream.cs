/*
 * Wraps geometry bytes with a fixed 52-byte header: an int64 byte size, six float extents, int32
 * vertex and index counts and 12 material bytes. AddHeaderBytes prepends that header and
 * FromBinary splits it off again, passing the rest through as the body. Whether the body is the
 * new format is not in the header, so callers of FromBinary must supply it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;

namespace Assemble.Domain.Entities.Visualization
{
    public class GeometryCompressionByteStream : CompressionByteStream
    {
        private readonly long _byteSize;
        private readonly Extents _extents;
        
        [Obsolete]
        private readonly Material _material;

        private readonly int _vertexCount;
        private readonly int _indexCount;

        public long ByteSize => _byteSize;
        public Extents Extents => _extents;

        [Obsolete]
        public Material Material => _material;

        // negative value flags the new format
        public int VertexCount => IsNewFormat ? -_vertexCount : _vertexCount;
        
        public int IndexCount => _indexCount;

        public long? SymbolId { get; set; }

        public IEnumerable<float> Transform { get; set; }

        public bool IsNewFormat { get; }

        public GeometryCompressionByteStream(byte[] bytes, bool isCompressed, long byteSize, Extents extents, int vertexCount, int indexCount, Material material = null, bool isNewFormat = false) : base(bytes, isCompressed)
        {
            _byteSize = byteSize;
            _extents = extents;
            // A missing material becomes a default one, so AddHeaderBytes always has material
            // bytes to write.
            _material = material ?? new Material();
            _vertexCount = vertexCount;
            _indexCount = indexCount;

            IsNewFormat = isNewFormat;
        }

        /// <summary>
        /// Does nothing when Bytes is null; otherwise it prepends, so each call adds another
        /// header. The raw vertex count is written rather than VertexCount, so the header never
        /// carries the negative new-format flag.
        /// </summary>
        public void AddHeaderBytes()
        {
            if (Bytes != null)
            {
                var headerBytes = new List<byte>();

                headerBytes.AddRange(BitConverter.GetBytes(ByteSize));

                // Below 20 bytes the extents are written as six zero floats, keeping the header at
                // 52 bytes.
                if (ByteSize < 20)
                {
                    for (var i = 0; i < 6; i++)
                        headerBytes.AddRange(BitConverter.GetBytes((float)0));
                }
                else
                {
                    headerBytes.AddRange(BitConverter.GetBytes(Extents.MinVector.X));
                    headerBytes.AddRange(BitConverter.GetBytes(Extents.MinVector.Y));
                    headerBytes.AddRange(BitConverter.GetBytes(Extents.MinVector.Z));
                    headerBytes.AddRange(BitConverter.GetBytes(Extents.MaxVector.X));
                    headerBytes.AddRange(BitConverter.GetBytes(Extents.MaxVector.Y));
                    headerBytes.AddRange(BitConverter.GetBytes(Extents.MaxVector.Z));
                }

                headerBytes.AddRange(BitConverter.GetBytes(_vertexCount));
                headerBytes.AddRange(BitConverter.GetBytes(_indexCount));
                headerBytes.AddRange(_material.ToBinary().Bytes);

                Bytes = headerBytes.Concat(Bytes).ToArray();
            }
        }

        public static GeometryCompressionByteStream FromBinary(IEnumerable<byte> bytes, bool isCompressed, bool isNewFormat)
        {
            // Null input gives an empty stream with zero counts and default extents instead of
            // throwing.
            if(bytes == null)
                return new GeometryCompressionByteStream(null, isCompressed, 0, new Extents(), 0, 0);
            
            var list = bytes as IList<byte> ?? bytes.ToList();

            // Offsets follow AddHeaderBytes: size at 0, minimum corner at 8, maximum at 20, counts
            // at 32 and 36, material from 40; input under 52 bytes makes these reads throw.
            var headerBytes = list.Take(52).ToArray();
            var readOnlyGeometryBytes = list.Skip(52);

            var byteSize = BitConverter.ToInt64(headerBytes, 0);

            var extents = new Extents
            {
                MinVector = new Vector3(BitConverter.ToSingle(headerBytes, 8), BitConverter.ToSingle(headerBytes, 12), BitConverter.ToSingle(headerBytes, 16)),
                MaxVector = new Vector3(BitConverter.ToSingle(headerBytes, 20), BitConverter.ToSingle(headerBytes, 24), BitConverter.ToSingle(headerBytes, 28))
            };

            var vertexCount = BitConverter.ToInt32(headerBytes, 32);
            var indexCount = BitConverter.ToInt32(headerBytes, 36);
            var material = Assemble.Domain.Entities.Visualization.Material.FromBinary(headerBytes.Skip(40));

            var geo = new GeometryCompressionByteStream(readOnlyGeometryBytes.ToArray(), isCompressed, byteSize, extents, vertexCount, indexCount, material, isNewFormat);

            return geo;
        }
    }
}
