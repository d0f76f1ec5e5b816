using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Assemble.Publisher.Common;
using Assemble.Publisher.Common.Models;
using Xunit;

namespace Assemble.Desktop.Tests.PublisherCommon
{
    // XmlConfigurationProvider writes under the local application data folder, which Mono takes
    // from XDG_DATA_HOME: each test points it at a folder of its own.
    [Collection("LocalAppData")]
    public class ConfigurationTests : IDisposable
    {
        private readonly string _dataHome = Path.Combine(Path.GetTempPath(), "h-" + Guid.NewGuid().ToString("N"));
        private readonly string _previous = Environment.GetEnvironmentVariable("XDG_DATA_HOME");

        public ConfigurationTests()
        {
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", _dataHome);
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", _previous);
            if (Directory.Exists(_dataHome)) Directory.Delete(_dataHome, true);
        }

        [Fact]
        public void Connections_RoundTripWithCookiesEncryptedOnDisk_AndSavingTwiceKeepsThem()
        {
            var connection = new ConnectionInfo
            {
                Guid = Guid.NewGuid(), Server = "https://api-acme.example.com", Email = "ann@acme.example",
                BearerToken = "token-123", LastUsed = true,
                AuthCookies = new Dictionary<string, string> { ["asm.is.svc"] = "cookie-secret" }
            };
            var provider = new XmlConfigurationProvider();

            Assert.True(provider.SaveServerConnections(new[] { connection }));
            Assert.Equal("cookie-secret", connection.AuthCookies["asm.is.svc"]);
            Assert.True(provider.SaveServerConnections(new[] { connection }));

            var file = File.ReadAllText(Path.Combine(_dataHome, "Assemble", "Connections.xml"));
            Assert.DoesNotContain("cookie-secret", file);
            Assert.DoesNotContain("token-123", file);

            var read = provider.GetServerConnections().Single();
            Assert.Equal(connection.Guid, read.Guid);
            Assert.Equal("https://acme.example.com", read.Server);
            Assert.Equal("token-123", read.BearerToken);
            Assert.Equal("cookie-secret", read.AuthCookies["asm.is.svc"]);
        }

        [Fact]
        public void ModelCookies_RoundTrip()
        {
            var connection = Guid.NewGuid();
            var provider = new XmlConfigurationProvider();
            Assert.Empty(provider.GetModelCookies());

            Assert.True(provider.SaveModelCookies(new[] { new ModelCookie(@"C:\models\Tower.rvt", connection, 7, 42, "set-1") }));

            var cookie = provider.GetModelCookies().Single();
            Assert.Equal((@"C:\models\Tower.rvt", connection, 7, 42, "set-1"),
                (cookie.Handle, cookie.ConnectionGuid, cookie.ProjectId, cookie.ModelId, cookie.SheetSetId));
        }
    }
}
