/*
 * Wraps another geometry extractor and caches its results by ObjectId, so repeated references to
 * one block definition are extracted once. For a block reference the key is its block table
 * record, the inner extractor's Transform becomes Transform times the inverse block transform, and
 * the block transform is pushed onto the result. A cache hit returns a new AcadGeometry that
 * shares the cached GeometryId and carries the instance transform. The inner Transform is
 * overwritten on every single-entity call, and the collection overload skips the cache.
 */
using System.Collections.Generic;
using Assemble.Publisher.AutoCAD.Wrappers;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using NLog;

namespace Assemble.Publisher.AutoCAD.Wrappers
{
    public class AcadCacheingGeometryExtractor : IAcadGeometryExtractor
    {
        /// <summary>
        /// Entries are added but never removed for the life of the wrapper.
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
            var instanceTransform = Matrix3d.Identity;
            var geometryCacheKey = entity.ObjectId;

            if (entity is BlockReference blockRef)
            {
                geometryCacheKey = blockRef.BlockTableRecord;
                instanceTransform = blockRef.BlockTransform;
                // Example: with Transform at identity and a block transform translating by (10, 0,
                // 0), the inner extractor gets a translation by (-10, 0, 0), cancelling the
                // placement that is pushed back onto the result afterwards.
                GeometryExtractor.Transform = Transform.PostMultiplyBy(instanceTransform.Inverse());
                Logger.Trace($"blockRef.BlockTransform: {blockRef.BlockTransform}");
                Logger.Trace($"Transform: {Transform}");
                Logger.Trace($"instanceTransform: {instanceTransform}");
                Logger.Trace($"GeometryExtractor.Transform: {GeometryExtractor.Transform}");
            }
            else
            {
                // Reset on every non-block call, so an inverse left by an earlier block reference
                // does not carry over.
                GeometryExtractor.Transform = Transform;
            }

            return GetOrExtractGeometryFor(geometryCacheKey, entity, instanceTransform, xOffset, yOffset);
        }

        /// <summary>
        /// Not cached; the inner extractor uses whatever Transform the last single-entity call gave
        /// it.
        /// </summary>
        public AcadGeometry ExtractGeometryFor(IEnumerable<Entity> entities, double xOffset, double yOffset)
        {
            return GeometryExtractor.ExtractGeometryFor(entities, xOffset, yOffset);
        }

        private AcadGeometry GetOrExtractGeometryFor(
            ObjectId geometryCacheKey,
            Entity entity,
            Matrix3d transform,
            double xOffset,
            double yOffset)
        {
            if (_geometryCache.TryGetValue(geometryCacheKey, out var cachedGeometry))
            {
                // On a hit xOffset and yOffset are ignored and nothing is re-extracted; for
                // non-block entities the transform is identity.
                cachedGeometry = new AcadGeometry(cachedGeometry.GeometryId, transform);
            }
            else
            {
                cachedGeometry = GeometryExtractor.ExtractGeometryFor(entity, xOffset, yOffset);
                // Null results are not cached, so an entity that yields no geometry is extracted
                // again on each call.
                if (cachedGeometry != null)
                {
                    _geometryCache[geometryCacheKey] = cachedGeometry;
                    cachedGeometry.PushTransform(transform);
                }
            }
            return cachedGeometry;
        }

        /// <summary>
        /// Keeps the rotation and scale part of BlockTransform and multiplies only the translation
        /// column by the unit factor; from inches to feet the factor is 1/12, so a translation of
        /// (24, 0, 0) becomes (2, 0, 0). An undefined BlockUnit returns the transform unchanged.
        /// </summary>
        private static Matrix3d GetTransformScaledToFeet(BlockReference blockRef)
        {
            if (blockRef.BlockUnit == UnitsValue.Undefined)
                return blockRef.BlockTransform;

            var conversionFactor = UnitsConverter.GetConversionFactor(blockRef.BlockUnit, UnitsValue.Feet);
            var translation = blockRef.BlockTransform.Translation;
            translation = translation.MultiplyBy(conversionFactor);

            return new Matrix3d(new double[]
                                {
                                    blockRef.BlockTransform[0, 0],
                                    blockRef.BlockTransform[0, 1],
                                    blockRef.BlockTransform[0, 2],
                                    translation.X,
                                    blockRef.BlockTransform[1, 0],
                                    blockRef.BlockTransform[1, 1],
                                    blockRef.BlockTransform[1, 2],
                                    translation.Y,
                                    blockRef.BlockTransform[2, 0],
                                    blockRef.BlockTransform[2, 1],
                                    blockRef.BlockTransform[2, 2],
                                    translation.Z,
                                    blockRef.BlockTransform[3, 0],
                                    blockRef.BlockTransform[3, 1],
                                    blockRef.BlockTransform[3, 2],
                                    blockRef.BlockTransform[3, 3]
                                });
        }
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
    }
}
