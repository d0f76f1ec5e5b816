// A stand-in for KdSoft.CredentialManagement, written from the callers (014): a generic credential store of the
// current user, kept in an XML file in the user's application data folder, the secret protected for the current user.
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;

namespace KdSoft.CredentialManagement
{
	public class Credential
	{
		private static readonly object Sync = new object();

		public Credential(string target, string username, string password)
		{
			Target = target;
			Username = username;
			Password = password;
		}

		public string Target { get; }
		public string Username { get; }
		public string Password { get; }

		public static string StoreFile { get; set; } = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "KdSoft.CredentialManagement", "credentials.xml");

		/// <summary>Entries whose target equals the filter; a filter ending in '*' matches by prefix.</summary>
		public static Credential[] Enumerate(string targetFilter)
		{
			lock (Sync)
			{
				return Load().Elements("credential")
					.Where(e => targetFilter.EndsWith("*") ? ((string)e.Attribute("target")).StartsWith(targetFilter.TrimEnd('*')) : (string)e.Attribute("target") == targetFilter)
					.Select(e => new Credential((string)e.Attribute("target"), (string)e.Attribute("username"), Unprotect((string)e.Attribute("secret"))))
					.ToArray();
			}
		}

		/// <summary>
		/// Entries are matched by target and username together, so one target can hold several
		/// entries here, whereas the Windows credential store keeps one generic credential per
		/// target name and overwrites it.
		/// </summary>
		public void Write()
		{
			lock (Sync)
			{
				var root = Load();
				Find(root).Remove();
				root.Add(new XElement("credential", new XAttribute("target", Target), Username == null ? null : new XAttribute("username", Username),
					Password == null ? null : new XAttribute("secret", Protect(Password))));
				Save(root);
			}
		}

		public void Delete()
		{
			lock (Sync)
			{
				var root = Load();
				var entries = Find(root).ToList();
				if (entries.Count == 0) throw new InvalidOperationException($"No credential for '{Target}' and '{Username}'");
				entries.Remove();
				Save(root);
			}
		}

		private System.Collections.Generic.IEnumerable<XElement> Find(XElement root) => root.Elements("credential")
			.Where(e => (string)e.Attribute("target") == Target && (string)e.Attribute("username") == Username);

		private static XElement Load() => File.Exists(StoreFile) ? XElement.Load(StoreFile) : new XElement("credentials");

		private static void Save(XElement root)
		{
			Directory.CreateDirectory(Path.GetDirectoryName(StoreFile));
			root.Save(StoreFile);
		}

		private static string Protect(string secret) =>
			Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(secret), null, DataProtectionScope.CurrentUser));

		private static string Unprotect(string secret) =>
			secret == null ? null : Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(secret), null, DataProtectionScope.CurrentUser));
	}
}
