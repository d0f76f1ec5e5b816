/*
 * Records a project's unit type name and whether that unit type is metric.
 */
namespace Assemble.Public.Data.Projects
{
	public class ProjectUnitType : PublicDataObject
	{
		public string UnitType { get; set; }
		public bool IsMetric { get; set; }
		public int ProjectId { get; set; }
	}
}
