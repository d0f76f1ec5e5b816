using System.Collections.Generic;

namespace Assemble.Public.Data.Projects
{
	/// <summary>
	/// The request object to update a Filter from an Import.
	/// </summary>
	public class UpdateFromImportRequest
	{
		/// <summary>
		/// Tickets is not initialized and may be null after deserialization.
		/// </summary>
		public List<string> Tickets { get; set; }
	}
}
