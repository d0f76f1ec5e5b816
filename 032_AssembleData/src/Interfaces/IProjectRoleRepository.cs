using System.Collections.Generic;
using System.Threading.Tasks;

using Assemble.Public.Data;

namespace Assemble.Data.Interfaces
{
	/// <summary>
	/// Handles the database calls for project role (authentication).
	/// </summary>
	public interface IProjectRoleRepository
	{
		/// <summary>
		/// Determines that the target resource is either a public project or that the current user has access to.
		/// </summary>
		/// <param name="target">Target resource to query for.</param>
		/// <param name="roles">Roles that the user is allowed one of.</param>
		/// <param name="id">Target identifier.</param>
		/// <param name="userId">User identifier.</param>
		/// <returns>If user has access.</returns>
		Task<bool> UserHasAccess(TargetResource target, List<string> roles, string id, int userId);
	}
}
