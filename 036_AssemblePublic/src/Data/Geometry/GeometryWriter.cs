/*
 * Serializes geometry definitions to a binary stream. The stream starts with a 4-byte definition
 * count. Each definition then follows as its renderables (meshes made of vertices and colored
 * faces of indices) and its instances (source ids plus an optional transform). The static WriteAll
 * methods write the count and order the definitions with the most reused vertex data first. Write
 * bakes the transform of a single-instance definition into its mesh vertices, changing the
 * definition passed in. Disposing the writer leaves the caller's stream open.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Text;

namespace Assemble.Public.Data.Geometry
{
    public class GeometryWriter : IDisposable
    {
        /// <summary>
        /// Writer over the caller's stream; it is created with leaveOpen set, so disposing this
        /// object does not close the stream.
        /// </summary>
        private readonly BinaryWriter _writer;

        public static void WriteAll(Stream stream, List<GeometryDefinition> definitions)
        {
            // Null or empty input still writes a zero count, so the stream always begins with the
            // 4-byte header.
            if (definitions == null || definitions.Count == 0)
            {
                stream.Write(BitConverter.GetBytes(0), 0, 4);
                return;
            }

            stream.Write(BitConverter.GetBytes(definitions.Count), 0, 4);
            using (var gWriter  = new GeometryWriter(stream))
            {
                // Ordering key is total mesh vertices times (instances minus 1). Example: 100
                // vertices with 3 instances scores 200, and a 500-vertex single instance scores 0,
                // so the reused geometry comes first. Cast<Mesh> throws if any renderable is not a
                // Mesh.
                foreach (var definition in definitions.OrderByDescending(gd => gd.Renderables.Cast<Mesh>().Sum(m => m.Vertices.Count) * (gd.Instances.Count - 1)))
                {
                    gWriter.Write(definition);
                }
            }
        }

        public static async Task WriteAllAsync(
            Stream stream,
            ICollection<GeometryDefinition> definitions,
            CancellationToken cancellation)
        {
            if (definitions == null || definitions.Count == 0)
            {
                await stream.WriteAsync(BitConverter.GetBytes(0), 0, 4, cancellation);
                return;
            }

            await stream.WriteAsync(BitConverter.GetBytes(definitions.Count), 0, 4, cancellation);

            // Only the count header is written asynchronously. The definitions are written
            // synchronously, with cancellation checked before each one.
            using (var gWriter  = new GeometryWriter(stream))
            {
                foreach (var definition in definitions.OrderByDescending(gd => gd.Renderables.Cast<Mesh>().Sum(m => m.Vertices.Count) * (gd.Instances.Count - 1)))
                {
                    if (cancellation.IsCancellationRequested)
                    {
                        // Definitions already written before cancellation remain in the stream.
                        throw new TaskCanceledException("Cancellation requested during WriteAllAsync");
                    }
                    gWriter.Write(definition);
                }
            }
        }

        public GeometryWriter (Stream stream)
        {
            // UTF-8 without a byte-order mark is used for any strings written, and the final true
            // keeps the stream open after disposal.
            _writer = new BinaryWriter(stream, new UTF8Encoding(false), true);
        }

        public void Write(GeometryDefinition definition)
        {
            // A definition needs at least one renderable and one instance; otherwise it throws
            // before any of its bytes are written.
            if (definition.Renderables.Count == 0)
            {
                throw new ArgumentOutOfRangeException("Empty geometry");
            }

            if (definition.Instances.Count == 0)
            {
                throw new ArgumentOutOfRangeException("No instances of geometry");
            }

            // With exactly one instance, a transform that is neither identity nor all-zero default
            // is applied to the vertices in place. The instance is then reset to identity, so it
            // writes as a single zero byte. The caller's meshes and instance are modified by this.
            if (definition.Instances.Count == 1)
            {
                var transform = definition.Instances[0].Transform;

                if (transform != default && transform != System.Numerics.Matrix4x4.Identity)
                {
                    foreach (var r in definition.Renderables)
                    {
                        if (r is not Mesh mesh)
                        {
                            throw new NotSupportedException("Unhandled Renderable type: " + r.GetType().Name);
                        }

                        for (int i = 0; i < mesh.Vertices.Count; i++)
                        {
                            // Vector4.Transform on a Vector3 takes w as 1, so translation is
                            // applied; the resulting w is dropped with no perspective divide.
                            var transformed = System.Numerics.Vector4.Transform(mesh.Vertices[i], transform);

                            mesh.Vertices[i] = new System.Numerics.Vector3(
                                transformed.X, transformed.Y, transformed.Z);
                        }
                    }

                    definition.Instances[0].Transform = System.Numerics.Matrix4x4.Identity;
                }
            }

            // Definition layout: int renderable count, each renderable, int instance count, each
            // instance.
            _writer.Write(definition.Renderables.Count);
            foreach (var r in definition.Renderables)
            {
                Write(r);
            }

            _writer.Write(definition.Instances.Count);
            foreach (var i in definition.Instances)
            {
                Write(i);
            }
        }

        private void Write(GeometryInstance instance)
        {
            _writer.Write(instance.SourceDocumentId);
            _writer.Write(instance.SourceId);
            // Transform encoding: a single byte 0 for an identity or all-zero default matrix.
            // Otherwise, a byte 12 followed by the matrix row by row without the fourth column
            // (M14, M24, M34, M44) when affine, or a byte 16 followed by all sixteen floats.
            if (instance.Transform != System.Numerics.Matrix4x4.Identity)
            {
                if (instance.Transform != default)
                {
                    var matrix = instance.Transform;
                    bool isAffine = matrix.IsAffine();

                    _writer.Write((byte)(isAffine ? 12 : 16));
                    _writer.Write(matrix.M11);
                    _writer.Write(matrix.M12);
                    _writer.Write(matrix.M13);
                    if (!isAffine) _writer.Write(matrix.M14);
                    _writer.Write(matrix.M21);
                    _writer.Write(matrix.M22);
                    _writer.Write(matrix.M23);
                    if (!isAffine) _writer.Write(matrix.M24);
                    _writer.Write(matrix.M31);
                    _writer.Write(matrix.M32);
                    _writer.Write(matrix.M33);
                    if (!isAffine) _writer.Write(matrix.M34);
                    _writer.Write(matrix.M41);
                    _writer.Write(matrix.M42);
                    _writer.Write(matrix.M43);
                    if (!isAffine) _writer.Write(matrix.M44);
                }
                else
                {
                    _writer.Write((byte)0);
                }
            }
            else
            {
                _writer.Write((byte)0);
            }
        }

        private void Write(Renderable renderable)
        {
            switch (renderable)
            {
                case Mesh mesh:
                    // Type tag 0 marks a mesh; any other renderable type throws.
                    _writer.Write((byte)0);
                    Write(mesh);
                    break;
                default:
                    throw new NotSupportedException("Unknown Renderable type: " + renderable.GetType().Name);
            }
        }

        private void Write(Mesh mesh)
        {
            // Mesh layout: int vertex count, three floats per vertex, int face count, then each
            // face.
            _writer.Write(mesh.Vertices.Count);
            foreach (var v in mesh.Vertices)
            {
                _writer.Write(v.X);
                _writer.Write(v.Y);
                _writer.Write(v.Z);
            }

            _writer.Write(mesh.Faces.Count);
            foreach (var f in mesh.Faces)
            {
                Write(f);
            }
        }

        private void Write(Face face)
        {
            // Face layout: the color channels in red, green, blue, alpha order, then an int index
            // count and the indices.
            _writer.Write(face.Material.Color.Red);
            _writer.Write(face.Material.Color.Green);
            _writer.Write(face.Material.Color.Blue);
            _writer.Write(face.Material.Color.Alpha);

            _writer.Write(face.Indices.Count);
            foreach (var i in face.Indices)
            {
                _writer.Write(i);
            }
        }

        public void Dispose()
        {
            // Disposes only the BinaryWriter, which flushes it; the underlying stream stays open
            // for the caller.
            _writer.Dispose();
        }
    }
}
