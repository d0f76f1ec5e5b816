/*
 * Holds an alignment as a translation array and a rotation vector.
 */
using System.Numerics;

namespace Assemble.Domain.Entities;

public class Alignment
{
    public double[] Translation { get; set; }

    public Vector3 Rotation { get; set; }
}
