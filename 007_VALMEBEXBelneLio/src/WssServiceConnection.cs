/*
 * Keeps one WebSocket to a media server that several connections share. Open starts it and, on
 * success, starts a timer that sends a STUN request every StunInterval milliseconds. Incoming
 * messages arrive on _socketRelay and are counted and parsed in ProcessReceived. STUN traffic is
 * handled here, and everything else is reposted unchanged through _demuxerRelay to the demuxer.
 * Send counts total bytes for every packet, and per-stream bytes and messages for non-STUN
 * packets. Shutdown, reached from Close or a stream failure, runs at most once: it stops the
 * timer, closes the demuxer and raises OnClosed, while _lock guards the open promise, connection
 * ids, STUN table and timer.
 */
using System;
using System.Collections.Generic;

namespace VALMEBEX.BelneLio
{
    /// <summary>
    /// One WebSocket to a WebSocket media server (WMS), shared by the connections that stream media through it.
    /// Sends <see cref="WssPacket"/>s, passes the received ones to a <see cref="WssDemuxer"/> (over a relay),
    /// counts the bytes and messages of each stream and measures the round trip time with STUN packets.
    /// </summary>
    internal class WssServiceConnection
    {
        private static readonly ILog _log = Log.GetLogger(typeof(WssServiceConnection));

        /// <summary>
        /// How often the round trip time is measured, in milliseconds.
        /// </summary>
        public static readonly int StunInterval = 2000;

        private readonly object _lock = new object();
        private readonly IWebSocket _webSocket;
        // the WebSocket posts on _socketRelay; STUN responses are taken out here, the rest goes on over _demuxerRelay
        private readonly WebSocketReceiverRelay _socketRelay;
        private readonly WebSocketReceiverRelay _demuxerRelay;
        private readonly WssDemuxer _demuxer;
        /// <summary>
        /// Send time in Unix milliseconds of each outstanding STUN request, keyed by transaction
        /// id. An entry leaves when it is answered, after ten intervals without an answer, or on
        /// shutdown.
        /// </summary>
        private readonly Dictionary<int, long> _stunRequestSentMillis = new Dictionary<int, long>();
        /// <summary>
        /// Ids of the connections sharing this socket; a set, so adding the same id twice counts
        /// once.
        /// </summary>
        private readonly HashSet<string> _connectionIds = new HashSet<string>();
        /// <summary>
        /// Per-stream counters for non-STUN packets, created lazily by GetCounter on the first
        /// successful send to a stream.
        /// </summary>
        private readonly ManagedConcurrentDictionary<int, AtomicLong> _bytesSentPerStream = new ManagedConcurrentDictionary<int, AtomicLong>();
        private readonly ManagedConcurrentDictionary<int, AtomicLong> _messagesSentPerStream = new ManagedConcurrentDictionary<int, AtomicLong>();
        private readonly AtomicLong _bytesSent = new AtomicLong();
        private readonly AtomicLong _bytesReceived = new AtomicLong();
        private Promise<WssServiceConnection> _openPromise;
        private ManagedTimer _stunTimer;
        /// <summary>
        /// Next STUN transaction id; it wraps back to 0 after WssStunRequest.MaxTransactionId.
        /// </summary>
        private int _nextStunTransactionId;
        private volatile int _roundTripTime = -1;
        /// <summary>
        /// _open is set only by a successful open, and _closed by a failed open or by Shutdown.
        /// IsOpen needs both, so it stays false once closed.
        /// </summary>
        private volatile bool _open;
        private volatile bool _closed;

        /// <summary>
        /// The id of this service connection.
        /// </summary>
        public string Id { get; private set; }

        /// <summary>
        /// The URL of the WebSocket media server, with the access token (see <see cref="BuildUrl"/>).
        /// </summary>
        public string Url { get; private set; }

        /// <summary>
        /// Demultiplexes the packets received from the server.
        /// </summary>
        // the URL without the access token
        private string LogUrl
        {
            get
            {
                var index = Url.IndexOf('?');
                return index < 0 ? Url : Url.Substring(0, index);
            }
        }

        public WssDemuxer Demuxer
        {
            get { return _demuxer; }
        }

        public bool IsOpen
        {
            get { return _open && !_closed; }
        }

        public bool IsClosed
        {
            get { return _closed; }
        }

        /// <summary>
        /// The last round trip time measured to the server, in milliseconds (-1 until measured).
        /// </summary>
        public int RoundTripTime
        {
            get { return _roundTripTime; }
        }

        public long BytesSent
        {
            get { return _bytesSent.Value; }
        }

        public long BytesReceived
        {
            get { return _bytesReceived.Value; }
        }

        /// <summary>
        /// Raised with each round trip time measured.
        /// </summary>
        public event Action1<int> OnRoundTripTime;

        /// <summary>
        /// Raised once when the WebSocket fails after it was open, or is closed.
        /// </summary>
        public event Action1<Exception> OnClosed;

        public WssServiceConnection(string url, Function1<string, IWebSocket> webSocketFactory)
        {
            if (url == null)
            {
                throw new Exception("The WebSocket media server URL cannot be null.");
            }
            if (webSocketFactory == null)
            {
                throw new Exception("The WebSocket factory cannot be null.");
            }

            Id = Utility.GenerateId();
            Url = url;
            // The socket is created here but not opened until Open.
            _webSocket = webSocketFactory(Url);
            _socketRelay = new WebSocketReceiverRelay();
            _demuxerRelay = new WebSocketReceiverRelay();
            // Messages posted to Port1 of the socket relay arrive here through Port2. The demuxer
            // listens on Port2 of the second relay, which only ProcessReceived posts to.
            _socketRelay.Port2.AddEventListener(new Action1<WebSocketReceiveArgs>(ProcessReceived));
            _demuxer = new WssDemuxer(_demuxerRelay.Port2, new WssDepacketizer());
        }

        /// <summary>
        /// The URL to open for a server URL and an access token: the token goes in the query (as <c>token</c>).
        /// </summary>
        public static string BuildUrl(string url, string accessToken)
        {
            // A null or empty token returns the URL unchanged.
            if (string.IsNullOrEmpty(accessToken))
            {
                return url;
            }
            return url + (url.IndexOf('?') >= 0 ? "&" : "?") + "token=" + Uri.EscapeDataString(accessToken);
        }

        /// <summary>
        /// Opens the WebSocket. Resolves with this service connection once it is open.
        /// </summary>
        public Future<WssServiceConnection> Open()
        {
            lock (_lock)
            {
                // Later calls return the first promise whatever its state, so the socket is opened
                // at most once.
                if (_openPromise != null)
                {
                    return _openPromise;
                }
                _openPromise = new Promise<WssServiceConnection>();
            }

            // Copied to a local so the callbacks below resolve or reject this promise.
            var promise = _openPromise;
            var openArgs = new WebSocketOpenArgs
            {
                RelayPort = _socketRelay.Port1,
                OnSuccess = (e) =>
                {
                    // _open is set before StartStun, since the IsOpen check in SendStunRequest
                    // would otherwise drop the first request.
                    _open = true;
                    _log.Debug(string.Format("WebSocket service connection {0} to {1} is open.", Id, LogUrl));
                    StartStun();
                    promise.Resolve(this);
                },
                OnFailure = (e) =>
                {
                    // A failed open marks the connection closed and rejects the promise but does
                    // not run Shutdown. So OnClosed is not raised, and a later Close returns at
                    // once.
                    _closed = true;
                    // Builds an exception from the status code when the socket reports none.
                    var ex = e.Exception ?? new Exception(string.Format("Could not open the WebSocket to {0} (status {1}).", LogUrl, e.StatusCode.ToString()));
                    _log.Warn(string.Format("Could not open WebSocket service connection {0} to {1}.", Id, LogUrl), ex);
                    promise.Reject(ex);
                },
                OnStreamFailure = (e) =>
                {
                    var ex = e.Exception ?? new Exception(string.Format("The WebSocket to {0} failed (status {1}).", LogUrl, e.StatusCode.ToString()));
                    _log.Warn(string.Format("WebSocket service connection {0} to {1} failed.", Id, LogUrl), ex);
                    // Failure after opening goes through Shutdown with false, so Close is not
                    // called on the failed socket. The timer and demuxer are still stopped, and
                    // OnClosed gets the exception.
                    Shutdown(ex, false);
                }
            };

            try
            {
                _webSocket.Open(openArgs);
            }
            catch (Exception ex)
            {
                // A synchronous throw from Open is handled like a failed open.
                _closed = true;
                promise.Reject(ex);
            }
            return promise;
        }

        /// <summary>
        /// Records that a connection streams through this service connection.
        /// </summary>
        public void AddConnection(string connectionId)
        {
            lock (_lock)
            {
                _connectionIds.Add(connectionId);
            }
        }

        /// <summary>
        /// Forgets a connection. Returns the number of connections left.
        /// </summary>
        public int RemoveConnection(string connectionId)
        {
            lock (_lock)
            {
                // Removing an unknown id is harmless; the returned count lets the caller see when
                // no connection is left.
                _connectionIds.Remove(connectionId);
                return _connectionIds.Count;
            }
        }

        /// <summary>
        /// Sends a packet to the server. Returns false if the WebSocket is not open.
        /// </summary>
        public bool Send(WssPacket packet)
        {
            if (packet == null)
            {
                return false;
            }
            // Also false after closing, since IsOpen checks _closed.
            if (!IsOpen)
            {
                return false;
            }

            var bytes = packet.Buffer.ToBytes();
            try
            {
                _webSocket.Send(new WebSocketSendArgs { BinaryMessage = bytes });
            }
            catch (Exception ex)
            {
                _log.Debug(string.Format("Could not send a packet over WebSocket service connection {0}.", Id), ex);
                // A failed send is logged and leaves every counter untouched.
                return false;
            }

            // The total counts every packet sent, STUN included.
            _bytesSent.Add(bytes.Length);
            var packetType = packet.PacketType;
            if (packetType != WssPacketType.StunRequest && packetType != WssPacketType.StunResponse)
            {
                // STUN packets carry a transaction id where the others carry the stream id
                var streamId = packet.StreamId;
                GetCounter(_bytesSentPerStream, streamId).Add(bytes.Length);
                GetCounter(_messagesSentPerStream, streamId).Increment();
            }
            return true;
        }

        /// <summary>
        /// Sends a signalling message to the server.
        /// </summary>
        public bool Send(Message message)
        {
            return Send(new WssSignallingMessage(message));
        }

        /// <summary>
        /// Gets or creates a stream's counter without locking. If another thread adds one between
        /// TryGetValue and TryAdd, TryAdd fails and that thread's counter is read instead, so both
        /// sends land on one counter.
        /// </summary>
        private static AtomicLong GetCounter(ManagedConcurrentDictionary<int, AtomicLong> counters, int streamId)
        {
            AtomicLong counter;
            if (!counters.TryGetValue(streamId, out counter))
            {
                counter = new AtomicLong();
                if (!counters.TryAdd(streamId, counter))
                {
                    counters.TryGetValue(streamId, out counter);
                }
            }
            return counter;
        }

        public long BytesSentForStream(int streamId)
        {
            AtomicLong counter;
            // A stream never sent to reports 0.
            return _bytesSentPerStream.TryGetValue(streamId, out counter) ? counter.Value : 0;
        }

        public long MessagesSentForStream(int streamId)
        {
            AtomicLong counter;
            return _messagesSentPerStream.TryGetValue(streamId, out counter) ? counter.Value : 0;
        }

        public long BytesReceivedForStream(int streamId)
        {
            return _demuxer.BytesReceived(streamId);
        }

        public long MessagesReceivedForStream(int streamId)
        {
            return _demuxer.MessagesReceived(streamId);
        }

        private void ProcessReceived(WebSocketReceiveArgs receiveArgs)
        {
            // Counted before any check, so text, short and unparsable messages still add to
            // BytesReceived.
            _bytesReceived.Add(receiveArgs.ByteCount);

            var bytes = receiveArgs.BinaryMessage;
            if (bytes == null)
            {
                _log.Debug(string.Format("Ignoring a text message on WebSocket service connection {0}.", Id));
                return;
            }
            // Messages of fewer than two bytes are skipped before parsing.
            if (bytes.Length < 2)
            {
                _log.Warn(string.Format("Ignoring a packet of {0} bytes on WebSocket service connection {1}.", bytes.Length, Id));
                return;
            }

            WssPacket packet;
            try
            {
                // Parsing here only picks out STUN packets. Other packets are forwarded as the
                // original receive args, not as the parsed packet.
                packet = WssPacket.Parse(DataBuffer.FromBytes(bytes));
            }
            catch (Exception ex)
            {
                _log.Warn(string.Format("Ignoring a packet that could not be parsed on WebSocket service connection {0}.", Id), ex);
                return;
            }

            if (packet.PacketType == WssPacketType.StunResponse)
            {
                ProcessStunResponse((WssStunResponse)packet);
            }
            else if (packet.PacketType == WssPacketType.StunRequest)
            {
                // the server measures its round trip time too
                Send(new WssStunResponse(((WssStunRequest)packet).TransactionId));
            }
            else
            {
                // Everything that is not STUN reaches the demuxer through the second relay.
                _demuxerRelay.Port1.PostMessage(receiveArgs);
            }
        }

        #region Round trip time

        private void StartStun()
        {
            lock (_lock)
            {
                // The timer is created once; a call after shutdown does nothing.
                if (_stunTimer != null || _closed)
                {
                    return;
                }
                _stunTimer = new ManagedTimer(StunInterval, SendStunRequest);
                _stunTimer.Start();
            }
            // Sends the first request right away instead of waiting one interval, after the lock
            // is released.
            SendStunRequest();
        }

        private void SendStunRequest()
        {
            // Returns without recording a request when the connection is not open, so timer ticks
            // after closing send nothing.
            if (!IsOpen)
            {
                return;
            }

            int transactionId;
            lock (_lock)
            {
                transactionId = _nextStunTransactionId;
                // Wraps modulo MaxTransactionId + 1, so the id after MaxTransactionId is 0.
                _nextStunTransactionId = (_nextStunTransactionId + 1) % (WssStunRequest.MaxTransactionId + 1);

                // forget requests that were never answered
                var now = UnixTimestamp.UtcNowMillis;
                var stale = new List<int>();
                foreach (var entry in _stunRequestSentMillis)
                {
                    // A request older than ten intervals (20000 ms with StunInterval 2000) is
                    // dropped, so unanswered ids do not pile up in the table.
                    if (now - entry.Value > StunInterval * 10)
                    {
                        stale.Add(entry.Key);
                    }
                }
                foreach (var key in stale)
                {
                    _stunRequestSentMillis.Remove(key);
                }
                // Overwrites any entry still stored for a reused id.
                _stunRequestSentMillis[transactionId] = now;
            }

            // Sent outside the lock; Send fails quietly if the socket has closed meanwhile.
            Send(new WssStunRequest(transactionId));
        }

        private void ProcessStunResponse(WssStunResponse response)
        {
            long sentMillis;
            lock (_lock)
            {
                // Responses for unknown ids are ignored. So are repeated responses and any
                // arriving after shutdown cleared the table.
                if (!_stunRequestSentMillis.TryGetValue(response.TransactionId, out sentMillis))
                {
                    return;
                }
                _stunRequestSentMillis.Remove(response.TransactionId);
            }

            // Elapsed milliseconds since the request: sent at 1000 and answered at 1045 gives 45.
            var roundTripTime = (int)(UnixTimestamp.UtcNowMillis - sentMillis);
            _roundTripTime = roundTripTime;
            // The handler is copied first so a concurrent unsubscribe cannot null it between the
            // check and the call.
            var onRoundTripTime = OnRoundTripTime;
            if (onRoundTripTime != null)
            {
                onRoundTripTime(roundTripTime);
            }
        }

        #endregion

        /// <summary>
        /// Closes the WebSocket.
        /// </summary>
        public void Close()
        {
            // Closing this way raises OnClosed with a null exception.
            Shutdown(null, true);
        }

        private void Shutdown(Exception exception, bool closeWebSocket)
        {
            ManagedTimer stunTimer;
            lock (_lock)
            {
                // Only the first call gets past here; later calls, and any after a failed open,
                // return at once.
                if (_closed)
                {
                    return;
                }
                _closed = true;
                _open = false;
                stunTimer = _stunTimer;
                _stunTimer = null;
                _stunRequestSentMillis.Clear();
            }

            // The timer is stopped outside the lock.
            if (stunTimer != null)
            {
                stunTimer.Stop();
            }

            if (closeWebSocket)
            {
                try
                {
                    _webSocket.Close();
                }
                catch (Exception ex)
                {
                    _log.Debug(string.Format("Could not close WebSocket service connection {0}.", Id), ex);
                }
            }

            _demuxer.Close();

            var onClosed = OnClosed;
            if (onClosed != null)
            {
                onClosed(exception);
            }
        }
    }
}
