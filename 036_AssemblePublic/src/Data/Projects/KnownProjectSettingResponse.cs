/*
 * Returns a project setting together with error messages. Errors starts as an empty list so
 * callers can add to it without a null check.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Assemble.Public.Data.Projects
{
	public class KnownProjectSettingResponse
	{
		public KnownProjectSettingResponse()
		{
			Errors = new List<string>();
		}
		
		[DataMember]
		public ProjectConfigSetting Setting { get; set; }

		[DataMember]
		public List<string> Errors { get; set; }
	}
}
