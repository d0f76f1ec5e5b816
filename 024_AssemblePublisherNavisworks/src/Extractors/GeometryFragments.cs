using Object = Autodesk.Navisworks.Api.Interop.ComApi.InwOaFragment3;

namespace Assemble.Publisher.Navisworks.Extractors;

/// <summary>
/// Used to track geometry indicies and the referenced geometry.
/// </summary>
public class GeometryFragments
{
    /// <summary>
    /// The id of the geometry.
    /// </summary>
    public ulong GeometryId { get; set; }

    /// <summary>
    /// The combined geometry of all fragments of a given id.
    /// Only child nodes with a null id will be combined.
    /// </summary>
    public Object Fragment { get; set; }
}
