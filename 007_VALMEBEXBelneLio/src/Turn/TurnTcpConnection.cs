/*
 * Turns an accepted stream socket into a server-side connection that keeps exactly one receive
 * outstanding, because every success or failure callback starts the next receive until the socket
 * closes. Received bytes are appended to one circular buffer and passed, under a lock, to the
 * onReceive callback. Ten consecutive receive failures close the socket, and a success resets the
 * count. However closure is detected, RaiseClose runs the OnClose handler and frees the buffer at
 * most once. Id joins the client and server addresses with "|".
 */
using System;

namespace VALMEBEX.BelneLio.Turn
{
    internal class TcpConnection : Dynamic
    {
        private static readonly ILog _Log = Log.GetLogger(typeof(TcpConnection));

        private readonly object ListeningLock = new object();
        private Action2<TcpConnection, CircularDataBuffer> OnReceive;
        bool Listening = false;
        private static readonly int _MaxRetries = 10;
        private int _ReceiveFailureCount;

        /// <summary>
        /// Shared by all receives: each incoming buffer is appended here before OnReceive sees it,
        /// and it is freed once in RaiseClose.
        /// </summary>
        private readonly CircularDataBuffer _ReceiveBuffer = CircularDataBuffer.Create(2048);
        private readonly object _Lock = new object();

        public string Id { get; private set; }
        public StreamSocket Socket { get; private set; }
        public TransportAddress ClientAddress { get; private set; }
        public ServerAddress ServerAddress { get; private set; }

        public Action1<TcpConnection> OnClose { get; set; }

        private readonly object CloseLock = new object();
        private bool RaisedClose;

        public TcpConnection(StreamSocket socket, Action2<TcpConnection, CircularDataBuffer> onReceive)
        {
            Socket = socket;
            // Hooked up before any receive is started, so the first completion reaches this
            // connection.
            Socket.OnReceiveSuccess = ProcessReceiveSuccess;
            Socket.OnReceiveFailure = ProcessReceiveFailure;

            OnReceive = onReceive;

            ClientAddress = new TransportAddress(socket.RemoteIPAddress, socket.RemotePort);
            ServerAddress = new ServerAddress(socket.LocalIPAddress, socket.LocalPort, socket.PublicIPAddresses);
            Id = ClientAddress.ToString() + "|" + ServerAddress.ToString();
        }

        /// <summary>
        /// The flag under the lock means repeated calls start only one receive loop.
        /// </summary>
        public void StartListening()
        {
            lock (ListeningLock)
            {
                if (Listening)
                    return;

                Listening = true;
            }
            DoReceive();
        }

        public bool IsClosed
        {
            get
            {
                return Socket.IsClosed;
            }
        }

        private void DoReceive()
        {
            if (IsClosed)
            {
                RaiseClose();
                return;
            }

            Receive();
        }

        /// <summary>
        /// A success resets the consecutive-failure count. Exceptions thrown while processing are
        /// swallowed so that one bad buffer does not end the loop.
        /// </summary>
        private void ProcessReceiveSuccess(DataBuffer buffer)
        {
            _ReceiveFailureCount = 0;

            try
            {
                ProcessBuffer(buffer);
            }
            catch (Exception)
            {
                // ignored
            }

            if (IsClosed)
            {
                RaiseClose();
                return;
            }
            DoReceive();
        }

        private void ProcessReceiveFailure(Exception exception, bool timedOut)
        {
            _ReceiveFailureCount++;

            // Example: ten failures in a row close the socket on the tenth; a success anywhere in
            // between resets the count to zero.
            if (_ReceiveFailureCount >= _MaxRetries)
            {
                if (_Log.IsDebugEnabled)
                {
                    if (timedOut)
                        _Log.Debug(Id, "Closing server TCP socket due to repeated timeouts.", exception);
                    else
                        _Log.Debug(Id, "Closing server TCP socket due to repeated exceptions.", exception);
                }
                Socket.Close();
            }

            if (IsClosed)
            {
                RaiseClose();
                return;
            }
            DoReceive();
        }

        private void Receive()
        {
            try
            {
                // If starting the receive throws, the socket is closed and the close is raised
                // here, because no callback will run to do it.
                Socket.ReceiveAsync(0);
            }
            catch (Exception ex)
            {
                if (_Log.IsDebugEnabled)
                    _Log.Debug(Id, "Could not receive on server TCP socket.", ex);
                Socket.Close();
                RaiseClose();
            }
        }

        private void ProcessBuffer(DataBuffer buffer)
        {
            // Same lock as the Free in RaiseClose, so the buffer cannot be freed while OnReceive
            // is reading it.
            lock (_Lock)
            {
                _ReceiveBuffer.AppendDataBuffer(buffer);
                OnReceive(this, _ReceiveBuffer);
            }
            if (IsClosed)
                RaiseClose();
        }

        /// <summary>
        /// Only the first caller gets past the flag and runs the handler and the free; later calls
        /// return false.
        /// </summary>
        private bool RaiseClose()
        {
            lock (CloseLock)
            {
                if (RaisedClose)
                    return false;
                RaisedClose = true;
            }

            var onClose = OnClose;
            if (onClose != null)
            {
                onClose(this);
            }

            lock (_Lock)
            {
                _ReceiveBuffer.Free();
            }

            return true;
        }

        /// <summary>
        /// Closes the socket first, so IsClosed is already true when OnClose handlers run.
        /// </summary>
        public void Close()
        {
            Socket.Close();
            RaiseClose();
        }
    }
}
