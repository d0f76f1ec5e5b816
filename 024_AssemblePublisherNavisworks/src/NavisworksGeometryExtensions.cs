/*
 * Converts Navisworks COM and .NET API values into WPF and System.Numerics types, selects which
 * model items contribute triangle geometry, and derives a colour material from an item's geometry.
 * The vertex and matrix converters serve the triangle callback path, and the item selectors decide
 * which ModelItems get exported. The selectors differ in depth: the whole subtree, direct children
 * only, or children plus one level under composite children. They also differ in whether line or
 * text primitives disqualify an item. Material maps the active colour and transparency into byte
 * RGBA.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Media.Media3D;
using Autodesk.Navisworks.Api;
using InwNaviswork = Autodesk.Navisworks.Api.Interop.ComApi;
using Point3D = System.Windows.Media.Media3D.Point3D;
using Transform3D = Autodesk.Navisworks.Api.Transform3D;
using Material = Assemble.Public.Data.Geometry.Material;
using Color = Assemble.Public.Data.Geometry.Color;
namespace Assemble.Publisher.Navisworks;

public static class NavisworksGeometryExtensions
{
    /// <summary>
    /// COM vertex coordinates arrive as an array whose elements 1 to 3 hold X, Y and Z, so the
    /// indices start at 1, not 0.
    /// </summary>
    public static Point3D ToPoint3D(this InwNaviswork.InwSimpleVertex v)
    {
        var vertex = (Array)v.coord;

        return new Point3D
        {
            X = Convert.ToDouble(vertex.GetValue(1)),
            Y = Convert.ToDouble(vertex.GetValue(2)),
            Z = Convert.ToDouble(vertex.GetValue(3))
        };
    }

    /// <summary>
    /// Copies the sixteen COM matrix values row by row, reading indices 1 to 16, into a WPF
    /// Matrix3D. The cast to double requires each array element to be a boxed double.
    /// </summary>
    public static Matrix3D ToMatrix3D(this InwNaviswork.InwLTransform3f3 transform)
    {
        var values = (Array)transform.Matrix;

        return new Matrix3D(
            (double)values.GetValue( 1), (double)values.GetValue( 2), (double)values.GetValue( 3), (double)values.GetValue( 4),
            (double)values.GetValue( 5), (double)values.GetValue( 6), (double)values.GetValue( 7), (double)values.GetValue( 8),
            (double)values.GetValue( 9), (double)values.GetValue(10), (double)values.GetValue(11), (double)values.GetValue(12),
            (double)values.GetValue(13), (double)values.GetValue(14), (double)values.GetValue(15), (double)values.GetValue(16)
        );
    }

    /// <summary>
    /// Puts the 3x3 linear part in the upper-left block and the translation in the bottom row,
    /// where WPF's row-vector convention keeps OffsetX, OffsetY and OffsetZ. For example, a pure
    /// translation of (5, 0, 2) gives an identity block with 5, 0, 2, 1 as the last row.
    /// </summary>
    public static Matrix3D ToMatrix3D(this Transform3D transform)
    {
        var l = transform.Linear;
        var t = transform.Translation;

        return new Matrix3D(
            l.Get(0, 0), l.Get(0, 1), l.Get(0, 2), 0,
            l.Get(1, 0), l.Get(1, 1), l.Get(1, 2), 0,
            l.Get(2, 0), l.Get(2, 1), l.Get(2, 2), 0,
            t.X, t.Y, t.Z, 1
        );
    }

    /// <summary>
    /// Both types use the row-vector layout, so elements are copied position for position, with the
    /// offsets landing in M41 to M43. Every value is narrowed to float.
    /// </summary>
    public static System.Numerics.Matrix4x4 ToMatrix4x4(this Matrix3D matrix)
    {
        return new System.Numerics.Matrix4x4(
            (float)matrix.M11, (float)matrix.M12, (float)matrix.M13, (float)matrix.M14,
            (float)matrix.M21, (float)matrix.M22, (float)matrix.M23, (float)matrix.M24,
            (float)matrix.M31, (float)matrix.M32, (float)matrix.M33, (float)matrix.M34,
            (float)matrix.OffsetX, (float)matrix.OffsetY, (float)matrix.OffsetZ, (float)matrix.M44
        );
    }

    #region Item

    /// <summary>
    /// Any stops at the first match because the Where filter is evaluated lazily.
    /// </summary>
    public static bool HasGeometry3D(this ModelItem modelItem) => modelItem.GetGeometry3D().Any();
    public static bool HasGeometry3DChildrenOnly(this ModelItem modelItem) => modelItem.GetGeometry3DChildrenOnly().Any();
    /// <summary>
    /// Checks only the item itself and, unlike the filters below, does not look at the parent's
    /// visibility.
    /// </summary>
    public static bool HasGeometry3DSelf(this ModelItem modelItem) =>
        modelItem.Geometry != null &&
        !modelItem.IsHidden &&
        modelItem.Geometry.PrimitiveTypes.HasFlag(PrimitiveTypes.Triangles) &&
        modelItem.Geometry.PrimitiveCount > 0;

    /// <summary>
    /// Returns a lazy query over the item and all its descendants, which is re-evaluated each time
    /// it is enumerated.
    /// </summary>
    public static IEnumerable<ModelItem> GetGeometry3DSelf(this ModelItem modelItem)
    {
        return modelItem.DescendantsAndSelf.Where(
            (mi) =>
            {
                if (mi.Geometry == null || mi.IsHidden)
                    return false;

                // Only the direct parent's hidden flag is checked, not those of further ancestors.
                if (mi.Parent != null && mi.Parent.IsHidden)
                    return false;

                // The mask test requires the Triangles flag, but other primitive flags may be set
                // alongside it.
                if ((mi.Geometry.PrimitiveTypes & PrimitiveTypes.Triangles) != PrimitiveTypes.Triangles)
                    return false;

                return (mi.Geometry.PrimitiveCount > 0);
            }
        );
    }

    public static IEnumerable<ModelItem> GetGeometry3D(this ModelItem modelItem)
    {
        return modelItem.DescendantsAndSelf.Where(
            (mi) =>
            {
                if (mi.Geometry == null || mi.IsHidden)
                    return false;

                if (mi.Parent != null && mi.Parent.IsHidden)
                    return false;

                if ((mi.Geometry.PrimitiveTypes & PrimitiveTypes.Triangles) != PrimitiveTypes.Triangles)
                    return false;

                return (mi.Geometry.PrimitiveCount > 0);
            }
        );
    }

    /// <summary>
    /// Collects direct children that carry triangles and no line or text primitives. It then adds
    /// the children of each composite child under a looser rule that does not exclude lines or
    /// text. The result is an eager list with direct children first, then grandchildren grouped per
    /// composite child. A composite child with its own qualifying geometry can appear alongside its
    /// children.
    /// </summary>
    public static IEnumerable<ModelItem> GetGeometry3DChildrenOnly(this ModelItem modelItem)
    {
        var geometries1 = modelItem.Children
            .Where((mi) =>
            {
                if (mi.Geometry == null || mi.IsHidden)
                    return false;

                if ((mi.Geometry.PrimitiveTypes & PrimitiveTypes.Triangles) != PrimitiveTypes.Triangles)
                    return false;

                if ((mi.Geometry.PrimitiveTypes & PrimitiveTypes.Lines) == PrimitiveTypes.Lines)
                    return false;

                if ((mi.Geometry.PrimitiveTypes & PrimitiveTypes.Text) == PrimitiveTypes.Text)
                    return false;

                return (mi.Geometry.PrimitiveCount > 0);
            })
            .ToList();

        // Only one level under composite children is searched, so deeper items are not reached.
        foreach (var groupMi in modelItem.Children.Where(x => x.IsComposite))
        {
            var geometries2 = groupMi.Children
                .Where((mi) =>
                {
                    if (mi.Geometry == null || mi.IsHidden)
                        return false;

                    if ((mi.Geometry.PrimitiveTypes & PrimitiveTypes.Triangles) != PrimitiveTypes.Triangles)
                        return false;

                    return (mi.Geometry.PrimitiveCount > 0);
                })
                .ToList();

            geometries1.AddRange(geometries2);
        }

        return geometries1;
    }

    /// <summary>
    /// Same shape as GetGeometry3DChildrenOnly, except a direct child is kept only when its class
    /// display name, lower-cased with the invariant culture, is contained in GeometryItemsToSkip.
    /// Grandchildren under composite children are not filtered by class name.
    /// </summary>
    public static IEnumerable<ModelItem> GetAutoCadGeometry3DChildrenOnly(this ModelItem modelItem)
    {
        var geometries1 = modelItem.Children
            .Where((mi) =>
            {
                if (mi.Geometry == null)
                    return false;

                if (!Extractors.AutoCadSourceFile.GeometryItemsToSkip.Contains(mi.ClassDisplayName.ToLowerInvariant()))
                    return false;

                if (mi.IsHidden)
                    return false;

                if ((mi.Geometry.PrimitiveTypes & PrimitiveTypes.Triangles) != PrimitiveTypes.Triangles)
                    return false;

                if ((mi.Geometry.PrimitiveTypes & PrimitiveTypes.Lines) == PrimitiveTypes.Lines)
                    return false;

                if ((mi.Geometry.PrimitiveTypes & PrimitiveTypes.Text) == PrimitiveTypes.Text)
                    return false;

                return (mi.Geometry.PrimitiveCount > 0);
            })
            .ToList();

        foreach (var groupMi in modelItem.Children.Where(x => x.IsComposite))
        {
            var geometries2 = groupMi.Children
                .Where((mi) =>
                {
                    if (mi.Geometry == null || mi.IsHidden)
                        return false;

                    if ((mi.Geometry.PrimitiveTypes & PrimitiveTypes.Triangles) != PrimitiveTypes.Triangles)
                        return false;

                    return (mi.Geometry.PrimitiveCount > 0);
                })
                .ToList();

            geometries1.AddRange(geometries2);
        }

        return geometries1;
    }

    /// <summary>
    /// Works like GetGeometry3DChildrenOnly but without the line and text exclusions, so direct
    /// children with mixed primitive types are kept.
    /// </summary>
    public static IEnumerable<ModelItem> GetGeometry3DFromBlock(this ModelItem modelItem)
    {
        var geometries1 = modelItem.Children
            .Where((mi) =>
            {
                if (mi.Geometry == null || mi.IsHidden)
                    return false;

                if ((mi.Geometry.PrimitiveTypes & PrimitiveTypes.Triangles) != PrimitiveTypes.Triangles)
                    return false;

                return (mi.Geometry.PrimitiveCount > 0);
            })
            .ToList();

        foreach (var groupMi in modelItem.Children.Where(x => x.IsComposite))
        {
            var geometries2 = groupMi.Children
                .Where((mi) =>
                {
                    if (mi.Geometry == null || mi.IsHidden)
                        return false;

                    if ((mi.Geometry.PrimitiveTypes & PrimitiveTypes.Triangles) != PrimitiveTypes.Triangles)
                        return false;

                    return (mi.Geometry.PrimitiveCount > 0);
                })
                .ToList();

            geometries1.AddRange(geometries2);
        }

        return geometries1;
    }

    #endregion

    #region Geometry

    /// <summary>
    /// A null geometry yields false rather than throwing, because the null test short-circuits the
    /// other checks.
    /// </summary>
    public static bool HasTriangles(this ModelGeometry geometry)
    {
        return
            geometry != null
            &&
            (geometry.PrimitiveCount > 0)
            &&
            ((geometry.PrimitiveTypes & PrimitiveTypes.Triangles) == PrimitiveTypes.Triangles);
    }

    /// <summary>
    /// Builds a colour-only material from the geometry's active colour channels and active
    /// transparency, using GetColorValue and GetAlpha for the mappings.
    /// </summary>
    public static Material Material(this ModelGeometry geometry)
    {
        return new Material()
        {
            Color = new Color(
                GetColorValue(geometry.ActiveColor.R),
                GetColorValue(geometry.ActiveColor.G),
                GetColorValue(geometry.ActiveColor.B),
                GetAlpha(geometry.ActiveTransparency)
            )
        };
    }

    /// <summary>
    /// Scales a channel in the 0 to 1 range by 256 and clamps at 255, so 0.5 gives 128 and 1.0
    /// gives 256, clamped to 255. A negative input makes Convert.ToByte throw OverflowException.
    /// </summary>
    static byte GetColorValue(double colorValue)
    {
        return Convert.ToByte(Math.Min((int)(colorValue * 256), 255));
    }
    /// <summary>
    /// Inverts transparency into opacity: 0 gives 255, 1 gives 0, and 0.5 gives 127.5, which the
    /// byte cast truncates to 127.
    /// </summary>
    static byte GetAlpha(double transparency)
    {
        return Convert.ToByte((byte)(255 - (transparency * 255)));
    }

    #endregion
}
