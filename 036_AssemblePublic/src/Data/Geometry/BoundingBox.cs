/*
 * Computes and holds an axis-aligned box around a set of points, taking the minimum and maximum of
 * each axis separately, and prints itself as "Min to Max".
 */
using System.Collections.Generic;
using System.Linq;
using System.Numerics;


namespace Assemble.Public.Data.Geometry
{
		public class BoundingBox
		{
			/// <summary>
			/// The sequence is enumerated six times, once per axis and bound; an empty sequence
			/// makes Enumerable.Min throw InvalidOperationException.
			/// </summary>
			public static BoundingBox FromVertices( IEnumerable<Vector3> vertices )
			{
				return new BoundingBox
				{
					Min = new Vector3( vertices.Min( v => v.X ), vertices.Min( v => v.Y ), vertices.Min( v => v.Z ) ),
					Max = new Vector3( vertices.Max( v => v.X ), vertices.Max( v => v.Y ), vertices.Max( v => v.Z ) )
				};
			}
	
			public Vector3 Min { get; set; }
			public Vector3 Max { get; set; }
	
			public override string ToString()
			{
				return $"{Min} to {Max}";
			}
		}
}
