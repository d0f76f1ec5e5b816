/*
 * Stores a deprecated RGBA color with an id and packs it into 12 bytes. MaterialEqualityComparer
 * gives value equality over the id and all four channels, and MaterialLookup uses it to number
 * distinct materials.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using Assemble.Domain.Interfaces;
using Assemble.Domain.Core;

namespace Assemble.Domain.Entities.Visualization
{
    /// <summary>
    /// Represents an RGB s-24bit color with alpha, depreciated.
    /// </summary>
    [Serializable]
    [DataContract]
    [Obsolete]
    public class Material : EntityObject, IBinaryConvertable
    {
        [DataMember]
        public virtual byte Red { get; set; }

        [DataMember]
        public virtual byte Green { get; set; }

        [DataMember]
        public virtual byte Blue { get; set; }

        /// <summary>
        /// Alias of Transparency; only Transparency is a data member, so the value is serialized
        /// once.
        /// </summary>
        public virtual int Alpha
        {
            get => Transparency;
            set => Transparency = value;
        }

        [DataMember]
        public int Transparency { get; set; }

        /// <summary>
        /// Writes Id, Alpha as an int32, then red, green, blue and a zero pad byte. FromBinary
        /// reads Id as an int32 at 0 and Alpha at 4, so the two match only when Id takes four
        /// bytes.
        /// </summary>
        public IByteStream ToBinary()
        {
            var bytes = new List<byte>();
            bytes.AddRange(BitConverter.GetBytes(Id));
            bytes.AddRange(BitConverter.GetBytes(Alpha));
            bytes.Add(Red);
            bytes.Add(Green);
            bytes.Add(Blue);
            bytes.Add(0);

            return new CompressionByteStream(bytes.ToArray(), false);
        }

        public static Material FromBinary(IEnumerable<byte> bytes)
        {
            var material = new Material();
            var array = bytes.ToArray();
            material.Id = BitConverter.ToInt32(array, 0);
            material.Alpha = BitConverter.ToInt32(array, 4);
            material.Red = array[8];
            material.Green = array[9];
            material.Blue = array[10];

            return material;
        }
    }

    [Obsolete]
    public class MaterialEqualityComparer : IEqualityComparer<Material>
    {
        /// <summary>
        /// Both arguments must be non-null, since their fields are read unchecked.
        /// </summary>
        public bool Equals(Material x, Material y)
        {
            return x.Red == y.Red && x.Green == y.Green && x.Blue == y.Blue && x.Alpha == y.Alpha && x.Id == y.Id;
        }

        public int GetHashCode(Material obj)
        {
            return ($"{obj.Id}, {obj.Red}, {obj.Green}, {obj.Blue}, {obj.Alpha}").GetHashCode();
        }
    }

    [Obsolete]
    public class MaterialLookup : Dictionary<Material, int>
    {
        public MaterialLookup() : base(new MaterialEqualityComparer())
        {
        }

        /// <summary>
        /// Numbers materials from 1 in order of first appearance and skips any equal to one
        /// present, so A, B and a copy of A give A 1 and B 2.
        /// </summary>
        public void AddMaterials(IEnumerable<Material> materials)
        {
            foreach (var m in materials)
            {
                if (ContainsKey(m) == false)
                {
                    this[m] = Count + 1;
                }
            }
        }
    }
}
