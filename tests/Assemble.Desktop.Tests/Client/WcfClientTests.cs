/*
 * Drives the WCF project-service client without a server. The first test feeds
 * ClientMessageInspector a hand-built reply that sets a session cookie, then checks that the next
 * outgoing request carries the credential headers, the host-info headers and that cookie. The
 * second test checks that two calls to an address where nothing listens both fail as
 * EndpointNotFoundException.
 */
using System.Linq;
using System.ServiceModel;
using System.Net;
using System.ServiceModel.Channels;
using Assemble.Wcf.Client;
using Assemble.Wcf.Contracts;
using Xunit;

namespace Assemble.Desktop.Tests.Client
{
    public class WcfClientTests
    {
        [Fact]
        public void EveryRequestCarriesTheCredentialsHostHeadersAndTheEchoedSessionCookie()
        {
                        var client = ProjectServiceClient<IProjectService>.CreateDefault();
            // Port 1 on loopback has no listener, so nothing here reaches a real service.
            client.URL = "http://127.0.0.1:1/";
            client.SetCredentials("token-1", "me@company.example");
            var inspector = new ClientMessageInspector();
            var reply = Message.CreateMessage(MessageVersion.Soap12WSAddressing10, "reply");
            var replyHttp = new HttpResponseMessageProperty();
            replyHttp.Headers[HttpResponseHeader.SetCookie] = "ASP.NET_SessionId=abc123; path=/; HttpOnly";
            reply.Properties[HttpResponseMessageProperty.Name] = replyHttp;
            // The reply has to pass through the inspector first so it records the session cookie.
            // Only the name=value part is expected back; path and HttpOnly are dropped.
            inspector.AfterReceiveReply(ref reply, null);

            var request = Message.CreateMessage(MessageVersion.Soap12WSAddressing10, "http://tempuri.org/IProjectService/Connect", "body");
            inspector.BeforeSendRequest(ref request, null);

            // Reads back the token and email that SetCredentials put on the client.
            var credentials = Credentials.FromHeaders(request.Headers);
            Assert.Equal(("token-1", "me@company.example"), (credentials.BearerToken, credentials.Email));
            // The host header names are URIs, which an XML writer rejects, so only their presence is checked.
            Assert.All(new[] { "Name", "Flavor", "Version" }.Select(n => "http://claims.example/HostClaimTypes/AddInHostInfo/" + n),
                n => Assert.True(request.Headers.FindHeader(n, n) >= 0, n));
            var http = (HttpRequestMessageProperty)request.Properties[HttpRequestMessageProperty.Name];
            Assert.Equal("ASP.NET_SessionId=abc123", http.Headers[HttpRequestHeader.Cookie]);
        }
    
        [Fact]
        public void CallsThroughTheConnectionsConfigKeepFailingAsConnectFailuresNotAsAStalePooledFactory()
        {
            var client = ProjectServiceClient<IProjectService>.CreateDefault();
            client.URL = "http://127.0.0.1:1/";

            Assert.Throws<EndpointNotFoundException>(() => client.Connect(new DtoStream<bool>(true)));
            // The second identical call must fail the same way as the first, showing that the
            // connect attempt is repeated rather than a different error coming from the earlier
            // failure.
            Assert.Throws<EndpointNotFoundException>(() => client.Connect(new DtoStream<bool>(true)));
        }
}
}
