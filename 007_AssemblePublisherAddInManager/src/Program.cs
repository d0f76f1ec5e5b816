/*
 * Parses the command line into Options and acts on the mode. "certinstall" installs the embedded
 * certificate, "install" writes one all-users add-in manifest per installed Revit 2024–2034
 * pointing at the matching version-specific DLL, and "uninstall" deletes the manifests. An
 * exception inside a mode prints its message, sets exit code 1 and waits for Enter.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Autodesk.RevitAddIns;
using CommandLine;

namespace Assemble.Publisher.AddInManager
{
    internal static class Program
    {
        /// <summary>
        /// Mode values are matched case-sensitively by the switch, and any other value does
        /// nothing.
        /// </summary>
        private const string CliSilentInstall = "install";
        private const string CliSilentUninstall = "uninstall";
        private const string CliCertInstall = "certinstall";
        [STAThread]
        private static void Main(string[] args)
        {
            ProcessCommandLineArguments(args);
        }

        private static void ProcessCommandLineArguments(string[] args)
        {
            var results = Parser.Default.ParseArguments<Options>(args);

            // On a parse failure nothing beyond the parser's own output runs.
            if (results.Tag == ParserResultType.Parsed)
            {
                results.WithParsed(options =>
                {
                    // Built before the switch for every mode, but only install reads it; uninstall
                    // works from all installed products through the helper.
                    var products = RevitProductUtility.GetAllInstalledRevitProducts()
                        .Where(product => product.Version == RevitVersion.Revit2024 ||
                            product.Version == RevitVersion.Revit2025 ||
                            product.Version == RevitVersion.Revit2026 ||
                            product.Version == RevitVersion.Revit2027 ||
                            product.Version == RevitVersion.Revit2028 ||
                            product.Version == RevitVersion.Revit2029 ||
                            product.Version == RevitVersion.Revit2030 ||
                            product.Version == RevitVersion.Revit2031 ||
                            product.Version == RevitVersion.Revit2032 ||
                            product.Version == RevitVersion.Revit2033 ||
                            product.Version == RevitVersion.Revit2034).ToList();
                    
                    try
                    {
                        switch (options.Mode)
                        {
                            case CliCertInstall:
                                CertificateInstaller.Install();
                                break;

                            case CliSilentInstall:
                                // Location is the executable's own path, so Parent is the folder
                                // holding the executable.
                                var currentDirectory = new DirectoryInfo(Assembly.GetExecutingAssembly().Location);

                                foreach (var product in products)
                                {
                                    // Default DLL folder; it is kept when the search below finds
                                    // nothing, and the manifest is still written.
                                    var directory = currentDirectory.Parent.FullName;
                                    var addInFileName = $"Assemble.Publisher.Revit.{product.Version.Number()}.dll";

                                    if (options.Developer)
                                    {
                                        // From the executable's folder, this ancestor is three
                                        // levels higher; if it does not exist, no search runs and
                                        // the default folder is kept.
                                        if (currentDirectory.Parent.Parent.Parent.Parent != null)
                                        {
                                            // Recursive search that takes the first match, e.g.
                                            // Assemble.Publisher.Revit.2025.dll for Revit 2025.
                                            var file = Directory.GetFiles(currentDirectory.Parent.Parent.Parent.Parent.FullName, addInFileName, SearchOption.AllDirectories).FirstOrDefault();

                                            if (file != null)
                                            {
                                                directory = Path.GetDirectoryName(file);
                                            }
                                            else
                                            {
                                                Console.WriteLine($"WARNING: Failed to locate {addInFileName}, skipping...");
                                                // In developer mode a missing DLL skips only this
                                                // product; the remaining products still get
                                                // manifests.
                                                continue;
                                            }
                                        }
                                    }
                                    else
                                    {
                                        // Release layout: the DLL may sit in any subfolder below
                                        // the executable.
                                        var file = Directory.GetFiles(directory, addInFileName, SearchOption.AllDirectories).FirstOrDefault();

                                        if (file != null)
                                        {
                                            directory = Path.GetDirectoryName(file);
                                        }
                                    }
                                    
                                    // false selects the all-users add-in folder, so writing there
                                    // may need elevated rights.
                                    RevitApplicationHelper.CreateRevitAddInManifestFile(false, directory, product);
                                }

                                break;

                            case CliSilentUninstall:
                                RevitApplicationHelper.RemoveRevitManifestFile(false);
                                break;
                        }
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine(ex.Message);
                        Environment.ExitCode = 1;
                        // Waits for Enter so the message stays visible before the process exits.
                        Console.ReadLine();
                    }
                });
            }
        }
    }
}
