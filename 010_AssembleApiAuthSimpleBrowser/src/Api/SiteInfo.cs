/*
 * Groups a site's address with its sign-in authority, client id and user email.
 */
using System;

namespace Assemble.Api
{
	public class SiteInfo
	{
		public Uri Url { get; set; }
		public string Authority { get; set; }
		public string ClientId { get; set; }
		public string EmailAddress { get; set; }
	}
}
