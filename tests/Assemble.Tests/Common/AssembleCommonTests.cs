/*
 * Unit tests for the common helpers: a salted hash generator, an environment service that reads
 * settings from an ordered list of configuration providers, string encryption extensions, XML
 * conversion of audit targets, and URI, query-string and email extensions. Each test builds its
 * own inputs and asserts on return values. Two small providers declared in the class back the
 * environment test, and no state is shared between tests.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using Assemble.Common.Articles;
using Assemble.Common.Auditing;
using Assemble.Common.Environment;
using Assemble.Common.Extensions;
using Assemble.Common.Security;
using Microsoft.AspNetCore.Routing;
using Xunit;

namespace Assemble.Tests.Common
{
    public class AssembleCommonTests
    {
        /// <summary>
        /// Answers lookups from a fixed dictionary and returns null for an unknown name; the cache
        /// time argument is ignored.
        /// </summary>
        private class DictionaryProvider : IConfigurationProvider
        {
            private readonly Dictionary<string, string> _values;
            public DictionaryProvider(Dictionary<string, string> values) => _values = values;
            public string GetValue(string name, TimeSpan? cacheTime = null) => _values.TryGetValue(name, out var v) ? v : null;
        }

        /// <summary>
        /// Adds no behaviour of its own; its distinct type lets GetSettingFromSpecificProvider pick
        /// it out of the provider list by type.
        /// </summary>
        private class ParameterStoreProvider : DictionaryProvider
        {
            public ParameterStoreProvider(Dictionary<string, string> values) : base(values) { }
        }

        [Fact]
        public void HashGenerator_VerifiesOnlyTheSameSecretAndSalt()
        {
            var generator = new HashGenerator();
            var hash = generator.Encrypt("s3cret", "salt");

            // Decoded from Base64, the hash must be exactly 64 + 4 = 68 bytes long.
            Assert.Equal(64 + 4, Convert.FromBase64String(hash).Length);
            Assert.True(generator.CompareStringToHash("s3cret", hash, "salt"));
            Assert.False(generator.CompareStringToHash("s3cret!", hash, "salt"));
            // The right secret with a different salt must fail.
            Assert.False(generator.CompareStringToHash("s3cret", hash, "pepper"));
            // The overload without a salt gives a different hash on each call, so its output
            // cannot be compared by equality.
            Assert.NotEqual(generator.Encrypt("s3cret"), generator.Encrypt("s3cret"));
        }

        [Fact]
        public void HashGenerator_VerifiesAHashMadeWithItsOwnSalt()
        {
            var generator = new HashGenerator();
            var hash = generator.Encrypt("s3cret");

            // A null salt still verifies here, so whatever comparison needs must travel inside the
            // hash made by the one-argument Encrypt.
            Assert.True(generator.CompareStringToHash("s3cret", hash, null));
            Assert.False(generator.CompareStringToHash("s3cret!", hash, null));
        }

        [Fact]
        public void EnvironmentService_ReadsProvidersInOrder()
        {
            // Providers are read in array order: "a" is in both, and the first provider's "1" wins
            // over the second's "2".
            var environment = new EnvironmentService(new IConfigurationProvider[]
            {
                new DictionaryProvider(new Dictionary<string, string> { ["a"] = "1", ["flag"] = "yes", ["hubservice/url"] = " " }),
                new ParameterStoreProvider(new Dictionary<string, string> { ["a"] = "2", ["HubServiceUrl"] = "https://hub.example" })
            });

            Assert.Equal("1", environment.GetSetting("a"));
            Assert.Equal(1, environment.GetSettingInt("a"));
            // A name no provider knows yields the supplied default, 7.
            Assert.Equal(7, environment.GetSettingInt("missing", 7));
            Assert.True(environment.GetSettingBool("flag", true));
            // Naming one provider by type bypasses the order, so "a" reads "2" from
            // ParameterStoreProvider.
            Assert.Equal("2", environment.GetSettingFromSpecificProvider(typeof(ParameterStoreProvider), "a"));
            Assert.Equal("https://hub.example", environment.GetAuthUrl());
        }

        [Fact]
        public void EncryptDecrypt_RoundTripsAndRejectsForeignText()
        {
            var encrypted = "asm.is.svc=token".Encrypt();

            // Encrypting the same text twice gives different output, yet both decrypt back to the
            // same text.
            Assert.NotEqual(encrypted, "asm.is.svc=token".Encrypt());
            Assert.Equal("asm.is.svc=token", encrypted.Decrypt());
            // The empty string round-trips to itself.
            Assert.Equal(string.Empty, string.Empty.Encrypt().Decrypt());
            Assert.ThrowsAny<Exception>(() => "not encrypted".Decrypt());
            // Plain text may fail with any exception, but well-formed Base64 that did not come
            // from Encrypt must raise CryptographicException specifically.
            Assert.Throws<CryptographicException>(() => Convert.ToBase64String(new byte[16]).Decrypt());
        }

        [Fact]
        public void AuditHelper_XmlRootIsTheTypeNameWithoutXmlRoot()
        {
            var xml = AuditHelper.ConvertObjectToXml(new ClientInfo { Name = "IE", Version = "11.0" });

            // Without an XmlRoot attribute, the root element is the type's full name.
            Assert.StartsWith("<Assemble.Common.Articles.ClientInfo>", xml);
            Assert.Contains("<Name>IE</Name>", xml);
            // A null object gives null rather than an empty document.
            Assert.Null(AuditHelper.ConvertObjectToXml<ClientInfo>(null));
        }

        [Fact]
        public void UriAndQueryStringRules()
        {
            // A three-label host drops its first label, while a four-label host and an IP address
            // come back unchanged.
            Assert.Equal("site.example", new Uri("https://api.site.example/x").GetBaseDomain());
            Assert.Equal("a.b.site.example", new Uri("https://a.b.site.example").GetBaseDomain());
            Assert.Equal("127.0.0.1", new Uri("http://127.0.0.1:8080").GetBaseDomain());

            var values = new RouteValueDictionary { { "q", "a b" }, { "empty", null } };
            // With the flag true, entries whose value is null are dropped; false keeps them as
            // "name=". Spaces are encoded as +.
            Assert.Equal("?q=a+b", values.ToQueryString(true));
            Assert.Equal("?q=a+b&empty=", values.ToQueryString(false));
            // Surrounding spaces are tolerated, and null is reported as invalid rather than
            // throwing.
            Assert.True(" user@site.example ".IsValidEmail());
            Assert.False(((string)null).IsValidEmail());
        }
    }
}
