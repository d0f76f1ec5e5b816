/*
 * Describes one polygon of a mesh as a list of vertex indices plus the material it is drawn with.
 */
using System.Collections.Generic;

namespace Assemble.Public.Data.Geometry
{
	public class Face
	{
		public List<int> Indices { get; set; } = new List<int>();
		public Material Material { get; set; }
	}
}
