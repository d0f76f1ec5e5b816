/*
 * Mesh renderable: vertex positions plus faces whose indices point into them, both starting as
 * empty lists.
 */
using System.Collections.Generic;
using System.Numerics;

namespace Assemble.Public.Data.Geometry
{
    public class Mesh : Renderable
    {
        public List<Vector3> Vertices { get; set; } = new List<Vector3>();
        public List<Face> Faces { get; set; } = new List<Face>();
    }
}
