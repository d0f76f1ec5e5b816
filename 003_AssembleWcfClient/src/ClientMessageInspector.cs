/*
 * Adds host information, credentials and a session id to every outgoing WCF client message, and
 * stores the session id from each HTTP reply. The class is both the endpoint behavior and the
 * inspector: ApplyClientBehavior adds this same instance to the client runtime, after which
 * BeforeSendRequest and AfterReceiveReply run around each call. Both read or update the
 * process-wide credentials held by CredentialContainer, so a session id captured from one reply is
 * sent with the next request.
 */
using NLog;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;

namespace Assemble.Wcf.Client
{
    public class ClientMessageInspector : IClientMessageInspector, IEndpointBehavior
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        public void AfterReceiveReply(ref Message reply, object correlationState)
        {
            // The property is present only on HTTP transports, so on other bindings the cast
            // yields null and nothing is stored.
            var property = reply.Properties[HttpResponseMessageProperty.Name] as HttpResponseMessageProperty;

            if (property != null)
            {
                // This is the raw Set-Cookie value, or null when the reply has none; it is handed
                // over unparsed.
                var sessionId = property.Headers[System.Net.HttpResponseHeader.SetCookie];
                CredentialContainer.Credentials.SetSessionId(sessionId);
            }
        }

        public object BeforeSendRequest(ref Message request, IClientChannel channel)
        {
            // Each host header uses the same string as both its name and its namespace.
            request.Headers.Add(MessageHeader.CreateHeader(
              "http://claims.example/HostClaimTypes/AddInHostInfo/Name",
              "http://claims.example/HostClaimTypes/AddInHostInfo/Name",
              Common.Publisher.AddInHostInfo.CurrentHostInfo.Name));

            request.Headers.Add(MessageHeader.CreateHeader(
              "http://claims.example/HostClaimTypes/AddInHostInfo/Flavor",
              "http://claims.example/HostClaimTypes/AddInHostInfo/Flavor",
              Common.Publisher.AddInHostInfo.CurrentHostInfo.Flavor));

            request.Headers.Add(MessageHeader.CreateHeader(
              "http://claims.example/HostClaimTypes/AddInHostInfo/Version",
              "http://claims.example/HostClaimTypes/AddInHostInfo/Version",
              Common.Publisher.AddInHostInfo.CurrentHostInfo.Version));

            request.Headers.Add(CredentialContainer.Credentials.ToMessageHeader());

            var property = new HttpRequestMessageProperty();
            CredentialContainer.Credentials.AddSessionIdToRequest(property);
            // Assigning by name replaces any HTTP request property already on the message, so only
            // the session data set here is carried.
            request.Properties[HttpRequestMessageProperty.Name] = property;

            try
            {
                // Fault and empty messages are sent unwrapped; every other message is replaced by
                // the size-emitting wrapper.
                if (!request.IsFault && !request.IsEmpty)
                {
                    request = new Client.SizeEmittingMessage(request);
                    return null;
                }
            }
            catch (System.Exception e)
            {
                Logger.Error(e.ToString());
                // Every path returns null, so AfterReceiveReply always receives a null correlation
                // state.
                return null;
            }

            return null;
        }

        public void AddBindingParameters(ServiceEndpoint endpoint, BindingParameterCollection bindingParameters)
        {
        }

        public void ApplyClientBehavior(ServiceEndpoint endpoint, ClientRuntime clientRuntime)
        {
            clientRuntime.MessageInspectors.Add(this);
        }

        public void ApplyDispatchBehavior(ServiceEndpoint endpoint, EndpointDispatcher endpointDispatcher)
        {
        }

        public void Validate(ServiceEndpoint endpoint)
        {
        }
    }
}
