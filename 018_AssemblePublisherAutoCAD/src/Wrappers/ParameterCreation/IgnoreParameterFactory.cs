using System.ComponentModel;
using Assemble.Domain.Interfaces;
using Assemble.Publisher.AutoCAD.Wrappers.UnitCreation;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace Assemble.Publisher.AutoCAD.Wrappers.ParameterCreation;

/// <summary>
/// Claims the properties it matches and creates nothing for them, so no later creator publishes them.
/// </summary>
public abstract class IgnoreParameterFactory : IParameterCreator
{
  public abstract bool CanCreate(object obj, PropertyDescriptor propertyDescriptor = null);

  public IEnumerable<IParameter> Create(object obj, IUnitCreator unitCreator, PropertyDescriptor propertyDescriptor = null, string? propertyName = null)
  {
    return Enumerable.Empty<IParameter>();
  }
}

/// <summary>
/// Skips properties whose Category attribute names an ignored group.
/// </summary>
public class IgnoreCategoryAttributeParameterFactory : IgnoreParameterFactory
{
  public ICollection<string> IgnoredCategories { get; set; } = new List<string> { "3D Visualization" };

  public override bool CanCreate(object obj, PropertyDescriptor propertyDescriptor = null)
  {
    return propertyDescriptor?.Attributes[typeof(CategoryAttribute)] is CategoryAttribute category
           && IgnoredCategories.Contains(category.Category);
  }
}

/// <summary>
/// Skips geometry and handle-like values that mean nothing as a parameter.
/// </summary>
public class IgnoreTypeParameterFactory : IgnoreParameterFactory
{
  public ICollection<Type> IgnoredTypes { get; set; } = new List<Type>
  {
    typeof(IntPtr), typeof(Matrix3d), typeof(Point3d), typeof(Point2d), typeof(Vector3d), typeof(Extents3d), typeof(Extents3d?)
  };

  public override bool CanCreate(object obj, PropertyDescriptor propertyDescriptor = null)
  {
    return IgnoredTypes.Contains(WrapperUtilities.GetObjectType(obj, propertyDescriptor));
  }
}

/// <summary>
/// Skips properties by name: links back to the host, the drawing or the object's own ids.
/// </summary>
public class IgnorePropertyNameParameterFactory : IgnoreParameterFactory
{
  public ICollection<string> IgnoredNames { get; set; } = new List<string>
  {
    "AcadObject", "Application", "Database", "Document", "ObjectId", "ObjectID", "ObjectID32", "OwnerId", "OwnerID", "OwnerID32", "UnmanagedObject", "Bounds", "GeometricExtents"
  };

  public override bool CanCreate(object obj, PropertyDescriptor propertyDescriptor = null)
  {
    return propertyDescriptor != null && IgnoredNames.Contains(propertyDescriptor.Name);
  }
}
