/*
 * Carries the id of a federated view as a single integer.
 */
namespace Assemble.Public.Data.Projects
{
	public class NewFederatedViewInfo
	{
		public int FederatedViewId { get; set; }
	}
}
