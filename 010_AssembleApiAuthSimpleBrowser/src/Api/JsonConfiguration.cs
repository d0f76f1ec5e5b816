using Newtonsoft.Json;

namespace Assemble.Api
{
	/// <summary>
	/// Settings of the batch files the CLI writes and the add-in reads.
	/// </summary>
	public static class JsonConfiguration
	{
		public static JsonSerializerSettings Settings { get; } = new JsonSerializerSettings
		{
			Formatting = Formatting.Indented,
			NullValueHandling = NullValueHandling.Ignore
		};
	}
}
