/*
 * Keeps the session's clients by name and relays events among them. When a client joins or leaves,
 * the other clients are told, and a candidate from one client is passed to every other client.
 * Each method holds ClientsLock while it reads or changes the dictionary, and also while it calls
 * into the clients.
 */
using System.Collections.Generic;

namespace VALMEBEX.BelneLio.Virtual
{
    internal class SessionServer
    {
        Dictionary<string, Client> Clients = new Dictionary<string, Client>();
        object ClientsLock = new object();

        public void Add(Client client)
        {
            lock (ClientsLock)
            {
                // Dictionary.Add throws ArgumentException for a name already present, before any
                // client has been notified.
                Clients.Add(client.Name, client);

                foreach (var existingClient in Clients.Values)
                {
                    if (existingClient != client)
                    {
                        existingClient.SessionServerNotify(
                            SessionServerEventType.AddedClient,
                            client.Name);
                    }
                }
            }
        }

        public void Remove(Client client)
        {
            lock (ClientsLock)
            {
                // The client is removed before the loop, so it does not hear about its own
                // removal. A name that is not present is still announced to everyone.
                Clients.Remove(client.Name);

                foreach (var existingClient in Clients.Values)
                {
                    existingClient.SessionServerNotify(
                        SessionServerEventType.RemovedClient,
                        client.Name);
                }
            }
        }

        /// <summary>
        /// Clients are matched by name, not by reference, to skip the sender.
        /// </summary>
        public void SendCandidate(Candidate candidate, string sourceClientName)
        {
            lock (ClientsLock)
            {
                foreach (var client in Clients.Values)
                {
                    if (client.Name != sourceClientName)
                    {
                        client.SetCandidate(
                            candidate,
                            sourceClientName);
                    }
                }
            }
        }

        /// <summary>
        /// Returns null when no client has that name.
        /// </summary>
        Client GetClient(string clientName)
        {
            Client client = null;
            lock (ClientsLock)
            {
                Clients.TryGetValue(clientName, out client);
            }
            return client;
        }
    }
}
