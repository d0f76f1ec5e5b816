using System.Collections.Generic;
using Assemble.Api.Projects;

namespace Assemble.Api.Publishing
{
	/// <summary>
	/// One unattended publish run of a host year: the site, its sign-in cookies and the projects to publish.
	/// </summary>
	public class BatchInfo
	{
		public BatchInfo(SiteInfo site, int? year)
		{
			Site = site;
			Year = year;
		}

		public SiteInfo Site { get; }
		public int? Year { get; }
		public List<ProjectInfo> Projects { get; set; } = new List<ProjectInfo>();
		public bool PublishAllSheets { get; set; }
		public bool ApplyVisibilityOverrides { get; set; }
		public Dictionary<string, string> Cookies { get; set; } = new Dictionary<string, string>();
	}
}
