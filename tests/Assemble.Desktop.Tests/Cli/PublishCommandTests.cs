/*
 * Runs the publish command end to end against a SignInSite server started for each test, over
 * model files written into a fresh temp root. In debug mode the command writes one
 * "<year>-batch.json" per Revit year into that root, and the tests deserialize and inspect those
 * files. When the command stops early, a memory log target captures the reason. MakeRevitFile
 * builds the smallest compound file these tests need: a BasicFileInfo stream holding the version,
 * and a TransmissionData stream listing the links.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using Assemble.Api.Publishing;
using Assemble.Common.Extensions;
using Assemble.Publishing;
using Newtonsoft.Json;
using NLog;
using NLog.Config;
using NLog.Targets;
using OpenMcdf;
using Xunit;

namespace Assemble.Desktop.Tests.Cli
{
    /// <summary>
    /// Sharing the "SignInWindow" collection with the sign-in tests makes xUnit run these classes
    /// one after another instead of in parallel.
    /// </summary>
    [Collection("SignInWindow")]
    public class PublishCommandTests : IDisposable
    {
        /// <summary>
        /// Each test instance gets its own site and root folder; Dispose stops the site and deletes
        /// the root with everything in it.
        /// </summary>
        private readonly SignInSite.Server _site = new SignInSite.Server();
        private readonly DirectoryInfo _root = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "asm-cli-" + Guid.NewGuid().ToString("N")));

        public PublishCommandTests()
        {
            // The command may open the WinForms sign-in window, which needs a display.
            Client.XDisplay.Ensure();
        }

        public void Dispose()
        {
            _site.Dispose();
            _root.Delete(true);
        }

        /// <summary>A model file as an OLE compound file with the BasicFileInfo and TransmissionData streams.</summary>
        internal static void MakeRevitFile(string path, int? year, params string[] links)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            using (var root = RootStorage.Create(path))
            {
                using (var info = root.CreateStream("BasicFileInfo"))
                {
                    // The text is written as UTF-16. With a year it carries a "Format: <year>"
                    // line; with null that line is left out, which is how
                    // Publish_StopsWithoutBatch produces a file of unknown version.
                    var bytes = Encoding.Unicode.GetBytes(year.HasValue ? $"\0Worksharing: Not enabled\r\nFormat: {year}\r\nBuild: 20230308_1635(x64)\r\n" : "\0Worksharing: Not enabled\r\n");
                    info.Write(bytes, 0, bytes.Length);
                }
                using (var transmission = root.CreateStream("TransmissionData"))
                {
                    // One ExternalFileReference of type "Revit Link" with a relative desired path
                    // per link. For example, links = { "Mep_v1.rvt" } gives exactly one reference.
                    var references = string.Concat(links.Select(l => $"<ExternalFileReference><ElementId>1</ElementId><ExternalFileReferenceType>Revit Link</ExternalFileReferenceType>" +
                        $"<DesiredPath>{l}</DesiredPath><DesiredPathType>Relative</DesiredPathType><DesiredLoadState>Loaded</DesiredLoadState></ExternalFileReference>"));
                    var bytes = Encoding.Unicode.GetBytes("\u0001<?xml version=\"1.0\"?>\r\n<TransmissionData>" + references + "</TransmissionData>");
                    transmission.Write(bytes, 0, bytes.Length);
                }
            }
        }

        [Fact]
        public void PublishDebug_WritesOneBatchPerYearWithGroupedProjectsAndEncryptedCookies()
        {
            var tower = Path.Combine(_root.FullName, "Tower");
            // Three 2024 models (Arch v1 linking Mep v1, Arch v2, Mep v1) and one 2025 model, so
            // two batch files are expected.
            MakeRevitFile(Path.Combine(tower, "Arch_v1.rvt"), 2024, "Mep_v1.rvt");
            MakeRevitFile(Path.Combine(tower, "Arch_v2.rvt"), 2024);
            MakeRevitFile(Path.Combine(tower, "Mep_v1.rvt"), 2024);
            MakeRevitFile(Path.Combine(tower, "Struct_v1.rvt"), 2025);
            var config = Path.Combine(_root.FullName, "config.json");
            // After C# and JSON unescaping, the regex reads (?<name>.+)_v(?<version>\d+)\.rvt. For
            // "Arch_v2.rvt" this gives name "Arch" and version "2".
            File.WriteAllText(config, "{\"ModelNameExpression\": \"(?<name>.+)_v(?<version>\\\\d+)\\\\.rvt\"}");

            // "-d" is the debug switch; its effect is checked through the batch files written into
            // the scanned root.
            Program.Main(new[] { "publish", _root.FullName, "-s", _site.BaseUrl, "-e", "me@company.example", "-c", config, "-d" });

            var batch2024 = JsonConvert.DeserializeObject<BatchInfo>(File.ReadAllText(Path.Combine(_root.FullName, "2024-batch.json")));
            Assert.Equal(2024, batch2024.Year);
            Assert.Equal(_site.Authority, batch2024.Site.Authority);
            // Slot 1 holds Arch v1 (with Mep v1 as its link, so Mep is not published again), slot 2 Arch v2.
            Assert.Equal(new[] { "Tower", "Tower" }, batch2024.Projects.Select(p => p.Name));
            var first = batch2024.Projects[0].Models.Single();
            Assert.Equal(("Arch", "1"), (first.Name, first.Version.Name));
            Assert.Equal("Mep", first.LinkedModels.Single().Name);
            Assert.Equal("2", batch2024.Projects[1].Models.Single().Version.Name);
            // Cookie names are stored encrypted in the batch, so the single key has to be
            // decrypted before it is compared.
            Assert.Equal("asm.is.svc.session", batch2024.Cookies.Keys.Single().Decrypt());
            var batch2025 = JsonConvert.DeserializeObject<BatchInfo>(File.ReadAllText(Path.Combine(_root.FullName, "2025-batch.json")));
            Assert.Equal("Struct", batch2025.Projects.Single().Models.Single().Name);
        }

        [Fact]
        public void PublishDebug_TakesAnAddressThatStartsWithMail()
        {
            MakeRevitFile(Path.Combine(_root.FullName, "Tower", "Arch.rvt"), 2024);

            // Builds the command object directly instead of parsing arguments. Unlike the
            // "mailto:" case in Publish_StopsWithoutBatch, an address that merely starts with
            // "mail" must be accepted.
            new PublishCommand { Path = _root.FullName, Site = _site.BaseUrl, EmailAddress = "mailroom@company.example", Debug = true }.Execute();

            Assert.Single(_root.GetFiles("2024-batch.json"));
        }

        [Theory]
        [InlineData("mailto:me@company.example", 2024, "Did you mean '--email'?")]
        [InlineData("not-an-email", 2024, "Invalid email 'not-an-email'")]
        [InlineData("me@company.example", null, "Unknown Revit versions for: Old.rvt")]
        public void Publish_StopsWithoutBatch(string email, int? year, string error)
        {
            MakeRevitFile(Path.Combine(_root.FullName, "Tower", "Old.rvt"), year);
            // The "${message}" layout keeps only the message text, so substrings can be matched.
            // Setting LogManager.Configuration replaces the process-wide NLog setup.
            var log = new MemoryTarget { Layout = "${message}" };
            var config = new LoggingConfiguration();
            config.AddRuleForAllLevels(log);
            LogManager.Configuration = config;

            new PublishCommand { Path = _root.FullName, Site = _site.BaseUrl, EmailAddress = email, Debug = true }.Execute();

            Assert.Contains(log.Logs, l => l.Contains(error));
            // In each case no batch is written for any year.
            Assert.Empty(_root.GetFiles("*-batch.json"));
        }
    }
}
