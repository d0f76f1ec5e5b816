using System;
using System.IO;
using System.Linq;
using Assemble.Public.Data.Geometry;

namespace Assemble.Domain.Entities.Graphics
{
    /// <summary>
    /// Geometry model graphics metadata class.
    /// </summary>
    public class GeometryMetadata : GraphicsMetadata
    {
        #region GEOMETRY DEFINITION STATISTICS

        /// <summary>
        /// Summary of geometry definition statistics
        /// </summary>
        public class GeometryDefinitionStatistics
        {
            /// <summary>
            /// CTor that takes a geometry definition
            /// </summary>
            /// <param name="definition"></param>
            public GeometryDefinitionStatistics(GeometryDefinition definition)
            {
                // Every renderable must be a Mesh. Any other type throws InvalidCastException when
                // the sums below enumerate the sequence.
                var meshes = definition.Renderables.Cast<Mesh>();
                int vertexCount = meshes.Sum(m => m.Vertices.Count);
                this.VertexCount = vertexCount;
                // This counts face indices, not faces. For example, two triangles give 6.
                this.IndexCount = meshes.Sum(m => m.Faces.Sum(f => f.Indices.Count));
                this.InstanceCount = definition.Instances.Count;
                // A definition with no instances throws here from First().
                this.FirstInstance = new GeometryInstanceStatistics(definition.Instances.First());
            }

            /// <summary>
            /// Gets or sets the vertex count
            /// </summary>
            public int VertexCount { get; set; }

            /// <summary>
            /// Gets or sets the instance count
            /// </summary>
            public int InstanceCount { get; set; }

            /// <summary>
            /// Gets or sets the index count
            /// </summary>
            public int IndexCount { get; set; }

            /// <summary>
            /// Gets or sets the first instance
            /// </summary>
            public GeometryInstanceStatistics FirstInstance { get; set; }
        }

        /// <summary>
        /// Summary of geometry instance statistics
        /// </summary>
        public class GeometryInstanceStatistics
        {
            /// <summary>
            /// CTor for an instance
            /// </summary>
            /// <param name="instance"></param>
            public GeometryInstanceStatistics(GeometryInstance instance)
            {
                this.SourceDocumentId = instance.SourceDocumentId;
                this.SourceId = instance.SourceId;
            }

            /// <summary>
            /// Gets or sets the SourceDocumentId
            /// </summary>
            public long SourceDocumentId { get; set; }

            /// <summary>
            /// Gets or sets the SourceId
            /// </summary>
            public long SourceId { get; set; }
        }
        #endregion

        #region CONSTRUCTOR
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="organizationId"></param>
        /// <param name="modelVersion"></param>
        /// <param name="agzFile"></param>
        public GeometryMetadata(int organizationId, ModelVersion modelVersion, FileInfo agzFile) : base(organizationId, modelVersion)
        {
            this.ProcessGeometry(agzFile);
        }

        private void ProcessGeometry(FileInfo agzFile)
        {
            try
            {
                // The file stream is disposed after the gzip stream, which wraps it.
                using (FileStream fsAGZ = agzFile.OpenRead())
                using (var gzipStream = new System.IO.Compression.GZipStream(fsAGZ, System.IO.Compression.CompressionMode.Decompress))
                {
                    var geometries = GeometryReader.ReadAll(gzipStream);
                    var geometryDefinitionsSummaries = geometries.Select(gd => new GeometryDefinitionStatistics(gd)).ToList();
                    // Vertices are weighted by how often each definition is placed. For example,
                    // 100 vertices × 3 instances plus 50 × 1 gives 350.
                    this.TotalVertices = geometryDefinitionsSummaries.Sum(stat => stat.VertexCount * stat.InstanceCount);
                    // A file with no definitions throws here. On ties, the earliest definition
                    // wins because the sort is stable.
                    this.MostVerticesDefinition = geometryDefinitionsSummaries.OrderByDescending(stat => stat.VertexCount).First();
                    this.MostInstancesDefinition = geometryDefinitionsSummaries.OrderByDescending(stat => stat.InstanceCount).First();
                }
            }
            catch (Exception ex)
            {
                // Any read or statistics failure is rethrown with the file path, keeping the
                // original error as the inner exception.
                throw new Exception("Cannot process agz file " + agzFile.FullName, ex);
            }
        }
        #endregion

        #region PUBLIC PROPERTIES
        /// <summary>
        /// Gets or sets the TotalVertices
        /// </summary>
        public int TotalVertices { get; set; }

        /// <summary>
        /// Gets or sets the MostVerticesDefinition
        /// </summary>
        public GeometryDefinitionStatistics MostVerticesDefinition { get; set; }

        /// <summary>
        /// Gets or sets the MostInstancesDefinition
        /// </summary>
        public GeometryDefinitionStatistics MostInstancesDefinition { get; set; }
        #endregion

        #region NON ANALYZING CONSTRUCTOR, USED BY AUTOMAPPER
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="organizationId"></param>
        /// <param name="modelVersion"></param>
        /// 
        public GeometryMetadata(int organizationId, ModelVersion modelVersion) : base(organizationId, modelVersion)
        {
        }

        /// <summary>
        /// Default ctor
        /// </summary>
        public GeometryMetadata()
        {
        }
        #endregion
    }
}
