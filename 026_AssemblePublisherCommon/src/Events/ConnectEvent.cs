/*
 * Event messages about the server connection. ConnectEvent carries the chosen connection and its
 * publisher configuration as read-only values. DisconnectEvent carries nothing and signals by its
 * type alone.
 */
using Assemble.Dto.Contracts;
using Assemble.Publisher.Common.Models;

namespace Assemble.Publisher.Common.Events
{
    /// <summary>
    /// Published once the wizard has connected to a server.
    /// </summary>
    public class ConnectEvent
    {
        public ConnectEvent(ConnectionInfo connection, PublisherConfiguration publisherConfiguration)
        {
            Connection = connection;
            PublisherConfiguration = publisherConfiguration;
        }

        public ConnectionInfo Connection { get; }

        public PublisherConfiguration PublisherConfiguration { get; }
    }

    public class DisconnectEvent
    {
    }
}
