using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using NLog;

namespace Assemble.Publisher.AutoCAD.Wrappers
{
    /// <summary>
    /// Draws entities through custom WorldDraw and ViewportDraw sinks, which all share one traits
    /// object, and collects the result into AcadGeometry. Instances hold per-call state and are not
    /// reentrant.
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

        public AcadGeometryExtractor()
        {
            _entityTraits = new CustomEntityTraits();

            // The capture objects and their draw contexts point at each other, so each draw
            // property is assigned after construction.
            _worldCapture = new CaptureWorldGeometry(_entityTraits);
            _worldDraw = new CustomWorldDraw(_worldCapture, _entityTraits); //WorldGeometry, EntityTraits
            _worldCapture.WorldDraw = _worldDraw;

            _viewportCapture = new CaptureViewportGeometry(_entityTraits);
            _viewportDraw = new CustomViewportDraw(_viewportCapture, _entityTraits); //ViewportGeometry, EntityTraits
            _viewportCapture.ViewportDraw = _viewportDraw;

            _geometryId = 0;
        }

        public Matrix3d Transform { get; set; } = Matrix3d.Identity;

        public AcadGeometry ExtractGeometryFor(Entity entity, double xOffset, double yOffset)
        {
            Logger.Trace($"Extracting geometry for {entity.Handle}");
            var result = ExtractGeometryFor(entity, NewAcadGeometry(xOffset, yOffset));
            Logger.Trace(result.ToString());

            // Returns null rather than an empty result when nothing was tessellated.
            return result.HasGeometry ? result : null;
        }

        public AcadGeometry ExtractGeometryFor(IEnumerable<Entity> entities, double xOffset, double yOffset)
        {
            AcadGeometry result = null;

            foreach(var entity in entities)
            {
                if(result == null)
                {
                    Logger.Trace($"Extracting geometry for {entity.Handle}");
                    // Combined results are never offset. NaN makes the constructor keep the
                    // offsets at zero.
                    result = NewAcadGeometry(double.NaN, double.NaN);
                }

                ExtractGeometryFor(entity, result);
            }

            Logger.Trace(result == null ? "(no objects found to extract geometry)" : result.ToString());

            // Returns null when the sequence is empty, or when every entity was on a hidden layer
            // or produced no triangles.
            return result != null && result.HasGeometry ? result : null;
        }

        private AcadGeometry NewAcadGeometry(double xOffset, double yOffset)
        {
            // Ids start at 1 and rise for the life of this extractor.
            return new AcadGeometry(++_geometryId, xOffset, yOffset);
        }

        private AcadGeometry ExtractGeometryFor(Entity entity, AcadGeometry geometryCapture)
        {
            // Entities on layers that are off or frozen add nothing and leave the transform stack
            // unchanged.
            if(IsLayerOff(entity)) return geometryCapture;

            // This push must stay paired with the pop below. The draw calls must not throw past
            // it, or the stack is left one level too deep.
            geometryCapture.PushTransform(Transform);

            _entityTraits.Layer = entity.LayerId;
            _entityTraits.TrueColor = entity.EntityColor;
            var blockRef = entity as BlockReference;
            _entityTraits.BlockRefColor = blockRef != null ? blockRef.Color : null;

            _worldCapture.Geometry = geometryCapture;
            // A false return means the entity wants viewport-dependent drawing. The viewport pass
            // runs only if no triangles exist yet, which also counts triangles from earlier
            // entities in a combined result.
            if(!entity.WorldDraw(_worldDraw))
            {   // WorldDraw not overrided return true. If false check if is ColoredGeom.
                if(!geometryCapture.HasGeometry)
                {
                    _viewportCapture.Geometry = geometryCapture;
                    entity.ViewportDraw(_viewportDraw);
                }
            }

            geometryCapture.PopTransform();

            return geometryCapture;
        }

        private static bool IsLayerOff(Entity entity)
        {
            if(WrapperUtilities.IsReadable(entity.LayerId))
            {
                // This needs an open top transaction. Without one, TopTransaction is null and this
                // line throws.
                var layer = entity.LayerId.Database.TransactionManager.TopTransaction.GetObject(entity.LayerId, OpenMode.ForRead) as LayerTableRecord;
                if(layer != null)
                {
                    if(layer.IsOff || layer.IsFrozen) return true;
                }
            }
            return false;
        }
    }
}
