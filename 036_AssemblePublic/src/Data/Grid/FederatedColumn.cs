/*
 * Names a column by an id and a type string, which GridColumn joins into a federated id.
 */
namespace Assemble.Public.Data.Grid
{
	public class FederatedColumn
	{
		public string Id { get; set; }
		public string Type { get; set; }
	}
}
