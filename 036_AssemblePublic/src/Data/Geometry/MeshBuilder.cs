/*
 * Builds a mesh from triangles. Each vertex is deduplicated through a tolerance-based
 * Vector3Dictionary, and the resulting indices are appended to the current face, which carries a
 * material. Build merges faces with equal materials into one face and returns the unique vertices
 * in first-seen order.
 */
using System.Collections.Generic;
using System.Linq;
using System.Numerics;

namespace Assemble.Public.Data.Geometry
{
    public class MeshBuilder
    {
        private readonly Material _defaultMaterial;

        private readonly List<Face> _faces = new List<Face>();
        /// <summary>
        /// Face that AddTriangle appends to; it stays null until AddFace or SetCurrentFace sets it.
        /// </summary>
        private Face _currentFace;
        public List<Face> Faces => _faces;

        public int VertexCount => _vertices.Keys.Count;
        private int _indexCount = 0;
        public int IndexCount => _indexCount;
        
        public MeshBuilder(Material defaultMaterial)
        {
            _defaultMaterial = defaultMaterial;
            _vertices = new Vector3Dictionary();
        }

        private readonly Vector3Dictionary _vertices;

        public Vector3Dictionary Vertices => _vertices;

        public void AddFace(Material material = null)
        {
            // A null material means the builder's default. Each call starts a new face even when
            // an equal material already exists, and Build merges them later.
            _currentFace = new Face { Material = material ?? _defaultMaterial };
            _faces.Add(_currentFace);
        }

        public bool SetCurrentFace(Color materialColor)
        {
            // Makes the first face with a matching color current. When none matches, it returns
            // false and leaves the current face unchanged.
            foreach (var face in Faces)
            {
                if (face.Material.Color.Equals(materialColor))
                {
                    _currentFace = face;
                    return true;
                }
            }
            return false;
        }

        public void AddTriangle(Vector3 p1, Vector3 p2, Vector3 p3)
        {
            // The first triangle added without a face creates one with the default material.
            if (_currentFace == null) AddFace();

            var tri = new[] {
                _vertices.AddVertex(p1),
                _vertices.AddVertex(p2),
                _vertices.AddVertex(p3)
            };

            _currentFace.Indices.AddRange(tri);
            // Counts indices, three per triangle, not unique vertices; two triangles sharing an
            // edge give IndexCount 6 but VertexCount 4.
            _indexCount += 3;
        }

        public Mesh Build()
        {
            // Faces are grouped by Material equality, meaning by color. A lone face is reused as
            // is, and several are concatenated, in order, into a new face.
            return new Mesh
            {
                Vertices = _vertices.Ordered.ToList(),
                Faces = Faces
                    .GroupBy(f => f.Material)
                    .Select(
                        g => g.Count() == 1 ? 
                            g.First() : new Face { Material = g.Key, Indices = g.SelectMany(f => f.Indices).ToList() })
                    .ToList()
            };
        }
    }
}
