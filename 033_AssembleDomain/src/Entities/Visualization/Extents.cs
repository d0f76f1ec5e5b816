/*
 * Axis-aligned bounding box that grows one vertex at a time and reports the volume it spans.
 */
using System;
using System.Numerics;
using System.Runtime.Serialization;

namespace Assemble.Domain.Entities.Visualization
{
    [Serializable]
    [DataContract]
    public class Extents
    {
        /// <summary>
        /// Starting at positive and negative infinity means the first Add sets both corners to that
        /// vertex. Each later Add only widens the box.
        /// </summary>
        private Vector3 _minVector = new Vector3(float.PositiveInfinity, float.PositiveInfinity, float.PositiveInfinity);
        private Vector3 _maxVector = new Vector3(float.NegativeInfinity, float.NegativeInfinity, float.NegativeInfinity);

        public void Add(Vector3 vertex)
        {
            _minVector.X = Math.Min(vertex.X, _minVector.X);
            _minVector.Y = Math.Min(vertex.Y, _minVector.Y);
            _minVector.Z = Math.Min(vertex.Z, _minVector.Z);

            _maxVector.X = Math.Max(vertex.X, _maxVector.X);
            _maxVector.Y = Math.Max(vertex.Y, _maxVector.Y);
            _maxVector.Z = Math.Max(vertex.Z, _maxVector.Z);
        }

        [DataMember]
        public Vector3 MinVector
        {
            get { return _minVector; }
            set { _minVector = value; }
        }
        [DataMember]
        public Vector3 MaxVector
        {
            get { return _maxVector; }
            set { _maxVector = value; }
        }

        /// <summary>
        /// Computed in float and then widened to double. For corners (0,0,0) and (2,3,4) the result
        /// is 24. Before any Add, each span is negative infinity, so the volume is negative
        /// infinity.
        /// </summary>
        public double Volume
        {
            get
            {
                return
                    Convert.ToDouble((_maxVector.X - _minVector.X) * (_maxVector.Y - _minVector.Y) *
                                     (_maxVector.Z - _minVector.Z));
            }
        }
    }
}
