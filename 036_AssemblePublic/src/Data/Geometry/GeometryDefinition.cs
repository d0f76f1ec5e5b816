/*
 * Pairs a list of renderables with the instances that place them. Each instance carries a source
 * document id, a source id and a 4x4 transform.
 */
using System.Collections.Generic;
using System.Numerics;

namespace Assemble.Public.Data.Geometry
{
	public class GeometryDefinition
	{
		public List<Renderable> Renderables { get; set; } = new List<Renderable>();
		public List<GeometryInstance> Instances { get; set; } = new List<GeometryInstance>();
	}

	public class GeometryInstance
	{
		public long SourceDocumentId { get; set; }
		public long SourceId { get; set; }
		public Matrix4x4 Transform { get; set; }
	}
}
