/*
 * Locates Revit folders through RevitProductUtility and writes or removes the manifest that
 * registers Assemble.Publisher.Revit.<version>.dll with Revit. Create and remove share the file
 * name and the rule that sends pre-2027 all-users manifests to the common application data folder,
 * so remove finds what create wrote.
 */
using Autodesk.RevitAddIns;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Assemble.Publisher.AddInManager
{
    public static class RevitApplicationHelper
    {
        /// <summary>
        /// Same name in every folder, so each folder holds at most one such manifest.
        /// </summary>
        private const string RevitAssembleAddInManifestFileName = "zzzAssemble.addin";
        /// <summary>
        /// {0} takes the year digits, giving e.g. Assemble.Publisher.Revit.2025.dll; Program builds
        /// the same name itself.
        /// </summary>
        public const string RevitAssembleAddIn = "Assemble.Publisher.Revit.{0}.dll";
        private const string RevitAssembleAddInAppClassName = "Assemble.Publisher.Revit.Application";
        private const string RevitAssembleVendorId = "IxviLin";
        /// <summary>
        /// Versions below this value get their all-users manifest under the common application data
        /// folder.
        /// </summary>
        private const int RevitVersion2027 = 2027;

        /// <summary>
        /// One folder per installed product, either the per-user or the all-users add-in folder.
        /// </summary>
        public static IEnumerable<string> GetRevitAddInFolders(bool currentUserOnly)
        {
            return RevitProductUtility.GetAllInstalledRevitProducts()
                .Select(
                    product => (currentUserOnly
                        ? product.CurrentUserAddInFolder
                        : product.AllUsersAddInFolder)
                );
        }

        /// <summary>
        /// Case-insensitive name match; returns the first product's install location, or null when
        /// none matches.
        /// </summary>
        public static String GetRevitInstallationFolder(string productName)
        {
            return RevitProductUtility.GetAllInstalledRevitProducts()
                .Where(revitProduct =>
                    String.Compare(revitProduct.Name, productName, StringComparison.OrdinalIgnoreCase) == 0)
                .Select(revitProduct =>
                    revitProduct.InstallLocation)
                .FirstOrDefault();
        }

        /// <summary>
        /// FileInfo only turns the path into an absolute one; the DLL is not checked for existence.
        /// </summary>
        public static void CreateRevitAddInManifestFile(bool currentUserOnly, string directory, RevitProduct product)
        {
            var revitFileVersion = product.Version.Number();

            var revitAddInManifest = new RevitAddInManifest();

            var f = new FileInfo(Path.Combine(directory, string.Format(RevitAssembleAddIn, revitFileVersion)));

            // A fresh GUID on every call gives each reinstall a new add-in id.
            var revitAddInApplication = new RevitAddInApplication("Assemble", f.FullName,
                Guid.NewGuid(),
                RevitAssembleAddInAppClassName,
                RevitAssembleVendorId);

            revitAddInManifest.AddInApplications.Add(revitAddInApplication);

            var addinFolder = currentUserOnly ? product.CurrentUserAddInFolder : product.AllUsersAddInFolder;

            // Throws if the digits are not numeric. For example, 2025 with all users maps to
            // CommonApplicationData\Autodesk\Revit\Addins\2025, while 2027 keeps the product's
            // AllUsersAddInFolder.
            if (int.Parse(revitFileVersion) < RevitVersion2027 && !currentUserOnly)
            {
                addinFolder = Path.Combine(new string[]
                {
                    Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                    "Autodesk", "Revit", "Addins", revitFileVersion
                });
            }

            if (!Directory.Exists(addinFolder))
            {
                // Creates any missing parent folders as well.
                Directory.CreateDirectory(addinFolder);
            }

            revitAddInManifest.SaveAs(Path.Combine(addinFolder, RevitAssembleAddInManifestFileName));
        }

        /// <summary>
        /// A value containing "Revit.exe.config" is treated as a path and returned unchanged;
        /// otherwise it must be the name of an installed product.
        /// </summary>
        public static string GetRevitConfigurationFile(string productNameOrPath)
        {
            if (productNameOrPath.Contains("Revit.exe.config"))
            {
                return productNameOrPath;
            }

            // First check 2027+ path (Program subfolder)
            var newPath = Path.Combine(GetRevitInstallationFolder(productNameOrPath), "Program\\Revit.exe.config");
            if (File.Exists(newPath))
            {
                return newPath;
            }

            // Fall back to legacy path (root folder)
            return Path.Combine(GetRevitInstallationFolder(productNameOrPath), "Revit.exe.config");
        }

        /// <summary>
        /// Missing folders are skipped, and a folder without the manifest is ignored because
        /// File.Delete does not throw for a missing file.
        /// </summary>
        public static void RemoveRevitManifestFile(bool currentUserOnly)
        {
            var addInFolders = GetRevitAddInFolders(currentUserOnly).ToList();

            // Before 2027, the all-users manifest is written to the common application data folder.
            if (!currentUserOnly)
            {
                // Compares enum values, mirroring the pre-2027 branch in
                // CreateRevitAddInManifestFile.
                addInFolders.AddRange(RevitProductUtility.GetAllInstalledRevitProducts()
                    .Where(product => product.Version < RevitVersion.Revit2027)
                    .Select(product => Path.Combine(new string[]
                    {
                        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                        "Autodesk", "Revit", "Addins", product.Version.Number()
                    })));
            }

            foreach (var folder in addInFolders)
            {
                if (!Directory.Exists(folder))
                {
                    continue;
                }

                File.Delete(Path.Combine(folder, RevitAssembleAddInManifestFileName));
            }
        }
    }
}
