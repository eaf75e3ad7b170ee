/*
 * Pairs an array of managed sockets with one ICE server; both are set only by the constructor.
 */
namespace VALMEBEX.BelneLio.Ice
{
    internal class SocketsServerPair
    {
        public ManagedSocket[] Sockets { get; private set; }
        public IceServer Server { get; private set; }

        public SocketsServerPair(ManagedSocket[] sockets, IceServer server)
        {
            Sockets = sockets;
            Server = server;
        }
    }
}
