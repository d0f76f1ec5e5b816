/*
 * Links a project to a reference of a named type, with the reference data kept as an untyped
 * object.
 */
namespace Assemble.Public.Data.Projects
{
	public class ProjectReference
	{
		public int Id { get; set; }

		public int ProjectId { get; set; }

		public string ReferenceType { get; set; }

		public object SerializedData { get; set; }
	}
}
