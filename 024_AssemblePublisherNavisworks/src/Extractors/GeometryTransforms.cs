namespace Assemble.Publisher.Navisworks.Extractors;

using System.Windows.Media.Media3D;

/// <summary>
/// Used to track geometry ids and their transforms.
/// </summary>
public class GeometryTransforms
{
    /// <summary>
    /// The id of the geometry.
    /// </summary>
    public ulong GeometryId { get; set; }

    /// <summary>
    /// The transform of the geometry.
    /// </summary>
    public Matrix3D Transform { get; set; }
}
