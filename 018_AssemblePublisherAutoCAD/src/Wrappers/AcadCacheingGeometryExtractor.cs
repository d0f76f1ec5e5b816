/*
 * Wraps another IAcadGeometryExtractor and caches what it extracts per ObjectId, so repeated block
 * references reuse one extraction of their block definition. For a block reference, the key is the
 * block table record. The inner extractor's Transform becomes this Transform times the inverse of
 * the BlockTransform, and the BlockTransform is then pushed onto the result or attached to a new
 * AcadGeometry built from the cached GeometryId. Other entities are keyed by their own ObjectId,
 * and the outer Transform passes through unchanged. The cache lasts for the life of the object and
 * is only ever added to.
 */
using Assemble.Publisher.Common.Publishing;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.GraphicsInterface;
using NLog;
using System.Collections.Generic;

namespace Assemble.Publisher.AutoCAD.Wrappers
{

    public class AcadCacheingGeometryExtractor : IAcadGeometryExtractor
    {
        /// <summary>
        /// Keyed by block table record id for block references and by entity id otherwise.
        /// </summary>
        private readonly Dictionary<ObjectId, AcadGeometry> _geometryCache;

        public Matrix3d Transform { get; set; } = Matrix3d.Identity;

        public AcadCacheingGeometryExtractor(IAcadGeometryExtractor geometryExtractor)
        {
            GeometryExtractor = geometryExtractor;
            _geometryCache = new Dictionary<ObjectId, AcadGeometry>();
        }

        public IAcadGeometryExtractor GeometryExtractor { get; }

        public AcadGeometry ExtractGeometryFor(Entity entity, double xOffset, double yOffset)
        {

            Matrix3d instanceTransform = Matrix3d.Identity, instanceTransformInverse = Matrix3d.Identity;
            var geometryCacheKey = entity.ObjectId;

            if (entity is BlockReference blockRef)
            {
                geometryCacheKey = blockRef.BlockTableRecord;

                instanceTransform = blockRef.BlockTransform;

                instanceTransformInverse = instanceTransform.Inverse();
                // PostMultiplyBy gives Transform × BlockTransform⁻¹. The inverse cancels this
                // instance's placement, so the extraction can be shared by other references whose
                // own BlockTransform is applied afterwards.
                GeometryExtractor.Transform = Transform.PostMultiplyBy(instanceTransformInverse);
                Logger.Trace($"blockRef.BlockTransform: {blockRef.BlockTransform}");

                Logger.Trace($"Transform: {Transform}");
                Logger.Trace($"instanceTransform: {instanceTransform}");
                Logger.Trace($"GeometryExtractor.Transform: {GeometryExtractor.Transform}");
            }
            else
            {
                // The inner Transform is reassigned on every call, even when the cache answers, so
                // the last single-entity call also governs the enumerable overload.
                GeometryExtractor.Transform = Transform;
            }
            return GetOrExtractGeometryFor(geometryCacheKey, entity, instanceTransform, xOffset, yOffset);
        }

        public AcadGeometry ExtractGeometryFor(IEnumerable<Entity> entities, double xOffset, double yOffset)
        {
            // Bypasses the cache and leaves the inner extractor's Transform as the previous
            // single-entity call set it.
            return GeometryExtractor.ExtractGeometryFor(entities, xOffset, yOffset);
        }

        private AcadGeometry GetOrExtractGeometryFor(ObjectId geometryCacheKey, Entity entity, Matrix3d transform, double xOffset, double yOffset)
        {
            AcadGeometry geom;
            if (_geometryCache.TryGetValue(geometryCacheKey, out geom))
            {
                // On a hit, only GeometryId is reused, paired with this instance's transform;
                // xOffset and yOffset are not passed anywhere.
                geom = new AcadGeometry(geom.GeometryId, transform);
            }
            else
            {
                geom = GeometryExtractor.ExtractGeometryFor(entity, xOffset, yOffset);

                // A null extraction is not cached, so the next entity with this key goes to the
                // inner extractor again.
                if (geom != null)
                {
                    _geometryCache[geometryCacheKey] = geom;
                    // The stored object and the returned object are the same instance, so this
                    // push also sits on the cached entry; later hits read only its GeometryId.
                    geom.PushTransform(transform);
                }
            }
            return geom;
        }

        /// <summary>
        /// Only the translation column is rescaled; the upper 3×3 part and the bottom row are
        /// copied unchanged. For example, a block in inches with translation (24, 0, 0) uses the
        /// factor 1/12 and becomes (2, 0, 0).
        /// </summary>
        private static Matrix3d GetTransformScaledToFeet(BlockReference blockRef)
        {
            if (blockRef.BlockUnit == UnitsValue.Feet)
            {
                return blockRef.BlockTransform;
            }
            var scale = UnitsConverter.GetConversionFactor(blockRef.BlockUnit, UnitsValue.Feet);
            var translation = blockRef.BlockTransform.Translation;
            translation = translation.MultiplyBy(scale);

            return new Matrix3d(new double[16]
            {
                blockRef.BlockTransform[0, 0], blockRef.BlockTransform[0, 1], blockRef.BlockTransform[0, 2], translation.X,
                blockRef.BlockTransform[1, 0], blockRef.BlockTransform[1, 1], blockRef.BlockTransform[1, 2], translation.Y,
                blockRef.BlockTransform[2, 0], blockRef.BlockTransform[2, 1], blockRef.BlockTransform[2, 2], translation.Z,
                blockRef.BlockTransform[3, 0], blockRef.BlockTransform[3, 1], blockRef.BlockTransform[3, 2], blockRef.BlockTransform[3, 3],
            });
        }

        private static readonly NLog.Logger Logger = LogManager.GetCurrentClassLogger();
    }
}
