/*
 * Holds a mesh as one vertex array plus faces that each own a flat list of triangle indices, and
 * converts it to and from bytes. ToBinary flattens every face's triangles into one list,
 * delta-encodes it with EncodeIndices, and writes vertices, indices, a per-triangle face map and
 * per-face RGBA bytes, padding to four bytes between blocks. FromBinary reverses this after
 * decompressing and rebuilds one face per face id found in the map. The leading int32 gives the
 * length of the vertex and index blocks, which RemoveFacesFromStream uses to cut off the face
 * data.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using Assemble.Domain.Interfaces;
using Assemble.Domain.Utility;
using Microsoft.Extensions.Logging;
using Assemble.Public.Logging;

namespace Assemble.Domain.Entities.Visualization
{
    public class Geometry : IGeometry, IBinaryConvertable, IReportsByteSize
    {
        private static readonly Microsoft.Extensions.Logging.ILogger Logger = LoggerFactoryWrapper.GetCurrentClassLogger();
        private readonly List<IFace> _faces;
        
        protected IFace _currentFace;
        
        private Extents _extents;

        private long _byteSize;

        public long Id { get; set; }

        public long? SymbolId { get; set; }

        public string CategoryName { get; set; }
        
        /// <summary>
        /// Private setter: only the copy constructor and FromBinary fill it, so a
        /// default-constructed instance has null Vertices and VertexCount or ToBinary then throw.
        /// </summary>
        public Vector3[] Vertices { get; private set; }

        public List<float> Transform { get; set; }

        public List<IFace> Faces => _faces ?? new List<IFace>();

        /// <summary>
        /// Gets the spatial extents of the geometry.
        /// </summary>
        public Extents Extents
        {
            get => _extents ?? new Extents();
            set => _extents = value;
        }

        public long ByteSize => _byteSize;

        public int VertexCount => Vertices.Length;
        public int IndexCount => 0;
        
        /// <summary>
        ///     This value is retailed for backwards compatibility.  No longer using face material for splitting faces so that
        ///     it doesn't break with providing this taskPointParameter.
        /// </summary>
        [Obsolete]
        public Material Material { get; set; }

        /// <summary>
        /// Gets an enumerable collection of all the indices of the vertices.
        /// </summary>
        public IEnumerable<int> Indices => _faces.SelectMany(x => x.Indices);

        public Geometry()
        {
            _faces = new List<IFace>();
            _extents = new Extents();
        }

        /// <summary>
        /// Copies the vertex array and the material into new objects but adds the source's face
        /// instances themselves, so later edits to a face show in both; Id, CategoryName, SymbolId
        /// and Transform keep their defaults.
        /// </summary>
        public Geometry(IGeometry copyGeometry) : this()
        {
            Vertices = new Vector3[copyGeometry.Vertices.Length];
            copyGeometry.Vertices.CopyTo(Vertices, 0);

            foreach (var copyFace in copyGeometry.Faces) Faces.Add(copyFace);

            Extents.MinVector = copyGeometry.Extents.MinVector;
            Extents.MaxVector = copyGeometry.Extents.MaxVector;

            if (copyGeometry.Material != null)
            {
                Material = new Material
                {
                    Red = copyGeometry.Material.Red,
                    Green = copyGeometry.Material.Green,
                    Blue = copyGeometry.Material.Blue,
                    Alpha = copyGeometry.Material.Alpha,
                    Id = copyGeometry.Material.Id
                };
            }
        }

        /// <summary>
        /// Starts an empty face and makes it current; a face's position in the list is the face id
        /// ToBinary writes for its triangles.
        /// </summary>
        public void AddFace()
        {
            _currentFace = new Face();
            _faces.Add(_currentFace);
        }

        [Obsolete]
        public void AddFace(Material material)
        {
            _currentFace = new Face { Material = material };
            _faces.Add(_currentFace);
        }

        /// <summary>
        /// Makes the first face whose material matches all four channels current and returns true;
        /// faces without a material are skipped, and on no match the current face is left as it
        /// was.
        /// </summary>
        [Obsolete("Face materials are obsolete.")]
        public bool SetCurrentFace(byte red, byte green, byte blue, int alpha)
        {
            foreach (var face in Faces)
            {
                if (face.Material == null) continue;
                if (face.Material.Red != red || face.Material.Green != green ||
                    face.Material.Blue != blue || face.Material.Alpha != alpha) continue;
                _currentFace = face;
                return true;
            }

            return false;
        }
        
        /// <exception cref="NotSupportedException"></exception>
        [Obsolete("LEGACY GEOMETRY FORMAT. THIS WILL NOW PERFORM HORRIBLY.  TALK TO SAM FOR EXPLANATION, BUT IN SHORT, DON'T CREATE NEW INSTANCES OF THIS TYPE")]
        public void AddTriangle(Vector3 p1, Vector3 p2, Vector3 p3)
        {
            throw new NotSupportedException("PLEASE GOD, NO MORE LEGACY GEOMETRY");
        }

        /// <summary>
        /// Writes a uint count, then per index the uint difference between a running counter and
        /// the index; the counter starts at 0 and steps up only when an index equals it. For
        /// 0,1,2,0,2,3 the deltas are 0,0,0,3,1,0. An index above the counter wraps: counter 0 and
        /// index 5 give 4294967291, which DecodeIndices reads back as -5.
        /// </summary>
        public static List<byte> EncodeIndices(ICollection<int> indices)
        {
            var bytes = new List<byte>();
            
            bytes.AddRange(BitConverter.GetBytes(Convert.ToUInt32(indices.Count)));
            
            uint i = 0;
            foreach (var index in indices)
            {
                var delta = i - (uint)index;
                bytes.AddRange(BitConverter.GetBytes(delta));
                
                if (index == i)
                    i++;
            }
            
            AlignBytes(bytes);
            
            return bytes;
        }
        
        /// <summary>
        /// Reverses EncodeIndices from offset and leaves offset past the block, rounded up to a
        /// multiple of four; the counter steps up on a zero delta, where the encoder stepped, so
        /// deltas 0,0,0,3,1,0 give back 0,1,2,0,2,3.
        /// </summary>
        public static List<int> DecodeIndices(byte[] bytes, ref int offset)
        {
            var indices = new List<int>();
            var size = BitConverter.ToUInt32(bytes, offset);
            offset += 4;

            int i = 0;
            for (int idx = 0; idx < size; idx++)
            {
                var delta = BitConverter.ToInt32(bytes, offset);
                offset += 4;
                
                indices.Add(i - delta);
                
                if (delta == 0)
                    i++;
            }
            
            var remainder = offset % 4;
            if (remainder > 0)
                offset += (4 - remainder);
            
            return indices;
        }
        
        /// <summary>
        /// Deltas come from DecodeUtf8ToUShort, which advances offset itself, and the subtraction
        /// is done in ushort, so results wrap modulo 65536 and never exceed 65535.
        /// </summary>
        public static List<int> DecodeLegacyIndices(byte[] bytes, ref int offset)
        {
            var indices = new List<int>();
            var size = BitConverter.ToUInt32(bytes, offset);
            offset += 4;

            ushort i = 0;
            for (int idx = 0; idx < size; idx++)
            {
                var delta = bytes.DecodeUtf8ToUShort(ref offset);
                var result = (ushort)(i - delta);
                
                indices.Add(result);
                
                if (delta == 0)
                    i++;
            }
            
            var remainder = offset % 4;
            if (remainder > 0)
                offset += (4 - remainder);
            
            return indices;
        }

        public IByteStream ToBinary()
        {
            return ToBinary(true);
        }

        /// <summary>
        /// Layout: int32 length, uint vertex count, three floats per vertex, encoded indices, uint
        /// triangle count with one int32 face id per triangle, padding, uint byte count with four
        /// RGBA bytes per face, padding.
        /// </summary>
        public IByteStream ToBinary(bool compress)
        {
            List<int> faceTriangleMap = new List<int>();
            var faceMaterialMap = new List<byte>();

            List<byte> bytes = new List<byte>();

            int vertexCount = Vertices.Length;
            
            //triangle, index
            List<int> indices = new List<int>();

            if (Faces.Count > 65535)
            {
                Logger.LogWarning("Geometry for element {0}, has too many faces, {1}.  Some faces will not be serialized.", Id, Faces.Count);
            }
            
            try
            {
                for (int i = 0; i < Faces.Count; i++)
                {
                    // Faces without a material get four zero bytes so the map stays at four bytes
                    // per face; Convert.ToByte throws on an Alpha outside 0 to 255, which ends in
                    // the catch below.
                    faceMaterialMap.AddRange(Faces[i].Material != null
                        ? new[] { Faces[i].Material.Red, Faces[i].Material.Green, Faces[i].Material.Blue, Convert.ToByte(Faces[i].Material.Alpha) }
                        : new byte[] { 0, 0, 0, 0 });

                    // Integer division drops indices that do not make a full triangle: seven
                    // indices give two triangles and the last is not written.
                    var triangles = Faces[i].Indices.Count / 3;
                    for (int j = 0; j < triangles; j++)
                    {
                        indices.Add(Faces[i].Indices[j * 3]);
                        indices.Add(Faces[i].Indices[j * 3 + 1]);
                        indices.Add(Faces[i].Indices[j * 3 + 2]);

                        faceTriangleMap.Add(i);
                    }
                }
                
                var encodedIndices = EncodeIndices(indices);

                // Counts the vertex count field, 12 bytes per vertex and the encoded indices, but
                // not itself: 3 vertices and 3 indices give 4 + 36 + 16 = 56.
                bytes.AddRange(BitConverter.GetBytes(
                    4 + 4 * vertexCount * 3 +
                    encodedIndices.Count));
                bytes.AddRange(BitConverter.GetBytes(Convert.ToUInt32(vertexCount)));
                foreach (var vector3 in Vertices)
                {
                    bytes.AddRange(BitConverter.GetBytes(vector3.X));
                    bytes.AddRange(BitConverter.GetBytes(vector3.Y));
                    bytes.AddRange(BitConverter.GetBytes(vector3.Z));
                }

                bytes.AddRange(encodedIndices);
                
                bytes.AddRange(BitConverter.GetBytes(Convert.ToUInt32(faceTriangleMap.Count)));
                foreach (var i in faceTriangleMap)
                    bytes.AddRange(BitConverter.GetBytes(i));

                AlignBytes(bytes); //align to 4 bytes

                bytes.AddRange(BitConverter.GetBytes(Convert.ToUInt32(faceMaterialMap.Count)));
                foreach (var b in faceMaterialMap) bytes.Add(b);

                AlignBytes(bytes); //align to 4 bytes
            }
            catch (Exception ex)
            {
                var errorString = string.Format(
                    "Encountered error converting geometry to binary for instance, '{5}'.  Vertex Count: {0}  Index Count: {1}  faceMaterialMap Size: {2}  triangleFaceMap Size: {3}. \n\n Exception: {4}",
                    vertexCount.ToString("N0"), indices.Count.ToString("N0"), faceMaterialMap.Count.ToString("N0"), faceTriangleMap.Count.ToString("N0"), ex, Id);

                Logger.LogError(errorString);

                // Any failure yields an empty payload instead of a partial one, and a stream is
                // still returned.
                bytes = new List<byte>();
            }

            var byteStream = new EntityCompressionByteStream(Id, CategoryName, bytes.ToArray(), false, 0, 0, 0);
            
            _byteSize = byteStream.Count;

            if (compress) byteStream.Compress();

            return byteStream;
        }

        /// <summary>
        /// Returns the vertex count, vertices and encoded indices, without the length prefix and
        /// everything after the indices; Decompress is called on the passed stream before reading.
        /// </summary>
        public static IEnumerable<byte> RemoveFacesFromStream(CompressionByteStream byteStream)
        {
            byteStream.Decompress();

            var faceOffset = GetOffsetBeforeFaces(byteStream);

            var output = byteStream.Bytes.Skip(4).Take(faceOffset);

            return output;
        }

        public static int GetOffsetBeforeFaces(CompressionByteStream byteStream)
        {
            byteStream.Decompress();

            var array = byteStream.Bytes.Take(4).ToArray();

            return BitConverter.ToInt32(array, 0);
        }

        /// <summary>
        /// Always decompresses first, so input must be compressed. Vertices start at byte 8 and
        /// indices at 8 + 12 × vertexCount; isNewFormat picks four-byte indices and face ids over
        /// the DecodeUtf8ToUShort forms.
        /// </summary>
        public static Geometry FromBinary(byte[] bytes, bool isNewFormat)
        {
            var newBytes = CompressionHelper.Decompress(bytes);

            var output = new Geometry();

            // replace geometry length identifier
            output._byteSize = newBytes.Length;

            // grab the vertex and index size
            var vertexLength = BitConverter.ToUInt32(newBytes, 0);
            var vertexCount = BitConverter.ToUInt32(newBytes, 4);

            // initialize the geometry vertices object
            output.Vertices = new Vector3[vertexCount];

            // build all of the vertices
            for (var i = 0; i < vertexCount; i++)
                output.Vertices[i] = new Vector3(BitConverter.ToSingle(newBytes, 8 + 12 * i),
                    BitConverter.ToSingle(newBytes, 12 + 12 * i), BitConverter.ToSingle(newBytes, 16 + 12 * i));

            // build all of the indices and convert to faces
            var indOffset = 8 + 12 * (int)vertexCount;
            List<int> indices;

            if (isNewFormat)
                indices = DecodeIndices(newBytes, ref indOffset);
            else
                indices = DecodeLegacyIndices(newBytes, ref indOffset);

            var triangleFaceMappingSize = Convert.ToInt32(BitConverter.ToUInt32(newBytes, indOffset));

            indOffset += 4;

            var triangleFaceMapping = new List<Tuple<int, int>>();

            for (var i = 0; i < triangleFaceMappingSize; i++)
            {
                if (isNewFormat)
                {
                    triangleFaceMapping.Add(new Tuple<int, int>(i, BitConverter.ToInt32(newBytes, indOffset)));
                    indOffset += 4;
                }
                else
                {
                    triangleFaceMapping.Add(new Tuple<int, int>(i, Convert.ToInt32(newBytes.DecodeUtf8ToUShort(ref indOffset))));
                }
            }

            // we need to align to four again
            var newRemain = indOffset % 4;
            // Rounds up to a multiple of four to match the padding written after the triangle face
            // map.
            if (newRemain > 0)
                indOffset += 4 - newRemain;

            // get the faces while we are at it
            var faceMaterialByteSize = Convert.ToInt32(BitConverter.ToUInt32(newBytes, Convert.ToInt32(indOffset)));
            indOffset += 4;
            var faceMaterialBytes = new List<int>();

            for (var i = 0; i < faceMaterialByteSize; i++)
                faceMaterialBytes.Add(newBytes[indOffset++]);

            // Groups triangle numbers by face id in order of first appearance; a face with no
            // triangles gets no group and is not rebuilt. A map of 0,0,1 gives face 0 indices 0 to
            // 5 and face 1 indices 6 to 8.
            var facematerialKeyValuePairs = triangleFaceMapping.GroupBy(x => x.Item2).ToList();

            foreach (var fmkvp in facematerialKeyValuePairs)
            {
                var newIndices = new List<int>();

                foreach (var group in fmkvp)
                {
                    for (int j = 0; j < 3; j++)
                    {
                        newIndices.Add(indices[group.Item1 * 3 + j]);
                    }
                }
                
                // Material bytes sit at four per face id, so face 1 reads bytes 4 to 7; every
                // rebuilt face gets a Material, even one written as zeros.
                var index = fmkvp.Key * 4;
                output.Faces.Add(new Face
                {
                    Indices = newIndices, Material = new Material
                    {
                        Red = (byte)faceMaterialBytes[index], Green = (byte)faceMaterialBytes[index + 1],
                        Blue = (byte)faceMaterialBytes[index + 2], Alpha = faceMaterialBytes[index + 3]
                    }
                });
            }

            return output;
        }

        /// <summary>
        /// Pads with zero bytes to the next multiple of four: a count of 10 gains two, a count of
        /// 12 gains none.
        /// </summary>
        private static void AlignBytes(ICollection<byte> bytes)
        {
            var remain = bytes.Count % 4;
            if (remain <= 0) return;
            for (var i = 0; i < 4 - remain; i++)
                bytes.Add(0);
        }
    }
}
