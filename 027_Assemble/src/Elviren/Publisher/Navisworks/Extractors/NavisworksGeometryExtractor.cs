/*
 * Turns Navisworks model items into a single mesh by walking each item's COM fragments and feeding
 * their primitives to a callback listener that writes into a MeshBuilder. The public GetGeometry
 * sets the element-transform flag, filters the items and creates the listener, then calls the
 * per-item overload for each item. That overload sets the listener's transform for each fragment
 * before generating its primitives. GetGeometryTransform builds the transform from the fragment's
 * world matrix, the shared offsets and the inverse element transform, and capture failures are
 * counted and logged.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Elviren.Public.Data.Geometry;
using Elviren.Publisher.Navisworks;
using Autodesk.Navisworks.Api;
using Autodesk.Navisworks.Api.ComApi;
using Autodesk.Navisworks.Api.Interop.ComApi;

namespace Elviren.Publisher.Navisworks.Extractors
{
    internal class NavisworksGeometryExtractor : IGeometryExtractor
    {
        protected static readonly NLog.Logger Logger = NLog.LogManager.GetCurrentClassLogger();

        private readonly Stopwatch _captureTimer = new Stopwatch();
        private readonly Stopwatch _elimination = new Stopwatch();

        public System.Windows.Media.Media3D.Matrix3D ModelTransform { get; set; } = System.Windows.Media.Media3D.Matrix3D.Identity;

        public System.Windows.Media.Media3D.Matrix3D DrawingTransform { get; set; } = System.Windows.Media.Media3D.Matrix3D.Identity;

        public int CountCaptureObjects { get; private set; }
        public int CountCaptureErrors { get; private set; }

        public int TotalTriangles { get; private set; }

        public long TotalCaptureTimeMs => this._captureTimer.ElapsedMilliseconds;

        public int CountEliminationObjects { get; private set; }
        public int TotalTrianglesEliminated { get; private set; }

        public long TotalEliminationTimeMs => this._elimination.ElapsedMilliseconds;

        /// <summary>
        /// True only when the drawing transform carries no rotation, scale, shear or projection, so
        /// at most it translates geometry.
        /// </summary>
        public bool CanInstance
        {
            get
            {
                var m = this.DrawingTransform;
                return IsTranslationOnly(m);
            }
        }

        /// <summary>
        /// Set by each outer GetGeometry call and read by GetGeometryTransform, so it applies to
        /// the items of the call in progress.
        /// </summary>
        public bool IgnoreElementTransform { get; set; }

        public Mesh GetGeometry(IEnumerable<ModelItem> geometryItems, System.Windows.Media.Media3D.Matrix3D geometryTransform, bool offsetApplied, double offsetX, double offsetY, double offsetZ, bool ignoreElementTransform = false, float quality = 1, IModelItemFilter geometryFilter = null)
        {
            try
            {
                this.IgnoreElementTransform = ignoreElementTransform;

                if (geometryFilter != null)
                {
                    // Materialized so that the emptiness check, First and the loop below all run
                    // over one filtered list without calling the filter again.
                    geometryItems = geometryItems.Where(m => geometryFilter.Accept(m)).ToList();
                }

                if (!geometryItems.Any())
                {
                    return null;
                }

                // The builder starts with the first item's material; the per-item overload then
                // opens a face with each item's own material.
                var listener = new CallBackListener
                {
                    MeshBuilder = new MeshBuilder(geometryItems.First().Geometry.Material()),
                    OffsetX = offsetX,
                    OffsetY = offsetY,
                    OffsetZ = offsetZ
                };

                foreach (var modelItem in geometryItems)
                {
                    this.GetGeometry(listener, modelItem, offsetApplied, geometryTransform, offsetX, offsetY, offsetZ);
                }

                return listener.MeshBuilder.Build();
            }
            catch (System.Exception ex)
            {
                this.CountCaptureErrors++;
                Logger.Error(ex, "Geometry capture failed.");
                return null;
            }
        }

        public void GetGeometry(CallBackListener callbackListener, ModelItem geometryItem, bool offsetApplied, System.Windows.Media.Media3D.Matrix3D transform, double offsetX, double offsetY, double offsetZ)
        {
            var material = geometryItem.Geometry.Material();
            // Each item starts a new face tagged with its own material before any of its fragments
            // are sent.
            callbackListener.MeshBuilder.AddFace(material);

            var fragments = ComApiBridge.ToInwOaPath(geometryItem).Fragments();
            var c = fragments.Count;

            var i = 1;
            foreach (InwOaFragment3 f in fragments)
            {
                // The listener's transform must be set before GenerateSimplePrimitives, because
                // this fragment's primitives are reported through the listener during that call.
                callbackListener.GeometryTransform = this.GetGeometryTransform(f, geometryItem, offsetApplied, transform, offsetX, offsetY, offsetZ);
                f.GenerateSimplePrimitives(nwEVertexProperty.eNORMAL, callbackListener);

                // Stops after FragmentCount fragments, counting from 1, even if the COM collection
                // yields more.
                if (i == geometryItem.Geometry.FragmentCount)
                {
                    break;
                }

                i++;
            }
        }

        private System.Windows.Media.Media3D.Matrix3D GetGeometryTransform(InwOaFragment3 fragment, ModelItem modelItem, bool offsetApplied, System.Windows.Media.Media3D.Matrix3D transform, double offsetX, double offsetY, double offsetZ)
        {
            //apply offset to local to world matrix
            var geometryTransform = System.Windows.Media.Media3D.Matrix3D.Identity;
            // Takes the fragment's world matrix, shifted by the offset so coordinates are relative
            // to the offset origin; for example, world translation (1000, 0, 0) with offset (1000,
            // 0, 0) becomes a zero translation.
            var localToWorldMatrix = ((InwLTransform3f3)fragment.GetLocalToWorldMatrix()).ToMatrix3D();
            localToWorldMatrix.OffsetX -= offsetX;
            localToWorldMatrix.OffsetY -= offsetY;
            localToWorldMatrix.OffsetZ -= offsetZ;

            geometryTransform.Append(localToWorldMatrix);

            //apply item's source geometry's transform 
            var geometryLocalToWorldMatrix = System.Windows.Media.Media3D.Matrix3D.Identity;
            // Uses the instance that shares the item's instance hash code; when there is none, or
            // it has no geometry, the element matrix stays identity.
            var instanceItem = modelItem.Instances.FirstOrDefault(s => s.InstanceHashCode == modelItem.InstanceHashCode);
            if (instanceItem != null && instanceItem.Geometry != null)
            {
                geometryLocalToWorldMatrix = instanceItem.Geometry.ActiveTransform.ToMatrix3D();
            }

            // An identity element matrix is replaced by the caller's transform, so items without
            // an active geometry transform use the supplied one.
            if (geometryLocalToWorldMatrix.IsIdentity)
            {
                geometryLocalToWorldMatrix.Append(transform);
            }

            if (offsetApplied)
            {
                geometryLocalToWorldMatrix.OffsetX -= offsetX;
                geometryLocalToWorldMatrix.OffsetY -= offsetY;
                geometryLocalToWorldMatrix.OffsetZ -= offsetZ;
            }

            // Appending the inverse carries world coordinates back into the element's own frame,
            // so the result maps fragment vertices into element space. With IgnoreElementTransform
            // set, the inverse is skipped and vertices stay in offset world space.
            geometryLocalToWorldMatrix.Invert();
            if (!this.IgnoreElementTransform)
            {
                geometryTransform.Append(geometryLocalToWorldMatrix);
            }

            return geometryTransform;
        }

        /// <summary>
        /// Compares the rotation, scale and projection entries against identity; OffsetX, OffsetY,
        /// OffsetZ and M44 are not checked.
        /// </summary>
        private bool IsTranslationOnly(System.Windows.Media.Media3D.Matrix3D m)
        {
            return
                m.M11 == 1 && m.M12 == 0 && m.M13 == 0 && m.M14 == 0 &&
                m.M21 == 0 && m.M22 == 1 && m.M23 == 0 && m.M24 == 0 &&
                m.M31 == 0 && m.M32 == 0 && m.M33 == 1 && m.M34 == 0;
        }
    }
}
