/*
 * Receives triangle callbacks from the Navisworks COM primitive generator and adds each triangle
 * to a MeshBuilder as float vectors, first transforming it by GeometryTransform when that matrix
 * is not identity. MeshBuilder must be set before the generator starts calling back. Lines, points
 * and snap points are ignored.
 */
using System;
using System.Windows.Media.Media3D;
using Assemble.Public.Data.Geometry;
using Autodesk.Navisworks.Api;
using Autodesk.Navisworks.Api.Interop.ComApi;
using NLog;

namespace Assemble.Publisher.Navisworks;

class CallBackListener : InwSimplePrimitivesCB
{
    static readonly Logger Logger = LogManager.GetCurrentClassLogger();

    public MeshBuilder MeshBuilder { get; set; }

    public Matrix3D GeometryTransform { get; set; }

    public double Scale { get; set; }
    public double OffsetX { get; set; }
    public double OffsetY { get; set; }
    public double OffsetZ { get; set; }

    public void Triangle(InwSimpleVertex v1, InwSimpleVertex v2, InwSimpleVertex v3)
    {
        try
        {
            var p1 = v1.ToPoint3D();
            var p2 = v2.ToPoint3D();
            var p3 = v3.ToPoint3D();

            // Identity transforms are skipped, which saves three matrix multiplications per
            // triangle.
            if (!GeometryTransform.IsIdentity)
            {
                p1 = GeometryTransform.Transform(p1);
                p2 = GeometryTransform.Transform(p2);
                p3 = GeometryTransform.Transform(p3);
            }

            // Coordinates are narrowed from double to float here. Any exception is caught below,
            // including one from a null MeshBuilder, and only that triangle is dropped.
            MeshBuilder.AddTriangle(
                new System.Numerics.Vector3((float)p1.X, (float)p1.Y, (float)p1.Z),
                new System.Numerics.Vector3((float)p2.X, (float)p2.Y, (float)p2.Z),
                new System.Numerics.Vector3((float)p3.X, (float)p3.Y, (float)p3.Z)
            );
        }
        catch (Exception)
        {
        }
    }

    public void Line(InwSimpleVertex v1, InwSimpleVertex v2)
    {
        // not implemented
    }

    public void Point(InwSimpleVertex v1)
    {
        // not implemented
    }

    public void SnapPoint(InwSimpleVertex v1)
    {
        // not implemented
    }
}
