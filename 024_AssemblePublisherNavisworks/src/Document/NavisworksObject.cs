/*
 * Holds one Navisworks item as a publishable object: identity and parameter data set by whoever
 * creates it, plus a lazily built mesh and a placement transform. Both ExtractGeometry overloads
 * register the mesh with a GeometryBuilder under GeometryId. They pass one factory that builds the
 * definition from the mesh and another that builds the instance from the ids and the transform.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Media.Media3D;
using Assemble.Domain.Interfaces;
using Assemble.Dto.Contracts.Interfaces;
using Assemble.Public.Data.Geometry;
using NLog;

namespace Assemble.Publisher.Navisworks.Document {
  public class NavisworksObject : IObject, IHasParameters, IHasGeometry {
    private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

    public long SourceDocumentId { get; set; }
    public long Id { get; set; }
    public string UniqueId { get; set; }
    public long TypeId { get; set; }
    public string Name { get; set; }
    public bool IsType { get; set; }
    public bool IsNullType { get; set; }
    public bool IsHidden { get; set; }
    public IEnumerable<IParameter> AdditionalParameters => new List<IParameter>();
    public IEnumerable<string> TypeParameterNames { get; set; }
    public double? TopLevelElevation => null;
    public double? BaseLevelElevation => null;
    public IEnumerable<IParameter> Parameters { get; set; }
    public bool NestedInstances { get; set; }

    public long GeometryId { get; set; }
    /// <summary>
    /// Reading Value runs the mesh build the first time. ExtractGeometry forces that build inside
    /// its definition factory.
    /// </summary>
    public Lazy<Mesh> Geometry { get; set; }
    public MeshDetail meshDetail { get; set; }
    /// <summary>
    /// Defaults to identity, so an object whose transform is never set keeps its mesh coordinates
    /// unchanged.
    /// </summary>
    public Matrix3D GeometryTransform { get; set; } = Matrix3D.Identity;
    public void ExtractGeometry(GeometryBuilder geometryBuilder) {
      geometryBuilder.AddInstance(
        (int) GeometryId,
        k => {
          // A null Geometry or a null mesh gives a null definition; because null == 0 is false,
          // that null is returned. A mesh with zero vertices sums to 0 and also returns null. A
          // mesh with at least one vertex returns the definition.
          var definition = Geometry?.Value != null ? new GeometryDefinition() : null;
          definition?.Renderables.Add(Geometry.Value);
          return definition?.Renderables.Cast<Mesh>().Sum(m => m.Vertices.Count) == 0 ? null : definition;
        },
        def => new GeometryInstance() {
          SourceDocumentId = SourceDocumentId,
          SourceId = Id,
          Transform = GeometryTransform.ToMatrix4x4()
        }
      );
    }

    public bool IncludeHiddenParameters { get; set; }

    public void ExtractGeometry(GeometryBuilder geometryBuilder, bool visibilityOverride) {
      geometryBuilder.AddInstance(
        (int) GeometryId,
        k => {
          var definition = Geometry?.Value != null ? new GeometryDefinition() : null;
          definition?.Renderables.Add(Geometry.Value);
          return definition?.Renderables.Cast<Mesh>().Sum(m => m.Vertices.Count) == 0 ? null : definition;
        },
        def => new GeometryInstance() {
          SourceDocumentId = SourceDocumentId,
          SourceId = Id,
          Transform = GeometryTransform.ToMatrix4x4()
        }
      );
    }
  }
}
