/*
 * Carries the id of the takeoff view that the command acts on.
 */
namespace Assemble.Public.Data.Projects
{
	public class TransitionTakeoffViewCommand
	{
		public int TakeoffViewId { get; set; }
	}
}
