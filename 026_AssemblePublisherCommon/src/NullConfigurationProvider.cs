/*
 * Keeps connections and model cookies in memory only. Each save replaces the stored list with a
 * copy of the input and always reports success.
 */
using System.Collections.Generic;
using Assemble.Publisher.Common.Models;

namespace Assemble.Publisher.Common
{
	public sealed class NullConfigurationProvider : IConfigurationProvider
	{
		public NullConfigurationProvider()
		{
			connections = new List<ConnectionInfo>();
			modelCookies = new List<Models.ModelCookie>();
		}

		public NullConfigurationProvider(IEnumerable<ConnectionInfo> connections)
			:this()
		{
			SaveServerConnections(connections);
		}

		/// <summary>
		/// Exposes the live list, so edits through it change what GetServerConnections returns
		/// until the next save replaces the list.
		/// </summary>
		public IList<ConnectionInfo> Connections => connections;

		public IList<Models.ModelCookie> ModelCookies => modelCookies;

		public IEnumerable<ConnectionInfo> GetServerConnections() => connections;

		public bool SaveServerConnections(IEnumerable<ConnectionInfo> connections)
		{
			// A new list is built, so later changes to the passed sequence are not seen.
			// References taken earlier still point to the old list. A null sequence makes the List
			// constructor throw.
			this.connections = new List<ConnectionInfo>(connections);
			return true;
		}

		public IEnumerable<Models.ModelCookie> GetModelCookies() => modelCookies;

		public bool SaveModelCookies(IEnumerable<Models.ModelCookie> cookies)
		{
			modelCookies = new List<Models.ModelCookie>(cookies);
			return true;
		}

		private List<ConnectionInfo> connections;

		private List<Models.ModelCookie> modelCookies;
	}
}
