/*
 * Structure to hold Face data
 * */

using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using Assemble.Domain.Interfaces;

namespace Assemble.Domain.Entities.Visualization
{
    [Serializable]
    [KnownType(typeof(Material))]
    [DataContract]
    public class Face : IFace, IBinaryConvertable
    {
        public Face()
        {
            Indices = new List<int>();
        }

        [DataMember]
        public List<int> Indices { get; set; }
        [DataMember]
        [Obsolete]
        public Material Material { get; set; }

        /// <summary>
        /// Layout is a uint32 count followed by one 4-byte int per index, in the machine byte order
        /// used by BitConverter. The padding below never triggers, since every part is a multiple
        /// of 4 bytes.
        /// </summary>
        public IByteStream ToBinary()
        {
            var byteStream = new List<byte>();
            byteStream.AddRange(BitConverter.GetBytes(Convert.ToUInt32(Indices.Count)));
            foreach (var index in Indices)
            {
                byteStream.AddRange(BitConverter.GetBytes(index));
            }
            // padding to align this entire structure - not particularly needed because no array of faces is sent to the GPU directly, but just to be sure....
            var padding = byteStream.Count % 4;
            if (padding > 0)
            {
                for (var i = 0; i < 4 - padding; i++)
                {
                    byteStream.Add(0);
                }
            }
            return new CompressionByteStream(byteStream.ToArray(), false);
        }

        /// <summary>
        /// Indices are read as 4-byte ints starting at offset 4, matching the layout ToBinary
        /// writes.
        /// </summary>
        public static Face FromBinary(IEnumerable<byte> bytes)
        {
            var face = new Face();
            var byteArray = bytes.ToArray();
            var indicesCount = BitConverter.ToUInt32(byteArray, 0);

            for (var i = 0; i < indicesCount; i++)
            {
                face.Indices.Add(BitConverter.ToInt32(byteArray, 4 + (4 * i)));
            }
            return face;
        }
    }
}
