/*
 * Holds licensing status for serialization: whether a license was found, its type and expiry, user
 * and project limits and usage, and activity entries for each project.
 */
using System.Collections.Generic;

namespace Assemble.Public.Data.Licensing
{
	/// <summary>
	/// Model to hold and serialize all the licensing information
	/// </summary>
	public class LicenseInfoModel
	{
		public bool LicenseFound { get; set; }
		public string Expiration { get; set; }
		public string LicenseType { get; set; }
		public bool LicenseIsTrial { get; set; }
		/// <summary>
		/// The license counts as expiring once the days left fall to 7 or fewer for a trial and 14
		/// or fewer otherwise. For example, 10 days left is expiring for a non-trial license but
		/// not for a trial. Zero or negative days also count.
		/// </summary>
		public bool IsLicensingExpiring
		{
			get
			{
				return DaysUntilLicenseExpires <= (LicenseIsTrial ? 7 : 14);
			}
		}
		public int DaysUntilLicenseExpires { get; set; }
		/// <summary>
		/// User and project limits are strings, while the active counts are ints.
		/// </summary>
		public string UserCount { get; set; }
		public int ActiveUserCount { get; set; }
		public string ValidationError { get; set; }
		public string ProjectCount { get; set; }
		public int ActiveProjectCount { get; set; }
		public bool IsAtOrOverLicense { get; set; }
		public List<ActiveProjectInfo> ActiveProjectInfo { get; set; }
	}

	public class ActiveProjectInfo
	{
		public int ProjectId { get; set; }
		public string ProjectName { get; set; }
		public bool IsArchived { get; set; }
		public bool IsCurrentMonth { get; set; }
		public int EventYear { get; set; }
		public int EventMonth { get; set; }
		public int ActionsCount { get; set; }
		public bool IsActive { get; set; }
	}
}
