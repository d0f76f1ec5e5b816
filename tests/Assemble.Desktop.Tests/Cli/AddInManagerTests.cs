/*
 * Runs the add-in manager's command line in-process and checks that install writes a Revit add-in
 * manifest into the folder of the listed 2027 product, and that uninstall removes it. The list of
 * installed products comes from an environment variable that points at a fresh temp folder.
 */
using System;
using System.IO;
using Assemble.Publisher.AddInManager;
using Xunit;

namespace Assemble.Desktop.Tests.Cli
{
    public class AddInManagerTests
    {
        /// <summary>
        /// Invokes the entry point of the assembly that holds RevitApplicationHelper, so the
        /// command-line code runs without a separate process; the args array is wrapped in an
        /// object[] because Invoke takes the method's parameters as an array.
        /// </summary>
        private static void Run(params string[] args) => typeof(RevitApplicationHelper).Assembly.EntryPoint.Invoke(null, new object[] { args });

        [Fact]
        public void InstallWritesTheManifestForTheInstalledProduct_UninstallRemovesIt()
        {
            var addIns = Path.Combine(Path.GetTempPath(), "asm-addins-" + Guid.NewGuid().ToString("N"));
            // Entries are name=folder pairs separated by ';'. The 2023 entry points at a folder
            // that the assertions below require never to be created.
            Environment.SetEnvironmentVariable("REVIT_INSTALLED_PRODUCTS", "Revit2027=" + addIns + ";Revit2023=" + addIns + "-old");
            try
            {
                Run("-m", "install");
                var manifest = File.ReadAllText(Path.Combine(addIns, "zzzAssemble.addin"));
                Assert.Contains("<FullClassName>Assemble.Publisher.Revit.Application</FullClassName>", manifest);
                Assert.Contains("Assemble.Publisher.Revit.2027.dll</Assembly>", manifest);
                Assert.False(Directory.Exists(addIns + "-old"));

                Run("-m", "uninstall");
                Assert.False(File.Exists(Path.Combine(addIns, "zzzAssemble.addin")));
            }
            finally
            {
                // Cleared in finally so later tests in the same process do not inherit the fake
                // product list.
                Environment.SetEnvironmentVariable("REVIT_INSTALLED_PRODUCTS", null);
                if (Directory.Exists(addIns)) Directory.Delete(addIns, true);
            }
        }
    }
}
