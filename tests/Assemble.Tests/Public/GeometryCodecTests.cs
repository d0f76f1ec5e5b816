/*
 * Exercises GeometryBuilder, GeometryWriter and GeometryReader together. The builder groups
 * instances under a definition key and calls each key's definition factory once. The writer
 * serializes the built definitions into a stream that the reader can count or read back. The tests
 * cover ordering of a shared definition, a key stored while its own factory runs, writer argument
 * checks, and empty and truncated streams.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using Assemble.Public.Data.Geometry;
using Xunit;

namespace Assemble.Tests.Public
{
    public class GeometryCodecTests
    {
        private static readonly Material Red = new Material { Color = Color.FromRgba(255, 0, 0, 255) };

        /// <summary>
        /// Two triangles share their first two vertices, so the mesh has 4 vertices and faces 0,1,2
        /// and 0,1,3.
        /// </summary>
        private static GeometryDefinition Triangle(float size)
        {
            var builder = new MeshBuilder(Red);
            builder.AddTriangle(Vector3.Zero, new Vector3(size, 0, 0), new Vector3(0, size, 0));
            builder.AddTriangle(Vector3.Zero, new Vector3(size, 0, 0), new Vector3(0, 0, size));
            return new GeometryDefinition { Renderables = { builder.Build() } };
        }

        [Fact]
        public void BuiltGeometry_RoundTripsThroughWriterAndReader()
        {
            var geometry = new GeometryBuilder();
            var shift = Matrix4x4.CreateTranslation(10, 0, 0);
            // Key 1 ends with one instance (100); key 2 ends with two (200 and 201).
            geometry.AddInstance(1, k => Triangle(1), d => new GeometryInstance { SourceDocumentId = 7, SourceId = 100, Transform = shift });
            geometry.AddInstance(2, k => Triangle(2), d => new GeometryInstance { SourceDocumentId = 7, SourceId = 200, Transform = shift });
            // This factory throws, so the test fails if the builder calls a factory again for a
            // key it already holds.
            geometry.AddInstance(2, k => throw new InvalidOperationException("definition reused"), d => new GeometryInstance { SourceDocumentId = 7, SourceId = 201 });

            var stream = new MemoryStream();
            GeometryWriter.WriteAll(stream, geometry.Build());
            stream.Position = 0;
            Assert.Equal(2, GeometryReader.GetGeometryDefinitionsCount(stream));
            // Counting read from the stream, so it is rewound again before the full read.
            stream.Position = 0;
            var read = GeometryReader.ReadAll(stream);

            // The shared definition is written first; the single instance has its transform baked in.
            Assert.Equal(new long[] { 200, 201 }, read[0].Instances.Select(i => i.SourceId));
            // In the shared definition each instance keeps its own transform; instance 201 set
            // none, so it reads back as the default matrix.
            Assert.Equal(shift, read[0].Instances[0].Transform);
            Assert.Equal(default, read[0].Instances[1].Transform);
            var single = (Mesh)read[1].Renderables.Single();
            // The lone instance's shift is baked into the vertices: (1,0,0) plus (10,0,0) gives
            // (11,0,0).
            Assert.Equal(new Vector3(11, 0, 0), single.Vertices[1]);
            Assert.Equal(new[] { 0, 1, 2, 0, 1, 3 }, single.Faces.Single().Indices);
            Assert.Equal(Red.Color, single.Faces[0].Material.Color);
            Assert.Equal(4, single.Vertices.Count);
        }

        [Fact]
        public void AddInstance_KeepsInstanceWhenAnotherCallStoredTheKeyFirst()
        {
            // The inner call stands in for a second thread storing key 1 while the outer factory runs.
            var geometry = new GeometryBuilder();
            // The inner call stores key 1 with instance 100 before the outer factory returns. The
            // builder must then keep one definition holding both instances, 100 before 101.
            geometry.AddInstance(1, k =>
            {
                geometry.AddInstance(1, _ => Triangle(1), d => new GeometryInstance { SourceId = 100 });
                return Triangle(1);
            }, d => new GeometryInstance { SourceId = 101 });

            Assert.Equal(new long[] { 100, 101 }, geometry.Build().Single().Instances.Select(i => i.SourceId));
        }

        [Fact]
        public void Writer_RejectsDefinitionsWithoutRenderablesOrInstances()
        {
            using var writer = new GeometryWriter(new MemoryStream());
            // A definition with instances but no renderables is rejected, and so is Triangle(1),
            // which has renderables but no instances.
            Assert.Throws<ArgumentOutOfRangeException>(() => writer.Write(new GeometryDefinition { Instances = { new GeometryInstance() } }));
            Assert.Throws<ArgumentOutOfRangeException>(() => writer.Write(Triangle(1)));
        }

        [Fact]
        public void Reader_ReturnsNullForEmptyStreamAndStopsAtTruncation()
        {
            var empty = new MemoryStream();
            // For a stream written from an empty list, the reader returns null rather than an
            // empty list.
            GeometryWriter.WriteAll(empty, new List<GeometryDefinition>());
            empty.Position = 0;
            Assert.Null(GeometryReader.ReadAll(empty));

            var full = new MemoryStream();
            var definition = Triangle(1);
            definition.Instances.Add(new GeometryInstance { SourceId = 1 });
            GeometryWriter.WriteAll(full, new List<GeometryDefinition> { definition });
            // Dropping the last 3 bytes cuts the only definition short; the reader returns an
            // empty list instead of throwing.
            var truncated = new MemoryStream(full.ToArray(), 0, (int)full.Length - 3);
            Assert.Empty(GeometryReader.ReadAll(truncated));
        }
    }
}
