using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using Assemble.Api.Auth;

namespace Assemble.Api.Publish
{
	/// <summary>
	/// Plain HTTP calls to the site, carrying the credential's bearer token.
	/// </summary>
	public class AssembleClient : IDisposable
	{
		private readonly HttpClient _client;

		public AssembleClient(Uri site)
		{
			_client = new HttpClient { BaseAddress = site };
		}

		public AssembleClient(UserCredential credential) : this(credential?.SiteUri)
		{
			if (!string.IsNullOrEmpty(credential?.BearerToken))
				_client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", credential.BearerToken);
		}

		/// <summary>The response body; a failed status throws.</summary>
		public async Task<string> GetAsync(string path)
		{
			using (var response = await _client.GetAsync(path).ConfigureAwait(false))
			{
				response.EnsureSuccessStatusCode();
				return await response.Content.ReadAsStringAsync().ConfigureAwait(false);
			}
		}

		public void Dispose() => _client.Dispose();
	}
}
