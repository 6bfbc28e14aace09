/*
 * Base for line interfaces: keeps a connection status that only subclasses set, and passes status
 * texts to whoever subscribed to mDisplayStatusMessage.
 */
using System;
using Shared;

namespace Communication
{
    public abstract class CommunicationInterface
    {
        public enum ConnectionStatusType
        {
            Disconnected,
            ConnectionPending,
            Connected,
            DisconnectionPending,
            /// <summary>
            /// Set after a forced stop; StartConnect accepts it like Disconnected.
            /// </summary>
            CommunicationTerminated
        }

        public ConnectionStatusType ConnectionStatus { get; protected set; } = ConnectionStatusType.Disconnected;

        public event Action<string, StatusMessageType> mDisplayStatusMessage;

        protected void DisplayStatusMessage(string message, StatusMessageType messageType)
        {
            mDisplayStatusMessage?.Invoke(message, messageType);
        }
    }
}
