/*
 * An allocation whose relay endpoint is a datagram socket; LocalIPAddress, PublicIPAddresses and
 * LocalPort come from that socket. It also holds the client-facing UDP or TCP server socket, and
 * at least one of the two is required. StartReceiving starts a loop of asynchronous receives that
 * hands each datagram and its sender to onReceive, and it re-arms while the socket is open and the
 * allocation is not expired. SendData reports failure as false plus the caught exception instead
 * of throwing.
 */
using System;
using VALMEBEX.BelneLio.Stun;

namespace VALMEBEX.BelneLio.Turn
{
    internal class UdpAllocation : Allocation
    {
        public DatagramSocket UdpServerSocket { get; private set; }
        public StreamSocket TcpServerSocket { get; private set; }
        public DatagramSocket Socket { get; private set; }
        public override string LocalIPAddress { get { return Socket.LocalIPAddress; } }
        public override string[] PublicIPAddresses { get { return Socket.PublicIPAddresses; } }
        public override int LocalPort { get { return Socket.LocalPort; } }

        private Action3<UdpAllocation, TransportAddress, DataBuffer> OnReceive;
        private object ReceivingLock = new object();
        private bool Receiving = false;

        public UdpAllocation(DatagramSocket udpServerSocket, StreamSocket tcpServerSocket, DataBuffer transactionId, DataBuffer reservation, DatagramSocket socket, TransportAddress clientAddress, string username, string realm, long lifetime, Action3<UdpAllocation, TransportAddress, DataBuffer> onReceive, Action1<TransportAddress> onExpires)
            : base(transactionId, reservation, clientAddress, username, realm, lifetime, onExpires)
        {
            if (udpServerSocket == null && tcpServerSocket == null) throw new Exception("UDP and TCP server sockets cannot both be null.");
            if (socket == null) throw new Exception("Socket cannot be null.");
            if (onReceive == null) throw new Exception("Receive callback cannot be null.");

            UdpServerSocket = udpServerSocket;
            TcpServerSocket = tcpServerSocket;
            Socket = socket;
            OnReceive = onReceive;
        }

        public bool IsClosed
        {
            get
            {
                return Socket.IsClosed;
            }
        }

        /// <summary>
        /// The Receiving flag makes repeated calls start only one receive loop.
        /// </summary>
        public void StartReceiving()
        {
            lock (ReceivingLock)
            {
                if (Receiving)
                    return;

                Receiving = true;
            }
            DoReceive();
        }

        private void DoReceive()
        {
            // The loop stops on close or expiry without a callback; an already pending receive
            // still completes.
            if (!IsClosed && !IsExpired)
                Receive();
        }

        private void Receive()
        {
            try
            {
                Socket.ReceiveAsync(ReceiveSuccess, ReceiveFailure);
            }
            catch (Exception ex)
            {
                if (Log.IsDebugEnabled) Log.Debug(String.Format("Could not receive on allocation socket. {0}", ex.Message));
                // Closing after a failed start ends the loop, because the next DoReceive sees
                // IsClosed.
                Socket.Close();
            }
        }

        private void ReceiveSuccess(DataBuffer buffer, string remoteIPAddress, int remotePort)
        {
            try
            {
                var transportAddress = new TransportAddress(remoteIPAddress, remotePort);

                OnReceive(this, transportAddress, buffer);
            }
            catch { }
            DoReceive();
        }

        private void ReceiveFailure(Exception ex)
        {
            // Failures only re-arm the receive; the loop ends only through close or expiry.
            DoReceive();
        }

        /// <summary>
        /// On success exception is null and the result is true; on failure the caught exception is
        /// returned through the out parameter.
        /// </summary>
        public bool SendData(DataBuffer buffer, TransportAddress remoteAddress, out Exception exception)
        {
            try
            {
                Socket.Send(buffer, remoteAddress.IPAddress, remoteAddress.Port);
                exception = null;
                return true;
            }
            catch (Exception ex)
            {
                exception = ex;
                return false;
            }
        }

        /// <summary>
        /// Closes in order: the timer, the relay socket, then the TCP server socket if present. The
        /// UDP server socket is not closed here.
        /// </summary>
        public override void Close()
        {
            try
            {
                base.Close();
                Socket.Close();
                if (TcpServerSocket != null) TcpServerSocket.Close();
            }
            catch (Exception ex)
            {
                // An exception skips any remaining closes in the sequence and is only logged as a
                // warning.
                Log.Warn(String.Format("UDP allocation was unable to close all associated sockets."), ex);
            }
        }
    }
}
