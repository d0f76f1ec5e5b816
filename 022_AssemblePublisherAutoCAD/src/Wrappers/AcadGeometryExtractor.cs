using Assemble.Publisher.AutoCAD.WorldDraw;
using Assemble.Publisher.AutoCAD.ViewportDraw;
using Autodesk.AutoCAD.Geometry;
using NLog;
using Entity = Autodesk.AutoCAD.DatabaseServices.Entity;
using System.Collections.Generic;
using System;
using Autodesk.AutoCAD.DatabaseServices;

namespace Assemble.Publisher.AutoCAD.Wrappers
{
    /// <summary>
    /// Reuses one set of draw contexts for every entity, so it is not for use by several threads at
    /// once.
    /// </summary>
    public sealed class AcadGeometryExtractor : IAcadGeometryExtractor
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
        private readonly CustomEntityTraits _entityTraits;
        private readonly CaptureWorldGeometry _worldCapture;
        private readonly CustomWorldDraw _worldDraw;
        private readonly CaptureViewportGeometry _viewportCapture;
        private readonly CustomViewportDraw _viewportDraw;
        private int _geometryId;

        public Matrix3d Transform { get; set; } = Matrix3d.Identity;

        public AcadGeometryExtractor()
        {
            _entityTraits = new CustomEntityTraits();
            _worldCapture = new CaptureWorldGeometry(_entityTraits);
            _worldDraw = new CustomWorldDraw(_worldCapture, _entityTraits);
            // The capture and the draw context refer to each other, so this link is set after both
            // exist.
            _worldCapture.WorldDraw = _worldDraw;

            _viewportCapture = new CaptureViewportGeometry(_entityTraits);
            _viewportDraw = new CustomViewportDraw(_viewportCapture, _entityTraits);
            _viewportCapture.ViewportDraw = _viewportDraw;

            _geometryId = 0;
        }

        public AcadGeometry ExtractGeometryFor(Entity entity, double xOffset, double yOffset)
        {
            Logger.Trace("Extracting geometry for {0}", entity.Handle);
            var geomCapture = ExtractGeometryFor(entity, NewAcadGeometry(xOffset, yOffset));
            Logger.Trace(geomCapture);

            // Returns null rather than an empty geometry.
            return geomCapture.HasGeometry ? geomCapture : null;
        }

        public AcadGeometry ExtractGeometryFor(IEnumerable<Entity> entities, double xOffset, double yOffset)
        {
            AcadGeometry geomCapture = null;
            foreach (var entity in entities)
            {
                if (geomCapture == null)
                {
                    Logger.Trace("Extracting geometry for {0}", entity.Handle);
                    // Several entities share one geometry with no offset; the offset arguments are
                    // ignored here.
                    geomCapture = NewAcadGeometry(Double.NaN, double.NaN);
                }

                ExtractGeometryFor(entity, geomCapture);
            }

            Logger.Trace(geomCapture == null ? "(no objects found to extract geometry)" : geomCapture.ToString());

            // An empty input or an input without triangles gives null.
            return geomCapture != null && geomCapture.HasGeometry ? geomCapture : null;
        }

        private AcadGeometry NewAcadGeometry(double xOffset, double yOffset) => new AcadGeometry(++_geometryId, xOffset, yOffset);

        private AcadGeometry ExtractGeometryFor(Entity entity, AcadGeometry geometryCapture)
        {
            if (IsLayerOff(entity))
            {
                return geometryCapture;
            }
            // Pushed per entity and popped after drawing, so each entity sees the same base
            // transform.
            geometryCapture.PushTransform(Transform);

            _entityTraits.Layer = entity.LayerId;
            _entityTraits.TrueColor = entity.EntityColor;
            _entityTraits.BlockRefColor = entity is BlockReference ? ((BlockReference)entity).Color : null;
            _worldCapture.Geometry = geometryCapture;
            var hasWorldGeom = entity.WorldDraw(_worldDraw);

            // Viewport drawing is a fallback, used only when world drawing reports incomplete and
            // nothing has been captured yet.
            if (!hasWorldGeom && !geometryCapture.HasGeometry)
            {
                _viewportCapture.Geometry = geometryCapture;
                entity.ViewportDraw(_viewportDraw);
            }

            geometryCapture.PopTransform();
            return geometryCapture;
        }

        private static bool IsLayerOff(Entity entity)
        {
            if (WrapperUtilities.IsReadable(entity.LayerId))
            {
                // Needs an open top transaction; without one, TopTransaction is null and this
                // throws.
                var layer = entity.LayerId.Database.TransactionManager.TopTransaction.GetObject(entity.LayerId, OpenMode.ForRead) as LayerTableRecord;
                if (layer != null)
                {
                    // Frozen layers are skipped just like layers that are off.
                    if (layer.IsOff || layer.IsFrozen)
                    {
                        return true;
                    }
                }
            }

            return false;
        }
    }
}
