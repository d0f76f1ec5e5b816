using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace Assemble.Publisher.AutoCAD.Wrappers;

/// <summary>
/// Interface for geometry extraction components that can extract geometry from AutoCAD entities
/// </summary>
public interface IAcadGeometryExtractor
{
    /// <summary>
    /// Gets or sets the transform matrix to apply to extracted geometry
    /// </summary>
    Matrix3d Transform { get; set; }
    
    /// <summary>
    /// Extracts geometry for a single AutoCAD entity
    /// </summary>
    /// <param name="entity">The entity to extract geometry for</param>
    /// <param name="xOffset">The X offset to apply</param>
    /// <param name="yOffset">The Y offset to apply</param>
    /// <returns>AcadGeometry representing the entity's geometry, or null if extraction failed</returns>
    AcadGeometry? ExtractGeometryFor(Entity entity, double xOffset, double yOffset);
    
    /// <summary>
    /// Extracts union geometry for multiple AutoCAD entities
    /// </summary>
    /// <param name="entities">The entities to extract geometry for</param>
    /// <param name="xOffset">The X offset to apply</param>
    /// <param name="yOffset">The Y offset to apply</param>
    /// <returns>AcadGeometry representing the union of all entities' geometry, or null if extraction failed</returns>
    AcadGeometry? ExtractGeometryFor(IEnumerable<Entity> entities, double xOffset, double yOffset);
}
