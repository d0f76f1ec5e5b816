/*
 * Checks that the XML configuration provider round-trips server connections and model cookies
 * through files under the per-test data folder the LocalAppData base sets up. For connections it
 * also checks that neither the bearer token nor any cookie value appears in the written file,
 * while both come back in plain text on read.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Assemble.Publisher.Common;
using Assemble.Publisher.Common.Models;
using Xunit;

namespace Assemble.Desktop.Tests.PublisherCommon
{
    /// <summary>
    /// Tests in one xUnit collection run one after another; this matters because XDG_DATA_HOME is a
    /// process-wide environment variable that each LocalAppData instance overwrites.
    /// </summary>
    [Collection("LocalAppData")]
    public class ConfigurationTests : LocalAppData
    {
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
            // Saving must leave the caller's own cookie dictionary in plain text, so the second
            // save below writes the same values again rather than already-encoded ones.
            Assert.Equal("cookie-secret", connection.AuthCookies["asm.is.svc"]);
            Assert.True(provider.SaveServerConnections(new[] { connection }));

            var file = File.ReadAllText(Path.Combine(DataHome, "Assemble", "Connections.xml"));
            // Neither secret may appear verbatim in the file, even after two saves.
            Assert.DoesNotContain("cookie-secret", file);
            Assert.DoesNotContain("token-123", file);

            var read = provider.GetServerConnections().Single();
            Assert.Equal(connection.Guid, read.Guid);
            // The server was saved with an api- prefix on its host and is read back without it, so
            // the provider rewrites the address on the way through.
            Assert.Equal("https://acme.example.com", read.Server);
            Assert.Equal("token-123", read.BearerToken);
            Assert.Equal("cookie-secret", read.AuthCookies["asm.is.svc"]);
        }

        [Fact]
        public void ModelCookies_RoundTrip()
        {
            var connection = Guid.NewGuid();
            var provider = new XmlConfigurationProvider();
            // A fresh data folder holds no cookie file, and reading it yields an empty list.
            Assert.Empty(provider.GetModelCookies());

            Assert.True(provider.SaveModelCookies(new[] { new ModelCookie(@"C:\models\Tower.rvt", connection, 7, 42, "set-1") }));

            var cookie = provider.GetModelCookies().Single();
            // Comparing tuples checks all five fields of the cookie in one assertion.
            Assert.Equal((@"C:\models\Tower.rvt", connection, 7, 42, "set-1"),
                (cookie.Handle, cookie.ConnectionGuid, cookie.ProjectId, cookie.ModelId, cookie.SheetSetId));
        }
    }
}
