/*
 * Defines the messages for sharing views: a settings command, a request naming view ids along with
 * client data, and a result listing the shared views. The client data and the result each carry a
 * passthrough string dictionary that starts empty.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;

namespace Assemble.Public.Data.Projects
{
	public class ShareSettingsCommand
	{
		public int Id { get; set; }
		/// <summary>
		/// The policy is an int and the settings are a single string.
		/// </summary>
		public int SharingPolicy { get; set; }
		public string SharingSettings { get; set; }
	}

	public class ShareViewsRequest
	{
		public ShareViewsClientData ClientData { get; set; }
		public List<int> ViewIds { get; set; }
	}

	public class ShareViewsClientData
	{
		public string ClientId { get; set; }

		/// <summary>
		/// Data passed from the client that is handed back unchanged
		/// with the result of sharing the views.
		/// </summary>
		public Dictionary<string, string> PassthroughData { get; set; } = new Dictionary<string, string>();
	}

	public class ShareViewsResult
	{
		/// <summary>
		/// Both collections start empty, so a result with nothing shared still serializes with an
		/// empty list and dictionary.
		/// </summary>
		public List<SharedView> SharedViews { get; set; } = new List<SharedView>();
		public Dictionary<string, string> PassthroughData { get; set; } = new Dictionary<string, string>();
	}

	public class SharedView
	{
		public string Name { get; set; }
		/// <summary>
		/// The share token is a Guid, unlike the string token in SharedViewHandoff.
		/// </summary>
		public Guid ShareToken { get; set; }
		public string ShareType { get; set; }
		public string ProjectName { get; set; }
		public string AddedBy { get; set; }
		public DateTime DateAdded { get; set; }
		public string Url { get; set; }
	}

	public class SharedViewHandoff
	{
		/// <summary>
		/// JSON uses the names x-clientid and x-sharedview instead of the property names, while
		/// ViewId keeps its own name.
		/// </summary>
		[JsonProperty("x-clientid")]
		public string ClientId { get; set; }
		[JsonProperty("x-sharedview")]
		public string SharedViewToken { get; set; }
		public string ViewId { get; set; }
	}
}
