/*
 * Material equality and hashing use only the color, so materials with equal colors act as one key,
 * as when MeshBuilder groups faces by material.
 */
using System;

namespace Assemble.Public.Data.Geometry
{
    public class Material : IEquatable<Material>
    {
        public Color Color { get; set; }

        public bool Equals(Material other)
        {
            return this.Color.Equals(other.Color);
        }

        public override bool Equals(object obj)
        {
            if (obj is Material other) return Equals(other);
            // A non-Material argument falls back to reference equality.
            return base.Equals(obj);
        }

        public override int GetHashCode()
        {
            return Color.GetHashCode();
        }
    }
}
