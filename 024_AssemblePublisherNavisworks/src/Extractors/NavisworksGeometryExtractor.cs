using Assemble.Public.Data.Geometry;
using Autodesk.Navisworks.Api;
using Autodesk.Navisworks.Api.ComApi;
using Autodesk.Navisworks.Api.Interop.ComApi;
using NLog;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Windows.Media.Media3D;
using MeshBuilder = Assemble.Public.Data.Geometry.MeshBuilder;

namespace Assemble.Publisher.Navisworks.Extractors
{
    /// <summary>
    /// Turns model items into meshes and keeps a per-item cache of fragments and their transforms,
    /// keyed by the item's InstanceHashCode, so single fragments can be fetched again later by
    /// index.
    /// </summary>
    internal class NavisworksGeometryExtractor : IGeometryExtractor
    {
        private readonly Stopwatch _captureTimer = new Stopwatch();
        private readonly Stopwatch _elimination = new Stopwatch();

        /// <summary>
        /// Outer key is the model item's InstanceHashCode and inner key is the 1-based fragment
        /// index set by GetImplicitGeometry; this map and _geometryIds are always filled and
        /// cleared together.
        /// </summary>
        private Dictionary<int, Dictionary<int, GeometryFragments>> _geometryFragments =
            new Dictionary<int, Dictionary<int, GeometryFragments>>();

        private Dictionary<int, Dictionary<int, GeometryTransforms>> _geometryIds =
            new Dictionary<int, Dictionary<int, GeometryTransforms>>();

        public int CountCaptureObjects { get; private set; }
        public int CountCaptureErrors { get; private set; }
        public int TotalTriangles { get; private set; }
        public long TotalCaptureTimeMs => _captureTimer.ElapsedMilliseconds;
        public int CountEliminationObjects { get; private set; }
        public int TotalTrianglesEliminated { get; private set; }
        public long TotalEliminationTimeMs => _elimination.ElapsedMilliseconds;

        /// <summary>
        /// Matrix3D.Identity is the starting value, so with nothing assigned there is no extra
        /// model placement.
        /// </summary>
        public Matrix3D ModelTransform { get; set; } = Matrix3D.Identity;

        /// <summary>
        /// A 4x4 matrix describing the total transformation to place
        /// Navisworks' drawing coordinates into the origin of *this* world (i.e. the unit circle origin)
        /// In general we don't care about rotation and scale, just the translation.
        /// </summary>
        public Matrix3D DrawingTransform { get; set; } = Matrix3D.Identity;

        /// <summary>
        /// Determines whether the converted DrawingTransform is *just* a translation (i.e. XYZ value).
        /// This is useful as it means we can safely instance this mesh
        /// because all we need to know is then mapping from model coordinates to drawing coordinates.
        /// </summary>
        public bool CanInstance => IsTranslationOnly(DrawingTransform);

        protected static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        public bool IgnoreElementTransform { get; set; }

        /// <summary>
        /// Returns a mesh with the geometry of the modelItem of this node.
        /// </summary>
        public Mesh GetFragmentGeometry(ModelItem geometryItem, int index)
        {
            // Any failure while reading or building the geometry returns null rather than
            // throwing, so callers must handle a null mesh.
            try
            {
                // Setting this also changes later GetGeometry calls on this instance until another
                // call sets it again, because it is shared state.
                IgnoreElementTransform = true;
                // Offsets are zero because the cached fragment transform from GetImplicitGeometry
                // is used exactly as stored.
                var cbListener = new CallBackListener
                {
                    MeshBuilder = new MeshBuilder(geometryItem.Geometry.Material()),
                    OffsetX = 0,
                    OffsetY = 0,
                    OffsetZ = 0
                };
                // GetImplicitGeometry must already have run for this item, or nothing is added and
                // an empty mesh comes back; index is 1-based, matching the cache keys.
                GetFragment(cbListener, geometryItem, index);
                return cbListener.MeshBuilder.Build();
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Returns a mesh with the geometry of the modelItem of this node.
        /// </summary>
        public Mesh GetGeometry(IEnumerable<ModelItem> geometryItems, Matrix3D geometryTransform, bool offsetApplied, double offsetX, double offsetY, double offsetZ, bool ignoreElementTransform = false, float quality = 1f, IModelItemFilter geometryFilter = null)
        {
            try
            {
                IgnoreElementTransform = ignoreElementTransform;
                if (geometryFilter != null)
                {
                    // ToList is called once here so the filter runs a single time and not again on
                    // every later enumeration.
                    geometryItems = geometryItems.Where(m => geometryFilter.Accept(m)).ToList();
                }
                
                // Returns null for an empty list, so there is never a mesh without faces.
                if (!geometryItems.Any()) return null;

                // The first item's material starts the builder; each later item then adds its own
                // face with its own material.
                var cbListener = new CallBackListener
                {
                    MeshBuilder =
                        new MeshBuilder(geometryItems.First().Geometry.Material()),
                    OffsetX = offsetX,
                    OffsetY = offsetY,
                    OffsetZ = offsetZ
                };
                foreach (var geometryItem in geometryItems)
                {
                    GetGeometry(cbListener, geometryItem, offsetApplied, geometryTransform, offsetX, offsetY, offsetZ);
                }
                return cbListener.MeshBuilder.Build();
            }
            catch (Exception ex)
            {
                CountCaptureErrors++;
                Logger.Error(ex, "Geometry capture failed.");
                return null;
            }
        }

        /// <summary>
        /// Gives every fragment of the item a 1-based index with its geometry pointer and
        /// local-to-world matrix. Fragments that share a pointer share geometry, so one mesh plus
        /// its transforms can be instanced. If clear is false, caches for other items stay, and
        /// this item's entry is replaced.
        /// </summary>
        public Dictionary<int, GeometryTransforms> GetImplicitGeometry(ModelItem modelItem, bool clear)
        {
            if (clear)
            {
                _geometryFragments.Clear();
                _geometryIds.Clear();
            }

            var fragments = new Dictionary<int, GeometryFragments>();
            var geometryIds = new Dictionary<int, GeometryTransforms>();
            var nodeFrags = ComApiBridge.ToInwOaPath(modelItem).Fragments();
            // Starts at 1, so callers of GetFragment must pass indices from 1 to the fragment
            // count.
            var implicitGeometryIndex = 1;

            foreach (InwOaFragment3 fragment in nodeFrags)
            {
                // Get the geometry pointer of the fragment
                var ptrGeometry = (ulong)(object)fragment.Geometry;

                // Get the transform of the fragment or identity matrix
                var transform = ((InwLTransform3f3)fragment.GetLocalToWorldMatrix()).ToMatrix3D();

                // Store the geometry id and the transform matrix
                geometryIds.Add(implicitGeometryIndex, new GeometryTransforms
                {
                    GeometryId = ptrGeometry,
                    Transform = transform
                });

                fragments.Add(implicitGeometryIndex, new GeometryFragments
                {
                    GeometryId = ptrGeometry,
                    Fragment = fragment
                });

                implicitGeometryIndex++;
            }

            // Assignment through the indexer overwrites an earlier entry for the same item, where
            // Add would throw on a duplicate key.
            _geometryFragments[modelItem.InstanceHashCode] = fragments;
            _geometryIds[modelItem.InstanceHashCode] = geometryIds;

            return geometryIds;
        }

        /// <summary>
        /// Appends every fragment of one item to the listener's builder, each with its own
        /// transform, under a new face for the item's material.
        /// </summary>
        public void GetGeometry(CallBackListener callbackListener, ModelItem geometryItem, bool offsetApplied, Matrix3D transform,
            double offsetX, double offsetY, double offsetZ)
        {
            var material = geometryItem.Geometry.Material();
                
            // Commit the _current mesh to its own vertex and indices stream.
            callbackListener.MeshBuilder.AddFace(material);

            var fragments = ComApiBridge.ToInwOaPath(geometryItem).Fragments();
            var nodeFragCount = fragments.Count;
            var fragmentCount = 1;
            foreach (InwOaFragment3 fragment in fragments)
            {
                // The transform has to be set before GenerateSimplePrimitives, because the
                // listener applies it to the primitives the call emits.
                callbackListener.GeometryTransform =
                    GetGeometryTransform(fragment, geometryItem, offsetApplied, transform,
                        offsetX, offsetY, offsetZ);
                
                // rendering mode
                fragment.GenerateSimplePrimitives(nwEVertexProperty.eNORMAL, callbackListener);

                // Stops after geometryItem.Geometry.FragmentCount fragments even if the COM path
                // lists more, so only that many are emitted.
                if (fragmentCount == geometryItem.Geometry.FragmentCount) break;
                // IMPORTANT! Break out of the loop once all fragments have been accessed.
                fragmentCount++;
            }
        }

        /// <summary>
        /// Emits one cached fragment using the transform cached with it; a missing cache entry is
        /// logged and the builder is left untouched.
        /// </summary>
        public void GetFragment(CallBackListener callbackListener, ModelItem geometryItem, int index)
        {
            var foundFragments = _geometryFragments.TryGetValue(geometryItem.InstanceHashCode, out var fragments);
            if (!foundFragments)
            {
                Logger.Error($"Geometry fragments not found for InstanceHashCode: {geometryItem.InstanceHashCode}");
                return;
            }

            var foundIds = _geometryIds.TryGetValue(geometryItem.InstanceHashCode, out var ids);
            if (!foundIds)
            {
                Logger.Error($"Geometry Id not found for InstanceHashCode: {geometryItem.InstanceHashCode}");
                return;
            }

            var material = geometryItem.Geometry.Material();
            
            // Commit the _current mesh to its own vertex and indices stream.
            callbackListener.MeshBuilder.AddFace(material);

            // An index that is not in the cache throws KeyNotFoundException, which
            // GetFragmentGeometry turns into a null mesh.
            callbackListener.GeometryTransform = ids[index].Transform;
            
            fragments[index].Fragment.GenerateSimplePrimitives(nwEVertexProperty.eNORMAL, callbackListener);
        }

        /// <summary>
        /// For the given fragment from geometryItem, returns the transform matrix derived from the relative transform
        /// between the geometryItem and element owning it, and the actual voffset and transform applied to the geometryItem
        /// </summary>
        private Matrix3D GetGeometryTransform(
            InwOaFragment3 fragment,
            ModelItem geometryItem,
            bool offsetApplied,
            Matrix3D transform,
            double offsetX,
            double offsetY,
            double offsetZ)
        {
            // The result is the fragment's world matrix moved by minus the offset, followed by the
            // inverse of the element transform, so the vertices end up relative to the element
            // unless IgnoreElementTransform is set.
            var matrix3d = Matrix3D.Identity;
            var fragmentTransform = ((InwLTransform3f3)fragment.GetLocalToWorldMatrix()).ToMatrix3D();
            fragmentTransform.OffsetX -= offsetX;
            fragmentTransform.OffsetY -= offsetY;
            fragmentTransform.OffsetZ -= offsetZ;
            matrix3d.Append(fragmentTransform);

            var t = Matrix3D.Identity;
            var instance = geometryItem.Instances.FirstOrDefault(s => s.InstanceHashCode == geometryItem.InstanceHashCode);
            if (instance != null && instance.Geometry != null)
            {
                t = instance.Geometry.ActiveTransform.ToMatrix3D();
            }

            // The passed transform is used only when the instance has no active transform, or its
            // transform is identity.
            if (t.IsIdentity)
            {
                t.Append(transform);
            }

            // For example, offset (100, 0, 0) with the element at (105, 0, 0) gives t at (5, 0,
            // 0), and its inverse moves vertices by -5.
            if (offsetApplied)
            {
                t.OffsetX -= offsetX;
                t.OffsetY -= offsetY;
                t.OffsetZ -= offsetZ;
            }

            // Matrix3D.Invert throws InvalidOperationException on a singular matrix, such as one
            // with a zero scale.
            t.Invert();
            
            if (!IgnoreElementTransform)
            {
                matrix3d.Append(t);
            }
            
            return matrix3d;
        }

        /// <summary>
        /// Only the rotation/scale part and the projection column are checked; the translation row
        /// M41–M44 can be anything.
        /// </summary>
        private bool IsTranslationOnly(Matrix3D m)
        {
            return m.M11 == 1 && m.M12 == 0 && m.M13 == 0 && m.M14 == 0 &&
                   m.M21 == 0 && m.M22 == 1 && m.M23 == 0 && m.M24 == 0 &&
                   m.M31 == 0 && m.M32 == 0 && m.M33 == 1 && m.M34 == 0;
        }
    }
}
