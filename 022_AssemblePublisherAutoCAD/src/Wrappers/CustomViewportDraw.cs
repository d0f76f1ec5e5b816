using System;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.GraphicsInterface;

namespace Assemble.Publisher.AutoCAD.Wrappers
{
    // A custom "viewport draw" object delegate, which doesn't involve AutoCAD's GS (graphics subsystem) at all.
    // It passes geometry to the passed Autodesk.AutoCAD.GraphicsInterface.Geometry object instead.
    internal class CustomViewportDraw : ViewportDraw
    {
        // These fields are initialized once and then will never change.
        private readonly ViewportGeometry _geometry;
        /// <summary>
        /// Created once in the constructor; never reassigned afterwards.
        /// </summary>
        private Viewport viewport;
        private Context context;
        private SubEntityTraits subEntityTraits;

        /// <summary>
        /// Constructor which specifies:
        /// - custom geometry that we want to populate
        /// - custom entity traits used when drawing to populate objects
        /// </summary>
        public CustomViewportDraw(ViewportGeometry geometry, SubEntityTraits entityTraits)
        {
            // Geometry and traits are shared references, so drawing through this object writes
            // into the caller's geometry and traits.
            _geometry = geometry;
            subEntityTraits = entityTraits;
            context = new CustomContext();
            viewport = new CustomViewport();
        }

        /// <summary>
        /// Implementation of ViewportDraw.Geometry.  
        /// Required since we're overriding the base class's virtual, and the base class's version gets called at times.
        /// </summary>
        public override ViewportGeometry Geometry => _geometry;

        /// <summary>
        /// Implementation of ViewportDraw.IsValidId.
        /// </summary>
        public override bool IsValidId(IntPtr id)
        {
            // Every id is reported valid, so drawables never skip a sub-entity on this check.
            return true;
        }

        /// <summary>
        /// Implementation of ViewportDraw.SequenceNumber.  
        /// </summary>
        public override int SequenceNumber => 0;
        /// <summary>
        /// Implementation of ViewportDraw.Viewport.   Required since we're overriding the base class's virtual, 
        /// and the base class's version gets called at times.
        /// </summary>
        public override Viewport Viewport => viewport;

        /// <summary>
        /// Implementation of ViewportDraw.ViewportObjectId.  
        /// </summary>
        public override ObjectId ViewportObjectId => ObjectId.Null;

        /// <summary>
        /// Implementation of ViewportDraw.Context.   Required since we're overriding the base class's virtual, 
        /// and the base class's version gets called at times.
        /// </summary>
        public override Context Context => context;

        /// <summary>
        /// Implementation of ViewportDraw.Deviation.
        /// </summary>
        public override double Deviation(DeviationType deviationType, Point3d pointOnCurve)
        {
            // Same tolerance as the world-draw context, so both paths tessellate curves alike.
            return 0.5;
        }

        /// <summary>
        /// Implementation of ViewportDraw.IsDragging. 
        /// Required since we're overriding the base class's virtual, and the base class's version gets called at times.
        /// </summary>
        public override bool IsDragging => false;

        /// <summary>
        /// Implementation of ViewportDraw.NumberOfIsolines.
        /// </summary>
        public override int NumberOfIsolines => 10;

        /// <summary>
        /// Implementation of ViewportDraw.RawGeometry. 
        /// Required since we're overriding the base class's virtual, and the base class's version gets called at times.
        /// </summary>
        public override Geometry RawGeometry => _geometry;

        /// <summary>
        /// Implementation of ViewportDraw.RegenAbort.
        /// </summary>
        public override bool RegenAbort => false;

        /// <summary>
        /// Implementation of ViewportDraw.RegenType. 
        /// </summary>
        public override RegenType RegenType => RegenType.ShadedDisplay;

        public override SubEntityTraits SubEntityTraits
        {
            get { return subEntityTraits; }
        }
    }
}
