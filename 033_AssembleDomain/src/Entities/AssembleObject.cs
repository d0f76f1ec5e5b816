/*
 * Takeoff item of object type that carries an optional alternative name plus its geometry, both as
 * a compressed byte stream and as a mesh.
 */
using System;
using Assemble.Domain.Entities.Takeoff;
using Assemble.Domain.Entities.Visualization;
using Assemble.Public.Data.Geometry;

namespace Assemble.Domain.Entities;

public class AssembleObject : TakeoffBase
{
    public override TakeoffType TakeoffType => TakeoffType.Object;

    /// <summary>
    /// The alternative name wins when it has non-whitespace text. Otherwise a non-null Count value
    /// gives, for example, 12 → "12 instances", and anything else gives an empty string.
    /// </summary>
    public override string AssembleName
    {
        get
        {
            if (string.IsNullOrWhiteSpace(AlternativeAssembleName))
            {
                if (this["Count"] != null && this["Count"].Value != null)
                {
                    return string.Format("{0} instances", this["Count"].Value);
                }
                return string.Empty;
            }
            return AlternativeAssembleName;
        }
    }

    public string AlternativeAssembleName { get; set; }
    public GeometryCompressionByteStream GeometryStream { get; set; }
    public Mesh Geometry { get; set; }
}
