/*
 * Represents one named participant in the virtual session. It keeps its name, adapters and
 * connection, and receives candidates that SessionServer relays from other clients.
 */
namespace VALMEBEX.BelneLio.Virtual
{
    internal class Client
    {
        public string Name { get; private set; }
        public Connection Connection { get; private set; }
        public VirtualAdapter[] Adapters { get; private set; }

        public Client(SessionServer sessionServer, string clientName, VirtualAdapter[] adapters, Connection connection)
        {
            Name = clientName;
            Adapters = adapters;
            Connection = connection;
        }

        /// <summary>
        /// The peer name is not used here; when no connection has been set, the candidate is
        /// dropped without error.
        /// </summary>
        public void SetCandidate(Candidate candidate, string peerClientName)
        {
            if (Connection != null)
            {
                Connection.AddRemoteCandidate(candidate);
            }
        }

        public void SessionServerNotify(SessionServerEventType eventType, string peerClientName)
        {
        }

        public void Send(string text)
        {
        }
    }
}
