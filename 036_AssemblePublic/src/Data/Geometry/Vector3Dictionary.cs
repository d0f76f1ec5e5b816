/*
 * Maps vertices to sequential indices using approximate equality, and keeps them in first-seen
 * order, so index i is the i-th element of Ordered.
 */
using System.Collections.Generic;
using System.Numerics;

namespace Assemble.Public.Data.Geometry
{
    public class Vector3Dictionary : Dictionary<Vector3, int>
    {
        private readonly List<Vector3> _vertices = new List<Vector3>();

        public Vector3Dictionary() : base(new Vector3AlmostEqualComparer())
        {
        }

        public int AddVertex(Vector3 p)
        {
            var found = TryGetValue(p, out int index);

            // A vertex within tolerance of a stored one reuses that index; otherwise the new index
            // is the current count. Adding a, then b, then a point near a returns 0, 1, 0.
            if (found) return index;
            
            var i = Count;
            this[p] = i;
            _vertices.Add(p);
            return i;
        }        
        
        public IReadOnlyCollection<Vector3> Ordered => _vertices.AsReadOnly();
    }
}
