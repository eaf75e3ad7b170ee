/*
 * Simulates a TCP socket on a VirtualAdapter by exchanging typed packets. Connect sends Connect
 * and waits for ConnectAck; a listening socket's Accept waits for Connect, replies with
 * ConnectAck, and returns a new socket bound to the client that shares the listener's local
 * address and port. Each Data packet sent waits for a DataAck, and each Data packet received is
 * acknowledged, so sends are confirmed one at a time. Secure sockets also match on hostname. The
 * Async methods run the blocking versions on a dispatched thread and report through the base class
 * Raise helpers, and any unbound socket binds itself on first use.
 */
using System;

namespace VALMEBEX.BelneLio.Virtual
{
    internal class TcpSocket : StreamSocket
    {
        bool _IsClosed;
        public override bool IsClosed { get { return _IsClosed; } }

        VirtualAdapter VirtualAdapter;

        bool _Server;
        public override bool Server { get { return _Server; } }

        bool _Secure;
        public override bool Secure { get { return _Secure; } }

        bool _IPv6;
        public override bool IPv6 { get { return _IPv6; } }

        int _LocalPort;
        public override int LocalPort { get { return _LocalPort; } }

        string _LocalIPAddress;
        public override string LocalIPAddress { get { return _LocalIPAddress; } }

        int _RemotePort;
        public override int RemotePort { get { return _RemotePort; } }

        string _RemoteIPAddress;
        public override string RemoteIPAddress { get { return _RemoteIPAddress; } }

        string _RemoteHostname;
        public override string RemoteHostname { get { return _RemoteHostname; } }
        public int SendDelay { get; set; }
        public string LocalHostname { get; set; }

        /// <summary>
        /// Set only on sockets returned by Accept and pointing at the listener. Such sockets cannot
        /// bind, accept or connect, and their Close leaves the shared port bound.
        /// </summary>
        TcpSocket _AcceptSocket;

        public TcpSocket(VirtualAdapter adapter, bool server, bool ipv6, bool secure)
        {
            VirtualAdapter = adapter;
            _Server = server;
            _IPv6 = ipv6;
            _Secure = secure;
        }

        public bool Bind()
        {
            var addressInUse = false;
            return Bind(out addressInUse);
        }

        public bool Bind(out bool addressInUse)
        {
            return Bind(null, out addressInUse);
        }

        public bool Bind(string ipAddress)
        {
            bool addressInUse;
            return Bind(ipAddress, out addressInUse);
        }

        public bool Bind(string ipAddress, out bool addressInUse)
        {
            return Bind(ipAddress, 0, out addressInUse);
        }

        public bool Bind(int port)
        {
            bool addressInUse;
            return Bind(port, out addressInUse);
        }

        public bool Bind(int port, out bool addressInUse)
        {
            return Bind(null, port, out addressInUse);
        }

        public bool Bind(string ipAddress, int port)
        {
            bool addressInUse;
            return Bind(ipAddress, port, out addressInUse);
        }

        /// <summary>
        /// The adapter fills in the local address and port through out parameters. The shorter
        /// overloads default to a null address and port 0 and pass them on unchanged.
        /// </summary>
        public override bool Bind(string ipAddress, int port, out bool addressInUse)
        {
            if (_AcceptSocket != null) throw new Exception("Accepted server sockets cannot bind.");
            return VirtualAdapter.Bind(ProtocolType.Tcp, ipAddress, port, out addressInUse, out _LocalIPAddress, out _LocalPort);
        }

        private void VerifyBound()
        {
            // An empty LocalIPAddress means unbound, so the first use binds with the default
            // overload, and a failed bind throws.
            if (String.IsNullOrEmpty(LocalIPAddress))
            {
                var addressInUse = false;
                if (!Bind(out addressInUse)) throw new Exception("No ports available.");
            }
        }

        public StreamSocket Accept()
        {
            return Accept(-1);
        }

        public StreamSocket Accept(int timeout)
        {
            if (!Server) throw new Exception("Client sockets cannot accept.");
            if (_AcceptSocket != null) throw new Exception("Accepted server sockets cannot accept.");
            if (Secure && LocalHostname == null) throw new Exception("Server server sockets require a local hostname.");
            VerifyBound();

            // Waits for a Connect packet aimed at the local port from any source, since the source
            // filter is null and 0.
            var packet = VirtualAdapter.Receive(LocalPort, null, 0, ProtocolType.Tcp, timeout, PacketType.Connect);
            if (packet == null) return null;
            // A secure listener needs the exact LocalHostname, and a plain listener rejects any
            // Connect that carries a hostname. On a mismatch null is returned and no ConnectAck is
            // sent.
            if ((Secure && packet.DestinationHostname != LocalHostname) || (!Secure && packet.DestinationHostname != null)) return null;

            // Throws if the adapter cannot deliver the ConnectAck back to the client.
            if (!VirtualAdapter.Send(new Packet()
            {
                Type = PacketType.ConnectAck,
                ProtocolType = ProtocolType.Tcp,
                SourceIPAddress = LocalIPAddress,
                SourcePort = LocalPort,
                DestinationIPAddress = packet.SourceIPAddress,
                DestinationPort = packet.SourcePort,
            }))
            {
                throw new Exception("Client aborted connect.");
            }

            // The accepted socket shares the listener's local address and port but has its own
            // closed flag and remote endpoint.
            return new TcpSocket(VirtualAdapter, Server, IPv6, Secure) { _AcceptSocket = this, _LocalIPAddress = LocalIPAddress, _LocalPort = LocalPort, _RemoteIPAddress = packet.SourceIPAddress, _RemotePort = packet.SourcePort };
        }

        public override void AcceptAsync(Action0 onSuccess, Action1<Exception> onFailure, Action1<StreamSocket> onSocket)
        {
            ManagedThread.Dispatch(() =>
            {
                try
                {
                    var socket = Accept();
                    // onSuccess is raised even when Accept returns null, but onSocket is raised
                    // only with a socket. Each call accepts at most one connection.
                    RaiseAcceptSuccess(onSuccess);
                    if (socket != null)
                    {
                        RaiseAcceptSocket(onSocket, socket);
                    }
                }
                catch (Exception ex)
                {
                    RaiseAcceptFailure(onFailure, ex);
                }
            });
        }

        public bool Connect(string hostname, string ipAddress, int port, int timeout)
        {
            if (Server) throw new Exception("Server sockets cannot connect.");
            if (_AcceptSocket != null) throw new Exception("Accepted server sockets cannot connect.");
            VerifyBound();

            // The hostname goes into the packet only for secure sockets, matching the listener's
            // check in Accept.
            if (!VirtualAdapter.Send(new Packet()
            {
                Type = PacketType.Connect,
                ProtocolType = ProtocolType.Tcp,
                SourceIPAddress = LocalIPAddress,
                SourcePort = LocalPort,
                DestinationHostname = Secure ? hostname : null,
                DestinationIPAddress = ipAddress,
                DestinationPort = port,
            })) return false;

            // The remote fields are set only after a ConnectAck arrives from that exact address
            // and port, so VerifyConnected keeps failing until a connect succeeds.
            if (VirtualAdapter.Receive(LocalPort, ipAddress, port, ProtocolType.Tcp, timeout, PacketType.ConnectAck) == null) return false;
            _RemoteHostname = hostname;
            _RemoteIPAddress = ipAddress;
            _RemotePort = port;
            return true;
        }

        public override void ConnectAsync(string hostname, string ipAddress, int port, int timeout, Action0 onSuccess, Action2<Exception, bool> onFailure)
        {
            ManagedThread.Dispatch(() =>
            {
                try
                {
                    if (!Connect(hostname, ipAddress, port, timeout)) throw new Exception("Connect failed.");
                    RaiseConnectSuccess(onSuccess);
                }
                catch (Exception ex)
                {
                    RaiseConnectFailure(onFailure, ex, false);
                }
            });
        }

        private void VerifyConnected()
        {
            // A listening server socket carries no data; only accepted sockets and connected
            // clients pass.
            if (Server && _AcceptSocket == null) throw new Exception("Accepting server socket cannot be connected.");
            if (_RemoteIPAddress == null) throw new Exception("Socket is not connected.");
        }

        public bool Send(DataBuffer buffer, int timeout)
        {
            VerifyBound();
            VerifyConnected();

            // The packet carries buffer.Copy(), not the caller's buffer.
            if (!VirtualAdapter.Send(new Packet()
            {
                Type = PacketType.Data,
                ProtocolType = ProtocolType.Tcp,
                SourceIPAddress = LocalIPAddress,
                SourcePort = LocalPort,
                DestinationIPAddress = RemoteIPAddress,
                DestinationPort = RemotePort,
                Payload = buffer.Copy()
            })) return false;

            // The send counts as successful only when a DataAck from the connected peer arrives
            // within the timeout.
            if (VirtualAdapter.Receive(LocalPort, RemoteIPAddress, RemotePort, ProtocolType.Tcp, timeout, PacketType.DataAck) == null) return false;
            return true;
        }

        public override bool Send(DataBuffer buffer)
        {
            return Send(buffer, -1);
        }

        public override void SendAsync(DataBuffer buffer, int timeout, Action0 onSuccess, Action2<Exception, bool> onFailure)
        {
            // Keep here and Free in the finally block hold the buffer until the dispatched send is
            // done with it.
            buffer.Keep();
            ManagedThread.Dispatch(() =>
            {
                try
                {
                    if (!Send(buffer, timeout)) throw new Exception("Send failed.");
                    RaiseSendSuccess(onSuccess);
                }
                catch (Exception ex)
                {
                    RaiseSendFailure(onFailure, ex, false);
                }
                finally
                {
                    buffer.Free();
                }
            });
        }

        public Packet Receive()
        {
            return Receive(-1);
        }

        public Packet Receive(int timeout)
        {
            VerifyBound();
            VerifyConnected();

            // Filters on the connected peer's address and port, so data from other endpoints is
            // not taken here.
            var result = VirtualAdapter.Receive(LocalPort, RemoteIPAddress, RemotePort, ProtocolType.Tcp, timeout, PacketType.Data);
            if (result != null)
            {
                // Every received Data packet is acknowledged so the sender's Send can complete;
                // the result of this send is ignored.
                VirtualAdapter.Send(new Packet()
                {
                    Type = PacketType.DataAck,
                    ProtocolType = ProtocolType.Tcp,
                    SourceIPAddress = LocalIPAddress,
                    SourcePort = LocalPort,
                    DestinationIPAddress = RemoteIPAddress,
                    DestinationPort = RemotePort,
                });
            }
            return result;
        }

        public override void ReceiveAsync(int timeout)
        {
            ManagedThread.Dispatch(() =>
            {
                try
                {
                    var packet = Receive(timeout);

                    // A null packet counts as a plain failure when the socket is closed and as a
                    // timeout otherwise. Results go to the OnReceiveSuccess and OnReceiveFailure
                    // properties, not to parameters.
                    if (packet == null)
                    {
                        if (_IsClosed)
                        {
                            RaiseReceiveFailure(OnReceiveFailure, new Exception("Socket closed."), false);
                        }
                        else
                        {
                            RaiseReceiveFailure(OnReceiveFailure, new Exception("Receive timed out."), true);
                        }
                    }
                    else
                    {
                        RaiseReceiveSuccess(OnReceiveSuccess, packet.Payload);
                    }
                }
                catch (Exception ex)
                {
                    RaiseReceiveFailure(OnReceiveFailure, ex, false);
                }
            });
        }

        public override void Close()
        {
            // Accepted sockets skip the unbind because the listener still owns the port. No packet
            // tells the peer about the close.
            if (_AcceptSocket == null) VirtualAdapter.Unbind(ProtocolType.Tcp, _LocalPort);
            _IsClosed = true;
        }

        public override string ToString()
        {
            // Connected sockets print as local -> remote, each as IP:port; others print only the
            // local part.
            if (!String.IsNullOrEmpty(RemoteIPAddress))
            {
                return String.Format("{0}:{1} -> {2}:{3}", LocalIPAddress, LocalPort.ToString(), RemoteIPAddress, RemotePort.ToString());
            }
            else
            {
                return String.Format("{0}:{1}", LocalIPAddress, LocalPort.ToString());
            }
        }
    }
}
