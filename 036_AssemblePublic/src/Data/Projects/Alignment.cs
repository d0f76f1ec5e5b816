/*
 * Holds a three-element Translation array, which the constructor allocates zeroed, and a Vector3
 * Rotation.
 */
using System.Numerics;

namespace Assemble.Public.Data.Projects
{
    public class Alignment
    {
        public Alignment()
        {
            Translation = new double[3];
        }

        public double[] Translation { get; set; }

        public Vector3 Rotation { get; set; }
    }
}
