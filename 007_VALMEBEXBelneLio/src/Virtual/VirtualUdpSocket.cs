/*
 * Simulates a datagram socket on a VirtualAdapter. Binding reserves a UDP address and port in the
 * adapter, Send wraps a copy of each buffer in a packet built with SendDelay, and Receive takes
 * the next Data packet sent to the local port from any source. Sockets bind themselves on first
 * send or receive. Each ReceiveAsync call makes one blocking receive on a dispatched thread and
 * reports the payload and sender through the Raise helpers.
 */
using System;

namespace VALMEBEX.BelneLio.Virtual
{
    internal class UdpSocket : DatagramSocket
    {
        bool _IsClosed;
        public override bool IsClosed { get { return _IsClosed; } }

        VirtualAdapter VirtualAdapter;

        bool _IPv6;
        public override bool IPv6 { get { return _IPv6; } }

        public override int ReceiveBufferSize { get { return -1; } }

        public override int SendBufferSize { get { return -1; } }

        public override int MaxQueuedPackets { get; set; }

        int _LocalPort;
        public override int LocalPort { get { return _LocalPort; } }

        string _LocalIPAddress;
        public override string LocalIPAddress { get { return _LocalIPAddress; } }

        public int SendDelay { get; set; }

        public UdpSocket(VirtualAdapter adapter)
            : this(adapter, false)
        {
        }

        public UdpSocket(VirtualAdapter adapter, bool ipv6)
        {
            VirtualAdapter = adapter;
            _IPv6 = ipv6;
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
        /// Fills _LocalIPAddress and _LocalPort from the adapter. The shorter overloads default to
        /// a null address and port 0.
        /// </summary>
        public override bool Bind(string ipAddress, int port, out bool addressInUse)
        {
            return VirtualAdapter.Bind(ProtocolType.Udp, ipAddress, port, out addressInUse, out _LocalIPAddress, out _LocalPort);
        }

        private void VerifyBound()
        {
            // An empty LocalIPAddress means unbound, so the first send or receive binds with the
            // default overload, and a failed bind throws.
            if (String.IsNullOrEmpty(LocalIPAddress))
            {
                var addressInUse = false;
                if (!Bind(out addressInUse)) throw new Exception("No ports available.");
            }
        }

        /// <summary>
        /// Always returns a null Error; the adapter's Send result is not checked.
        /// </summary>
        public override Error Send(DataBuffer buffer, string ipAddress, int port)
        {
            VerifyBound();

            // SendDelay is passed to the packet constructor, so each packet takes the delay value
            // current at send time.
            VirtualAdapter.Send(new Packet(SendDelay)
            {
                ProtocolType = ProtocolType.Udp,
                SourceIPAddress = LocalIPAddress,
                SourcePort = LocalPort,
                DestinationIPAddress = ipAddress,
                DestinationPort = port,
                Payload = buffer.Copy(),
            });
            return null;
        }

        public Packet Receive()
        {
            // Polls with a timeout of 1 until a packet arrives; it returns null only after Close
            // sets the flag.
            while (!IsClosed)
            {
                var packet = Receive(1);
                if (packet != null) return packet;
            }
            return null;
        }

        public Packet Receive(int timeout)
        {
            VerifyBound();
            // The null and 0 filter accepts Data from any source address and port, and the packet
            // keeps the sender for the reply path.
            return VirtualAdapter.Receive(LocalPort, null, 0, ProtocolType.Udp, timeout, PacketType.Data);
        }

        public override void ReceiveAsync(Action3<DataBuffer, string, int> onSuccess, Action1<Exception> onFailure)
        {
            ManagedThread.Dispatch(() =>
            {
                try
                {
                    var packet = Receive();
                    
                    // A null packet is reported as a failure, with the message chosen by the
                    // closed flag.
                    if (packet == null)
                    {
                        if (_IsClosed)
                        {
                            RaiseReceiveFailure(onFailure, new Exception("Socket closed."));
                        }
                        else
                        {
                            RaiseReceiveFailure(onFailure, new Exception("Receive timed out."));
                        }
                    }
                    else
                    {
                        // The sender's address and port from the packet are passed on with the
                        // payload so the handler can reply.
                        RaiseReceiveSuccess(onSuccess, packet.Payload, packet.SourceIPAddress, packet.SourcePort);
                    }
                }
                catch (Exception ex)
                {
                    RaiseReceiveFailure(onFailure, ex);
                }
            });
        }

        public override void Close()
        {
            // Frees the port in the adapter; setting the flag afterwards ends the polling loop in
            // Receive().
            VirtualAdapter.Unbind(ProtocolType.Udp, _LocalPort);
            _IsClosed = true;
        }

        public override string ToString()
        {
            return String.Format("{0}:{1}", LocalIPAddress, LocalPort.ToString());
        }
    }
}
