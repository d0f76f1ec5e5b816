/*
 * Describes projects to publish: each has a name and models, and each model has a location, a
 * version with name and comments, and possibly linked models of the same shape.
 */
using System.Collections.Generic;

namespace Assemble.Api.Projects
{
	public class ProjectInfo
	{
		public string Name { get; set; }
		public List<ModelInfo> Models { get; set; } = new List<ModelInfo>();
	}

	public class ModelInfo
	{
		public string Name { get; set; }
		public string Location { get; set; }
		public ModelVersionInfo Version { get; set; }
		/// <summary>
		/// Unlike Models, this list starts null, so readers must check it before use.
		/// </summary>
		public List<ModelInfo> LinkedModels { get; set; }
	}

	public class ModelVersionInfo
	{
		public string Name { get; set; }
		public string Comments { get; set; }
	}
}
