// A stand-in for Autodesk's RevitAddInUtility (the host is not here), written from the callers (007). The installed
// products come from the environment variable REVIT_INSTALLED_PRODUCTS: entries separated by ';', each
// "Revit<year>" or "Revit<year>=<all users add-in folder>". SaveAs writes the add-in manifest XML.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace Autodesk.RevitAddIns
{
	public enum RevitVersion
	{
		Unknown, Revit2020, Revit2021, Revit2022, Revit2023, Revit2024, Revit2025, Revit2026, Revit2027, Revit2028, Revit2029, Revit2030,
		Revit2031, Revit2032, Revit2033, Revit2034
	}

	public class RevitProduct
	{
		public RevitVersion Version { get; internal set; }
		public string Name { get; internal set; }
		public string InstallLocation { get; internal set; }
		public string AllUsersAddInFolder { get; internal set; }
		public string CurrentUserAddInFolder { get; internal set; }
	}

	public static class RevitProductUtility
	{
		public const string InstalledProductsVariable = "REVIT_INSTALLED_PRODUCTS";

		public static List<RevitProduct> GetAllInstalledRevitProducts()
		{
			var setting = Environment.GetEnvironmentVariable(InstalledProductsVariable) ?? "";
			return setting.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries).Select(entry =>
			{
				var parts = entry.Split(new[] { '=' }, 2);
				// Parsing ignores case and surrounding spaces but throws ArgumentException for a
				// name not in RevitVersion. For example, "revit2024" gives Revit2024 with year
				// "2024", and with no "=" part the all-users folder becomes
				// CommonApplicationData\Autodesk\Revit\Addins\2024.
				var version = (RevitVersion)Enum.Parse(typeof(RevitVersion), parts[0].Trim(), true);
				var year = version.ToString().Replace("Revit", "");
				return new RevitProduct
				{
					Version = version,
					Name = "Autodesk Revit " + year,
					InstallLocation = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Autodesk", "Revit " + year),
					AllUsersAddInFolder = parts.Length > 1 ? parts[1].Trim() : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Autodesk", "Revit", "Addins", year),
					CurrentUserAddInFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Autodesk", "Revit", "Addins", year)
				};
			}).ToList();
		}
	}

	public class RevitAddInApplication
	{
		public RevitAddInApplication(string name, string assemblyPath, Guid addInId, string fullClassName, string vendorId)
		{
			Name = name;
			Assembly = assemblyPath;
			AddInId = addInId;
			FullClassName = fullClassName;
			VendorId = vendorId;
		}

		public string Name { get; set; }
		public string Assembly { get; set; }
		public Guid AddInId { get; set; }
		public string FullClassName { get; set; }
		public string VendorId { get; set; }
	}

	public class RevitAddInManifest
	{
		public List<RevitAddInApplication> AddInApplications { get; } = new List<RevitAddInApplication>();

		public void SaveAs(string manifestFile)
		{
			new XDocument(new XElement("RevitAddIns", AddInApplications.Select(a => new XElement("AddIn", new XAttribute("Type", "Application"),
				new XElement("Name", a.Name), new XElement("Assembly", a.Assembly), new XElement("AddInId", a.AddInId.ToString().ToUpperInvariant()),
				new XElement("FullClassName", a.FullClassName), new XElement("VendorId", a.VendorId))))).Save(manifestFile);
		}
	}
}
