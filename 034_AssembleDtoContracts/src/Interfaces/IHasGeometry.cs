/*
 * Writes an object's geometry into a GeometryBuilder at a settable mesh detail.
 */
using Assemble.Public.Data.Geometry;

namespace Assemble.Dto.Contracts.Interfaces;

public interface IHasGeometry
{
    void ExtractGeometry(GeometryBuilder geometryBuilder, bool visibilityOverride);
    MeshDetail meshDetail { get; set; }
}
