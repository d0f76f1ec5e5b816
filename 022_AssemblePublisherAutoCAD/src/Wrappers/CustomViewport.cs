using System;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.GraphicsInterface;

namespace Assemble.Publisher.AutoCAD.Wrappers
{
    /// <summary>
    /// A custom "viewport" object delegate, which simply prevents the default Viewport implementation 
    /// from throwing a NotImplemented exception when accessed (ViewportDraw.Viewport).  
    /// All overridden methods are default implementations.
    /// </summary>
    internal class CustomViewport : Viewport
    {
        /// <summary>
        /// Implementation of Viewport.AcadWindowId. 
        /// </summary>
        public override int AcadWindowId => 0;

        /// <summary>
        /// Implementation of Viewport.CameraLocation. 
        /// </summary>
        public override Point3d CameraLocation => new Point3d(0.0, 0.0, 0.0);

        /// <summary>
        /// Implementation of Viewport.CameraTarget. 
        /// </summary>
        public override Point3d CameraTarget => new Point3d(1.0, 1.0, 1.0);

        /// <summary>
        /// Implementation of Viewport.CameraUpVector. 
        /// </summary>
        public override Vector3d CameraUpVector => new Vector3d(-1.0, -1.0, 1.0);

        /// <summary>
        /// Implementation of Viewport.DeviceContextViewportCorners. 
        /// </summary>
        public override Extents2d DeviceContextViewportCorners => new Extents2d(0.0, 0.0, 1.0, 1.0);

        /// <summary>
        /// Implementation of Viewport.DoInversePerspective. 
        /// </summary>
        public override Point3d DoInversePerspective(Point3d value)
        {
            // No perspective is applied, so mapping in either direction leaves points unchanged,
            // consistent with IsPerspective being false.
            return value;
        }

        /// <summary>
        /// Implementation of Viewport.DoPerspective. 
        /// </summary>
        public override Point3d DoPerspective(Point3d value)
        {
            return value;
        }

        /// <summary>
        /// Implementation of Viewport.EyeToModelTransform. 
        /// </summary>
        public override Matrix3d EyeToModelTransform => Matrix3d.Identity;

        /// <summary>
        /// Implementation of Viewport.EyeToWorldTransform. 
        /// </summary>
        public override Matrix3d EyeToWorldTransform => Matrix3d.Identity;

        /// <summary>
        /// Implementation of Viewport.FrontAndBackClipping. 
        /// </summary>
        public override FrontAndBackClipping FrontAndBackClipping =>
            new FrontAndBackClipping(false, false, 1e+10, 1e-10);

        /// <summary>
        /// Implementation of Viewport.GetNumPixelsInUnitSquare. 
        /// </summary>
        public override Point2d GetNumPixelsInUnitSquare(Point3d givenWorldPoint)
        {
            // One pixel per unit, so pixel-size based detail choices get a fixed, non-zero answer.
            return new Point2d(1.0, 1.0);
        }

        /// <summary>
        /// Implementation of Viewport.IsPerspective. 
        /// </summary>
        public override bool IsPerspective => false;

        /// <summary>
        /// Implementation of Viewport.LinetypeGenerationCriteria. 
        /// </summary>
        public override double LinetypeGenerationCriteria => 0.0;

        /// <summary>
        /// Implementation of Viewport.LinetypeScaleMultiplier.  
        /// </summary>
        public override double LinetypeScaleMultiplier => 1.0;

        /// <summary>
        /// Implementation of Viewport.LayerVisible. 
        /// </summary>
        public override bool LayerVisible(ObjectId idLayer)
        {
            // All layers are visible in this Viewport as there is no UI/document concept of visibility 
            // other than by drawing;
            // and no reason to inhibit drawing of a layer in this context.
            return true;
        }

        /// <summary>
        /// Implementation of Viewport.ModelToEyeTransform. 
        /// </summary>
        public override Matrix3d ModelToEyeTransform => Matrix3d.Identity;

        /// <summary>
        /// Implementation of Viewport.ViewportId. 
        /// </summary>
        public override IntPtr ViewportId => IntPtr.Zero;

        /// <summary>
        /// Implementation of Viewport.WorldToEyeTransform. 
        /// </summary>
        public override Matrix3d WorldToEyeTransform => Matrix3d.Identity;

    }
}
