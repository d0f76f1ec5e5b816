/*
 * Stores server connections and model cookies as XML files in the Assemble folder under the user's
 * local application data. Reads go through ConfigurationTransaction: a file that fails to
 * deserialize is copied to a .damaged backup, deleted, and reported as an ApplicationException. A
 * failed write deletes the partly written file and returns false. Cookie keys and values and the
 * bearer token are passed through the Encrypt extension before saving and through Decrypt after
 * reading. Both Get methods are iterators, so file access and its exceptions happen on first
 * enumeration, not at the call.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using Assemble.Common.Extensions;
using Assemble.Publisher.Common.Models;
using NLog;

namespace Assemble.Publisher.Common
{
	public class XmlConfigurationProvider : IConfigurationProvider
	{
		static readonly Logger Logger = LogManager.GetCurrentClassLogger();

		#region Server Connections

		/// <summary>
		/// XmlSerializer needs the public parameterless constructor. The list-taking constructor
		/// copies the items.
		/// </summary>
		[Serializable, XmlRoot("ConnectionList")]
		[EditorBrowsable(EditorBrowsableState.Never)]
		[XmlInclude(typeof(ServerConnectionViewModel))]
		public class ServerConnectionsList
		{
			public ServerConnectionsList()
			{
			}

			public ServerConnectionsList(IEnumerable<ServerConnectionViewModel> items)
			{
				ServerConnectionViewModels = new List<ServerConnectionViewModel>(items);
			}

			public List<ServerConnectionViewModel> ServerConnectionViewModels { get; set; }
		}

		/// <summary>
		/// A plain key/value class, because XmlSerializer cannot serialize the Dictionary that
		/// ConnectionInfo uses for cookies.
		/// </summary>
		public class AuthCookieItem
		{
			public string Key { get; set; }
			public string Value { get; set; }

			public AuthCookieItem()
			{
			}

			public AuthCookieItem(string key, string value)
			{
				Key = key;
				Value = value;
			}

		}

		[EditorBrowsable(EditorBrowsableState.Never)]
		public class ServerConnectionViewModel
		{
			/// <summary>
			/// Starting with an empty list lets a connection with no cookies serialize and convert
			/// back without null checks.
			/// </summary>
			public List<AuthCookieItem> AuthCookies { get; set; } = new List<AuthCookieItem>();

			public ServerConnectionViewModel()
			{
			}

			public ServerConnectionViewModel(ConnectionInfo connInfo)
			{
				Guid = connInfo.Guid;
				Server = connInfo.Server;
				LastSelected = connInfo.LastUsed;
				BearerToken = connInfo.BearerToken;
				Email = connInfo.Email;
				AuthCookies = connInfo.AuthCookies.Select(kvp => new AuthCookieItem(kvp.Key, kvp.Value)).ToList();
				// Server is assigned again with any api- prefix stripped, overriding the raw value
				// set above. NameOfUser and EncryptedPassword are not copied here.
				Server = RemoveApiFromServerName(connInfo.Server);
			}

			public Guid Guid { get; set; }
			public string Server { get; set; }
			public string Email { get; set; }
			public string NameOfUser { get; set; }
			public string EncryptedPassword { get; set; }
			public bool LastSelected { get; set; }
			public string BearerToken { get; set; }

			/// <summary>
			/// An empty NameOfUser falls back to Email. Duplicate cookie keys make ToDictionary
			/// throw ArgumentException.
			/// </summary>
			public static implicit operator ConnectionInfo(ServerConnectionViewModel model)
			{
				var connectionInfo = new ConnectionInfo
				{
					Guid = model.Guid,
					Server = model.Server,
					BearerToken = model.BearerToken,
					Email = model.Email
				};
				connectionInfo.NameOfUser = string.IsNullOrEmpty(model.NameOfUser) ? model.Email : model.NameOfUser;
				connectionInfo.LastUsed = model.LastSelected;
				connectionInfo.AuthCookies = model.AuthCookies.ToDictionary(cookie => cookie.Key, cookie => cookie.Value);
				connectionInfo.Server = RemoveApiFromServerName(model.Server);

				return connectionInfo;
			}

			/// <summary>
			/// NameOfUser is not carried over, so files written through this operator store none,
			/// and reading them back yields Email as the name.
			/// </summary>
			public static implicit operator ServerConnectionViewModel(ConnectionInfo connInfo)
			{
				var model = new ServerConnectionViewModel
				{
					Guid = connInfo.Guid,
					Server = connInfo.Server,
					BearerToken = connInfo.BearerToken,
					Email = connInfo.Email,
					LastSelected = connInfo.LastUsed
				};

				model.AuthCookies = connInfo.AuthCookies.Select(kvp => new AuthCookieItem(kvp.Key, kvp.Value)).ToList();
				model.Server = RemoveApiFromServerName(connInfo.Server);

				return model;
			}

			public static string RemoveApiFromServerName(string serverName)
			{
				var toReturn = serverName;
				if (serverName.StartsWith("https://api-"))
				{
					toReturn = "https://" + serverName.Substring(12);
				}
				return toReturn;
			}
		}

		public IEnumerable<ConnectionInfo> GetServerConnections()
		{
			string configFile = Path.Combine(GetDataDirectory(), FILENAME_CONNECTIONS);
			ServerConnectionsList serverConnectionViewModels = null;

			// If the file is absent, disposing finds nothing to delete and the method yields
			// nothing.
			using (var config = new ConfigurationTransaction(configFile))
			{
				if (File.Exists(configFile))
				{
					try
					{
						var xSerializer = new XmlSerializer(typeof(ServerConnectionsList));
						using (var fileReader = new StreamReader(configFile))
						{
							serverConnectionViewModels = xSerializer.Deserialize(fileReader) as ServerConnectionsList;
						}
						config.Commit();
					}
					catch (Exception e)
					{
						Logger.Error("Error reading login history file, {0}", e.ToString());
						// The copy is made before Rollback deletes the file, so the damaged
						// contents survive as the .damaged file.
						BackupDamagedCopy(configFile);
						config.Rollback();
						throw new ApplicationException(@"Error reading login history file, " + configFile, e);
					}
				}
			}

			if (serverConnectionViewModels != null)
			{
				foreach (ServerConnectionViewModel model in serverConnectionViewModels.ServerConnectionViewModels)
				{
					// Cookies are decrypted in place, and a failure here propagates to the caller,
					// unlike the token below.
					foreach (var cookieItem in model.AuthCookies)
					{
						var decryptedKey = cookieItem.Key.Decrypt();
						var decryptedValue = cookieItem.Value.Decrypt();

						cookieItem.Key = decryptedKey;
						cookieItem.Value = decryptedValue;
					}

					// An empty token is skipped, matching the save side, which leaves empty tokens
					// unencrypted. If decryption throws, the token is kept as read.
					if (model.BearerToken.Length > 0)
					{
						try
						{
							model.BearerToken = model.BearerToken.Decrypt();
						}
						catch (Exception)
						{
						}
					}

					// The view model is converted to ConnectionInfo by the implicit operator,
					// which strips the api- prefix and fills NameOfUser.
					yield return model;
				}
			}
		}

		/// <summary>
		/// Encrypts the cookies and token on copies, so the caller's ConnectionInfo objects keep
		/// their plain values and a later save does not encrypt them twice.
		/// </summary>
		public bool SaveServerConnections(IEnumerable<ConnectionInfo> connections)
		{
			var connectionList = connections.Select(c => new ConnectionInfo(c)).ToList();
			foreach (var connectionInfo in connectionList)
			{
				var encryptedAuthCookies = new Dictionary<string, string>();
				foreach (var cookieItem in connectionInfo.AuthCookies)
				{
					var encryptedKey = cookieItem.Key.Encrypt();
					var encryptedValue = cookieItem.Value.Encrypt();
					encryptedAuthCookies.Add(encryptedKey, encryptedValue);
				}
				connectionInfo.AuthCookies = encryptedAuthCookies;
				// Empty tokens stay empty, so reading skips decrypting them.
				if (connectionInfo.BearerToken.Length > 0)
				{
					connectionInfo.BearerToken = connectionInfo.BearerToken.Encrypt();
				}
			}

			var dataDirectory = GetDataDirectory();
			if (!Directory.Exists(dataDirectory))
			{
				Directory.CreateDirectory(dataDirectory);
			}

			var serverConnectionViewModels = new ServerConnectionsList(connectionList.Select(x => (ServerConnectionViewModel)x));

			string configFile = Path.Combine(GetDataDirectory(), FILENAME_CONNECTIONS);
			using (var config = new ConfigurationTransaction(configFile))
			{
				try
				{
					var xSerializer = new XmlSerializer(typeof(ServerConnectionsList));
					// The existing file is truncated first, so a failed write followed by Rollback
					// leaves no connections file rather than the previous one.
					using (var fileWriter = new StreamWriter(configFile, false))
					{
						xSerializer.Serialize(fileWriter, serverConnectionViewModels);
					}
					config.Commit();
					return true;
				}
				catch (Exception e)
				{
					Logger.Error("Error writing configuration file, {0}", e.ToString());
					config.Rollback();
					return false;
				}
			}
		}
		#endregion

		#region Model Cookies

		/// <summary>
		/// XmlSerializer needs the public parameterless constructor. The list-taking constructor
		/// copies the cookies.
		/// </summary>
		[Serializable, XmlRoot("ModelCookies")]
		[EditorBrowsable(EditorBrowsableState.Never)]
		[XmlInclude(typeof(ModelCookie))]
		public class ModelCookieList
		{
			public ModelCookieList()
			{
			}

			public ModelCookieList(IEnumerable<ModelCookie> cookies)
			{
				Cookies = new List<ModelCookie>(cookies);
			}

			public List<ModelCookie> Cookies { get; set; }
		}

		/// <summary>
		/// Same read-and-recover pattern as GetServerConnections, but the cookies are returned
		/// exactly as stored, with no decryption.
		/// </summary>
		public IEnumerable<ModelCookie> GetModelCookies()
		{
			string configFile = Path.Combine(GetDataDirectory(), FILENAME_MODEL_COOKIES);
			ModelCookieList cookies = null;

			using (var config = new ConfigurationTransaction(configFile))
			{
				if (File.Exists(configFile))
				{
					try
					{
						var xSerializer = new XmlSerializer(typeof(ModelCookieList));
						using (var fileReader = new StreamReader(configFile))
						{
							cookies = xSerializer.Deserialize(fileReader) as ModelCookieList;
						}
						config.Commit();
					}
					catch (Exception e)
					{
						Logger.Error("Error reading model selection history file, {0}", e.ToString());
						BackupDamagedCopy(configFile);
						config.Rollback();
						throw new ApplicationException($"Error reading model selection history file, {configFile}", e);
					}
				}
			}

			if (cookies != null)
			{
				foreach (ModelCookie cookie in cookies.Cookies)
				{
					yield return cookie;
				}
			}
		}

		public bool SaveModelCookies(IEnumerable<ModelCookie> cookies)
		{
			var dataDirectory = GetDataDirectory();
			if (!Directory.Exists(dataDirectory))
			{
				Directory.CreateDirectory(dataDirectory);
			}

			var cookieList = new ModelCookieList(cookies);

			string configFile = Path.Combine(GetDataDirectory(), FILENAME_MODEL_COOKIES);
			using (var config = new ConfigurationTransaction(configFile))
			{
				try
				{
					var xSerializer = new XmlSerializer(typeof(ModelCookieList));
					// This constructor also overwrites the file, so a failure followed by Rollback
					// removes the previous contents.
					using (var fileWriter = new StreamWriter(configFile))
					{
						xSerializer.Serialize(fileWriter, cookieList);
					}
					config.Commit();
					return true;
				}
				catch (Exception e)
				{
					Logger.Error("Error writing model cookies file, {0}", e.ToString());
					config.Rollback();
					return false;
				}
			}
		}
		#endregion

		/// <summary>
		/// Any earlier .damaged copy is overwritten. A copy failure is only logged, so the caller's
		/// rollback and throw still happen.
		/// </summary>
		public void BackupDamagedCopy(string file)
		{
			if (File.Exists(file))
			{
				var backupFileName = file + ".damaged";
				try
				{
					File.Copy(file, backupFileName, true);
				}
				catch (Exception e)
				{
					Logger.Error("An error was encountered while attempting to save a backup copy of corrupted file \"{0}\" to \"{1}\".  {2}", file, backupFileName, e.Message);
				}
			}
		}

		/// <summary>
		/// Resolved on every call. The folder is per user and is created only by the save methods.
		/// </summary>
		static string GetDataDirectory()
		{
			var specialFolderPath = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
			return Path.Combine(specialFolderPath, APPDATA_SUBDIRECTORY);
		}

		private const string ENTROPY = "application";
		private const string APPDATA_SUBDIRECTORY = "Assemble";
		private const string FILENAME_CONNECTIONS = "Connections.xml";
		private const string FILENAME_MODEL_COOKIES = "ModelCookies.xml";
	}
}
