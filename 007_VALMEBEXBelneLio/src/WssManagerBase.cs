/*
 * Runs the WebSocket media path of one connection. It takes a server URL from the open arguments,
 * or asks the gateway for one and retries with a doubling backoff. It then gets a service
 * connection that is shared through a static map keyed by the built URL. Once that socket is open,
 * it registers this connection's handlers on the shared demuxer and sends the request message; the
 * signalling answer carrying stream ids switches the connection to streaming and resolves the open
 * promise. StreamLocalMedia and StreamRemoteMedia hook per-stream key frame and media change
 * handlers, and SendConnectionUpdate tracks server confirmations per stream id. Stop undoes the
 * registrations, reports the final state and releases the shared socket, which closes when its
 * last user leaves.
 */
using System;
using System.Collections.Generic;

namespace VALMEBEX.BelneLio
{
    /// <summary>
    /// Streams the media of one connection over a WebSocket media server (WMS).
    /// <para>
    /// It finds the server (the URL given in the open arguments, or one asked of the gateway with a
    /// <c>useWebSocketService</c> message), shares one <see cref="WssServiceConnection"/> per server URL between
    /// the connections, sends the connection's request message (e.g. <c>useWebSocketsForSfuUpstream</c>) to the server
    /// as a signalling packet and waits for the answer: a signalling message for the connection whose payload is a
    /// <see cref="ConnectionInfo"/> with the WebSocket stream ids of the audio and video streams. It then starts the
    /// local and remote media streamers, passes key frame requests and media parameter changes both ways, and keeps
    /// the stats of the streams.
    /// </para>
    /// </summary>
    internal abstract class WssManagerBase<TConnection, TStream, TAudioStream, TVideoStream, TDataStream, TDataChannel>
        where TConnection : WssWebSocketConnectionBase<TConnection, TStream, TAudioStream, TVideoStream, TDataStream, TDataChannel>
        where TStream : StreamBase
        where TAudioStream : TStream, IAudioStream
        where TVideoStream : TStream, IVideoStream
        where TDataStream : TStream, IDataStream<TDataChannel>
        where TDataChannel : IDataChannel<TDataChannel>
    {
        private static readonly ILog _log = Log.GetLogger(typeof(WssManagerBase<TConnection, TStream, TAudioStream, TVideoStream, TDataStream, TDataChannel>));

        /// <summary>
        /// The first wait before asking the gateway again for a WebSocket media server, in milliseconds.
        /// </summary>
        public static readonly int InitialNoServerBackoff = 1000;

        /// <summary>
        /// The longest wait before asking the gateway again for a WebSocket media server, in milliseconds.
        /// </summary>
        public static readonly int MaxNoServerBackoff = 16000;

        // the service connections in use, by URL, and the connections waiting for one to open
        private static readonly object _serviceLock = new object();
        /// <summary>
        /// Static fields belong to each constructed generic type, so only managers with the same
        /// type arguments share these maps. Both maps are read and changed only while holding
        /// _serviceLock.
        /// </summary>
        private static readonly Dictionary<string, WssServiceConnection> _serviceConnections = new Dictionary<string, WssServiceConnection>();
        /// <summary>
        /// For a service connection that is still opening, holds each waiting connection id and
        /// promise. TakeOpenAwaits removes the entry whole when the open settles, so each waiter is
        /// resolved or rejected at most once.
        /// </summary>
        private static readonly Dictionary<WssServiceConnection, List<WssConnectionOpenAwaitArgs>> _openAwaits = new Dictionary<WssServiceConnection, List<WssConnectionOpenAwaitArgs>>();

        /// <summary>
        /// Guards _stopped, _streaming, the pending change response state and the assignment of
        /// _serviceConnection. Most reads of _serviceConnection and of the streamers happen without
        /// it, after copying the field to a local.
        /// </summary>
        protected readonly object _lock = new object();
        protected readonly WssServiceOpenArgs _openArgs;
        /// <summary>
        /// Set once in the constructor; handlers still copy it to a local and check it for null
        /// before use.
        /// </summary>
        protected WssWebSocketConnectionBase<TConnection, TStream, TAudioStream, TVideoStream, TDataStream, TDataChannel> _connection;
        protected readonly Function1<string, IWebSocket> _webSocketFactory;
        protected readonly WssPacketizer _packetizer = new WssPacketizer();
        protected WssLocalMediaStreamer _localMediaStreamer;
        protected WssRemoteMediaStreamer _remoteMediaStreamer;
        protected WssServiceConnection _serviceConnection;
        /// <summary>
        /// Stay at WssStreamAssignment.Unassigned until StreamLocalMedia or StreamRemoteMedia sets
        /// them. Only values above zero are used as real stream ids; incoming change requests are
        /// matched against them, and Stop uses them as demuxer keys.
        /// </summary>
        protected int _audioStreamId = WssStreamAssignment.Unassigned;
        protected int _videoStreamId = WssStreamAssignment.Unassigned;
        protected int _audioBitrate;
        protected int _videoBitrate;

        /// <summary>
        /// Key under which this connection registers with the demuxer and with the shared service
        /// connection: the requesting connection id from the open arguments when one is given,
        /// otherwise the connection's own id.
        /// </summary>
        private readonly string _connectionId;
        /// <summary>
        /// Counts the server's key frame requests; being atomic, it can be incremented and read
        /// without _lock.
        /// </summary>
        private readonly AtomicLong _plisReceived = new AtomicLong();
        // the connection update waiting for the server to confirm the changes on these stream ids
        private Promise<object> _changeResponsePromise;
        /// <summary>
        /// Stream ids of the pending update that the server has not confirmed yet; the pending
        /// promise resolves when the last one is removed.
        /// </summary>
        private readonly List<int> _changeResponseStreamIds = new List<int>();
        /// <summary>
        /// Stream ids that already have a change response handler on the demuxer, so each id is
        /// registered once and Stop can remove them all.
        /// </summary>
        private readonly List<int> _changeResponseListenerStreamIds = new List<int>();
        /// <summary>
        /// Start of the current run of no-server answers, in Unix milliseconds, or -1 when there is
        /// none. Together with _noServerBackoff it decides when to give up, and both reset when the
        /// gateway returns a URL.
        /// </summary>
        private long _noServerSinceMillis = -1;
        private int _noServerBackoff = InitialNoServerBackoff;
        /// <summary>
        /// _streaming lets only the first signalling answer with stream ids start streaming;
        /// _stopped is set by Stop and never cleared.
        /// </summary>
        private bool _streaming;
        private bool _stopped;

        protected internal abstract WssLocalMediaStreamer CreateWssLocalMediaStreamer(LocalMedia localMediaForAudio, LocalMedia localMediaForVideo);

        /// <summary>
        /// May return null, in which case nothing is started. The ids it receives are already
        /// clamped, so unassigned streams arrive as 0.
        /// </summary>
        protected internal abstract WssRemoteMediaStreamer CreateWssRemoteMediaStreamer(RemoteMedia remoteMedia, WssDemuxer demuxer, int audioStreamId, int videoStreamId, MediaStreamInfo videoStreamInfo);

        /// <summary>
        /// Asks the local video encoder for a key frame (the server asked for one).
        /// </summary>
        protected internal abstract void RequestKeyFrame();

        /// <summary>
        /// Raised with each round trip time measured to the WebSocket media server, in milliseconds.
        /// </summary>
        public event Action1<int> OnRoundTripTime;

        /// <summary>
        /// Throws on null open arguments or a null connection; the WebSocket factory is not checked
        /// here and is passed to each new WssServiceConnection. Start runs at the end of this
        /// constructor, so the server lookup begins before any derived class constructor body has
        /// run.
        /// </summary>
        public WssManagerBase(WssServiceOpenArgs openArgs, WssWebSocketConnectionBase<TConnection, TStream, TAudioStream, TVideoStream, TDataStream, TDataChannel> connection, Function1<string, IWebSocket> webSocketFactory)
        {
            if (openArgs == null)
            {
                throw new Exception("The WebSocket service open arguments cannot be null.");
            }
            if (connection == null)
            {
                throw new Exception("The connection cannot be null.");
            }

            _openArgs = openArgs;
            _connection = connection;
            _webSocketFactory = webSocketFactory;
            _connectionId = openArgs.RequestingConnectionId ?? connection.Id;

            Start();
        }

        #region Properties

        /// <summary>
        /// Hold the stream ids as last set by StreamLocalMedia or StreamRemoteMedia; values at or
        /// below zero are treated as unassigned everywhere.
        /// </summary>
        public int AudioStreamId
        {
            get { return _audioStreamId; }
        }

        public int VideoStreamId
        {
            get { return _videoStreamId; }
        }

        /// <summary>
        /// The id of the WebSocket service connection the media goes over (null until it is open).
        /// </summary>
        public string ServiceConnectionId
        {
            get
            {
                // Copies the field once, so a concurrent assignment cannot change it between the
                // null check and the read. Every statistics getter below uses the same pattern.
                var serviceConnection = _serviceConnection;
                return serviceConnection == null ? null : serviceConnection.Id;
            }
        }

        /// <summary>
        /// The last round trip time measured to the server, in milliseconds (-1 until measured).
        /// </summary>
        public int RoundTripTime
        {
            get
            {
                var serviceConnection = _serviceConnection;
                return serviceConnection == null ? -1 : serviceConnection.RoundTripTime;
            }
        }

        /// <summary>
        /// The number of key frame requests received from the server.
        /// </summary>
        public long PlisReceived
        {
            get { return _plisReceived.Value; }
        }

        public long BytesSent
        {
            get
            {
                var serviceConnection = _serviceConnection;
                return serviceConnection == null ? 0 : serviceConnection.BytesSent;
            }
        }

        public long BytesReceived
        {
            get
            {
                var serviceConnection = _serviceConnection;
                return serviceConnection == null ? 0 : serviceConnection.BytesReceived;
            }
        }

        /// <summary>
        /// Jitter and frame rates come from the remote streamer and read 0 until StreamRemoteMedia
        /// has created one.
        /// </summary>
        public long AudioJitter
        {
            get
            {
                var remoteMediaStreamer = _remoteMediaStreamer;
                return remoteMediaStreamer == null ? 0 : remoteMediaStreamer.AudioJitter;
            }
        }

        public long VideoJitter
        {
            get
            {
                var remoteMediaStreamer = _remoteMediaStreamer;
                return remoteMediaStreamer == null ? 0 : remoteMediaStreamer.VideoJitter;
            }
        }

        public long RemoteAudioFrameRate
        {
            get
            {
                var remoteMediaStreamer = _remoteMediaStreamer;
                return remoteMediaStreamer == null ? 0 : remoteMediaStreamer.AudioFrameRate;
            }
        }

        public long RemoteVideoFrameRate
        {
            get
            {
                var remoteMediaStreamer = _remoteMediaStreamer;
                return remoteMediaStreamer == null ? 0 : remoteMediaStreamer.VideoFrameRate;
            }
        }

        /// <summary>
        /// Per-stream counters are looked up on the service connection by WebSocket stream id; each
        /// returns 0 before the service connection is set.
        /// </summary>
        public long BytesSentForStream(int streamId)
        {
            var serviceConnection = _serviceConnection;
            return serviceConnection == null ? 0 : serviceConnection.BytesSentForStream(streamId);
        }

        public long MessagesSentForStream(int streamId)
        {
            var serviceConnection = _serviceConnection;
            return serviceConnection == null ? 0 : serviceConnection.MessagesSentForStream(streamId);
        }

        public long BytesReceivedForStream(int streamId)
        {
            var serviceConnection = _serviceConnection;
            return serviceConnection == null ? 0 : serviceConnection.BytesReceivedForStream(streamId);
        }

        public long MessagesReceivedForStream(int streamId)
        {
            var serviceConnection = _serviceConnection;
            return serviceConnection == null ? 0 : serviceConnection.MessagesReceivedForStream(streamId);
        }

        #endregion

        #region Finding and opening the server

        private void Start()
        {
            // A URL in the open arguments skips the gateway entirely, and its access token goes
            // with it to GetServiceConnection.
            if (_openArgs.WmsUrl != null)
            {
                Connect(_openArgs.WmsUrl, _openArgs.WmsAccessToken);
            }
            else
            {
                RequestWebSocketMediaServer();
            }
        }

        // asks the gateway which WebSocket media server to use
        private void RequestWebSocketMediaServer()
        {
            // Without a gateway sender there is no way to find a server, so the connection fails
            // at once without any retry.
            var sendToGateway = _openArgs.SendToGateway;
            if (sendToGateway == null)
            {
                Fail(new Error(ErrorCode.WebSocketMediaClientFailure, new Exception("There is no WebSocket media server URL and no way to ask the gateway for one.")));
                return;
            }

            // A prepared gateway request is used as is. Otherwise a useWebSocketService message is
            // built from the identifiers of the WMS request message, which must then exist.
            var request = _openArgs.GatewayRequestMessage;
            if (request == null)
            {
                var wmsRequest = _openArgs.WmsRequestMessage;
                if (wmsRequest == null)
                {
                    Fail(new Error(ErrorCode.WebSocketMediaClientFailure, new Exception("There is no request message for the WebSocket media server.")));
                    return;
                }
                request = Message.CreateUseWebSocketServiceMessage(wmsRequest.ApplicationId, wmsRequest.UserId, wmsRequest.DeviceId, wmsRequest.ClientId, wmsRequest.ChannelId);
            }

            _log.Debug(_connectionId, "Asking the gateway for a WebSocket media server for connection " + _connectionId + ".");

            Future<Message> response;
            // A synchronous throw from the sender fails the connection without a retry, while a
            // rejected future goes into the retry loop below.
            try
            {
                response = sendToGateway(request);
            }
            catch (Exception ex)
            {
                Fail(new Error(ErrorCode.WebSocketMediaClientFailure, ex));
                return;
            }

            response.Then((message) =>
            {
                // The answer may arrive after Stop; it is then dropped and no service connection
                // is opened.
                if (IsStopped)
                {
                    return;
                }
                // An answer without a WebSocket URL counts as no server being available and goes
                // into the backoff loop.
                if (message == null || message.WebSocketUrl == null)
                {
                    RetryRequestWebSocketMediaServer(null);
                    return;
                }
                // A URL ends the no-server run, so a later run starts again from the initial
                // backoff with a fresh start time.
                _noServerSinceMillis = -1;
                _noServerBackoff = InitialNoServerBackoff;
                Connect(message.WebSocketUrl, message.WebSocketAccessToken);
            }, (ex) =>
            {
                if (!IsStopped)
                {
                    RetryRequestWebSocketMediaServer(ex);
                }
            });
        }

        // no server is available (yet): waits with an increasing backoff while the timeout allows
        private void RetryRequestWebSocketMediaServer(Exception exception)
        {
            var now = UnixTimestamp.UtcNowMillis;
            // The first no-server answer of a run marks its start and later ones keep it, so the
            // timeout covers the whole run.
            if (_noServerSinceMillis < 0)
            {
                _noServerSinceMillis = now;
            }

            var backoff = _noServerBackoff;
            var timeout = _openArgs.NoWebSocketMediaServerTimeout;
            // Gives up when no timeout is set, or when waiting one more backoff would pass the
            // timeout. With a timeout of 10000 ms the waits are 1000, 2000 and 4000 ms. At about
            // 7000 ms elapsed, the next 8000 ms wait would reach 15000, so the connection fails.
            // The gateway's own response time adds to the elapsed time.
            if (timeout <= 0 || now - _noServerSinceMillis + backoff > timeout)
            {
                // The last gateway error, if there is one, becomes the exception of the failure.
                Fail(new Error(ErrorCode.WebSocketMediaClientFailure, exception ?? new Exception("No WebSocket media server is available.")));
                return;
            }

            _log.Info(_connectionId, string.Format("No WebSocket media server is available for connection {0}. Asking again in {1} ms.", _connectionId, backoff));
            // Doubles the wait for the next round, capped at MaxNoServerBackoff: 1000, 2000, 4000,
            // 8000, 16000, then 16000 again.
            _noServerBackoff = MathAssistant.Min(backoff * 2, MaxNoServerBackoff);

            var raiseNoServers = _openArgs.RaiseNoWebSocketMediaServersAvailable;
            if (raiseNoServers != null)
            {
                // A throwing handler is logged and does not stop the retry.
                try
                {
                    raiseNoServers(new NoWebSocketMediaServersAvailableEventArgs(backoff));
                }
                catch (Exception ex)
                {
                    _log.Error(_connectionId, "Exception while raising that no WebSocket media servers are available.", ex);
                }
            }

            // After the delay the gateway is asked again, unless Stop ran in the meantime.
            PromiseBase<object>.Delay<object>(backoff).Then((o) =>
            {
                if (!IsStopped)
                {
                    RequestWebSocketMediaServer();
                }
            });
        }

        /// <summary>
        /// Any failure to create or open the service connection fails this connection; there is no
        /// retry at this stage.
        /// </summary>
        private void Connect(string url, string accessToken)
        {
            _log.Debug(_connectionId, "Opening the WebSocket media connection to " + url + " for connection " + _connectionId + ".");

            GetServiceConnection(url, accessToken).Then((serviceConnection) =>
            {
                ProcessServiceConnectionOpen(serviceConnection);
            }, (ex) =>
            {
                Fail(new Error(ErrorCode.WebSocketMediaClientFailure, ex));
            });
        }

        // one service connection per server URL; the connections that ask while it opens wait for it
        private Future<WssServiceConnection> GetServiceConnection(string url, string accessToken)
        {
            // The returned promise settles at once for an open shared connection or a construction
            // error; otherwise it settles when the pending open does.
            var promise = new Promise<WssServiceConnection>();
            // connections share a service connection when they have the same server and access token
            url = WssServiceConnection.BuildUrl(url, accessToken);
            WssServiceConnection serviceConnection;
            lock (_serviceLock)
            {
                // A closed connection under this key is not reused and is replaced below. An open
                // one just gains this connection id. For one still opening, this caller's id and
                // promise are queued, to be added and resolved by the opener's callback.
                if (_serviceConnections.TryGetValue(url, out serviceConnection) && !serviceConnection.IsClosed)
                {
                    if (serviceConnection.IsOpen)
                    {
                        serviceConnection.AddConnection(_connectionId);
                        promise.Resolve(serviceConnection);
                    }
                    else
                    {
                        _openAwaits[serviceConnection].Add(new WssConnectionOpenAwaitArgs(_connectionId, promise));
                    }
                    return promise;
                }

                try
                {
                    // A construction error rejects only this caller's promise and stores nothing
                    // in the maps.
                    serviceConnection = new WssServiceConnection(url, _webSocketFactory);
                }
                catch (Exception ex)
                {
                    promise.Reject(ex);
                    return promise;
                }
                // The new connection is stored under its key before it opens, so other managers
                // asking for the same URL meanwhile queue on it instead of opening a second
                // socket. Its waiting list starts with this caller.
                _serviceConnections[url] = serviceConnection;
                _openAwaits[serviceConnection] = new List<WssConnectionOpenAwaitArgs> { new WssConnectionOpenAwaitArgs(_connectionId, promise) };
            }

            var opened = serviceConnection;
            // When the socket closes, the map entry is removed only if it still points at this
            // instance, so a newer connection stored under the same key stays in place.
            opened.OnClosed += (ex) =>
            {
                lock (_serviceLock)
                {
                    WssServiceConnection current;
                    if (_serviceConnections.TryGetValue(url, out current) && current == opened)
                    {
                        _serviceConnections.Remove(url);
                    }
                }
            };
            // Open runs outside _serviceLock. On success each waiter, the creator included, is
            // added to the connection's users before its promise resolves.
            opened.Open().Then((o) =>
            {
                foreach (var awaitArgs in TakeOpenAwaits(opened))
                {
                    opened.AddConnection(awaitArgs.RequestingConnectionId);
                    awaitArgs.Promise.Resolve(opened);
                }
            }, (ex) =>
            {
                // On failure the entry is dropped with the same instance check, so the next
                // request for the URL creates a new connection. Every waiter is rejected with the
                // open error.
                lock (_serviceLock)
                {
                    WssServiceConnection current;
                    if (_serviceConnections.TryGetValue(url, out current) && current == opened)
                    {
                        _serviceConnections.Remove(url);
                    }
                }
                foreach (var awaitArgs in TakeOpenAwaits(opened))
                {
                    awaitArgs.Promise.Reject(ex);
                }
            });
            return promise;
        }

        /// <summary>
        /// Takes the waiters out under the lock, so a second call for the same connection gets an
        /// empty list instead of settling them again.
        /// </summary>
        private static List<WssConnectionOpenAwaitArgs> TakeOpenAwaits(WssServiceConnection serviceConnection)
        {
            lock (_serviceLock)
            {
                List<WssConnectionOpenAwaitArgs> awaits;
                if (!_openAwaits.TryGetValue(serviceConnection, out awaits))
                {
                    return new List<WssConnectionOpenAwaitArgs>();
                }
                _openAwaits.Remove(serviceConnection);
                return awaits;
            }
        }

        /// <summary>
        /// A connection stopped while the socket was opening gives its place back right away, which
        /// closes the socket if it was the only user.
        /// </summary>
        private void ProcessServiceConnectionOpen(WssServiceConnection serviceConnection)
        {
            lock (_lock)
            {
                if (_stopped)
                {
                    ReleaseServiceConnection(serviceConnection);
                    return;
                }
                _serviceConnection = serviceConnection;
            }

            // Handlers are registered before the request is sent, so the answer to it finds
            // ProcessSignallingMessage already listening. Stop removes these same registrations.
            serviceConnection.OnRoundTripTime += RaiseRoundTripTime;
            serviceConnection.OnClosed += ProcessServiceConnectionClosed;

            var demuxer = serviceConnection.Demuxer;
            demuxer.AddOnConnectionStateUpdate(_connectionId, ProcessConnectionStateUpdate);
            demuxer.AddOnSignallingMessage(_connectionId, ProcessSignallingMessage);

            // The gateway path can run without a WMS request message when a prepared gateway
            // request exists, and so can the URL path. Its absence is therefore only detected
            // here.
            var request = _openArgs.WmsRequestMessage;
            if (request == null)
            {
                Fail(new Error(ErrorCode.WebSocketMediaClientFailure, new Exception("There is no request message for the WebSocket media server.")));
                return;
            }

            _log.Debug(_connectionId, "Sending the " + request.Type + " request of connection " + _connectionId + " to the WebSocket media server.");
            // Send reports failure by returning false rather than throwing.
            if (!serviceConnection.Send(request))
            {
                Fail(new Error(ErrorCode.WebSocketMediaClientFailure, new Exception("Could not send the request to the WebSocket media server.")));
            }
        }

        /// <summary>
        /// Any close, with or without an exception, that arrives before Stop fails the connection
        /// as a closed transport.
        /// </summary>
        private void ProcessServiceConnectionClosed(Exception exception)
        {
            if (!IsStopped)
            {
                Fail(new Error(ErrorCode.ConnectionTransportClosed, exception ?? new Exception("The WebSocket to the media server was closed.")));
            }
        }

        /// <summary>
        /// Copies the event to a local, so an unsubscribe between the check and the call cannot
        /// lead to a null invocation.
        /// </summary>
        private void RaiseRoundTripTime(int roundTripTime)
        {
            var onRoundTripTime = OnRoundTripTime;
            if (onRoundTripTime != null)
            {
                onRoundTripTime(roundTripTime);
            }
        }

        #endregion

        #region Messages from the server

        // the server's answer to the request: the stream ids to use
        private void ProcessSignallingMessage(Message message)
        {
            // A missing payload, unreadable JSON or a null parse result is ignored without
            // failing, and the manager keeps waiting for a usable answer. An error carried in the
            // info fails the connection.
            if (IsStopped || message == null)
            {
                return;
            }
            if (message.Payload == null)
            {
                _log.Debug(_connectionId, "Ignoring a " + message.Type + " message without payload from the WebSocket media server.");
                return;
            }

            ConnectionInfo info;
            try
            {
                info = ConnectionInfo.FromJson(message.Payload);
            }
            catch (Exception ex)
            {
                _log.Warn(_connectionId, "Could not read the connection info sent by the WebSocket media server.", ex);
                return;
            }
            if (info == null)
            {
                return;
            }
            if (info.Error != null)
            {
                Fail(info.Error);
                return;
            }

            // A missing stream description counts as Unassigned.
            var audioStreamId = info.AudioStream == null ? WssStreamAssignment.Unassigned : info.AudioStream.WebSocketStreamId;
            var videoStreamId = info.VideoStream == null ? WssStreamAssignment.Unassigned : info.VideoStream.WebSocketStreamId;

            // A terminal rejection on either stream fails the whole connection, even if the other
            // stream got a valid id.
            if (audioStreamId == WssStreamAssignment.TerminallyRejected || videoStreamId == WssStreamAssignment.TerminallyRejected)
            {
                Fail(new Error(ErrorCode.WebSocketMediaServerRejectedConnectionTerminally, "The WebSocket media server rejected connection " + _connectionId + "."));
                return;
            }
            // If video is refused because the channel is at capacity, the connection continues
            // audio only when its audio id is above zero; otherwise it fails with the capacity
            // error.
            if (videoStreamId == WssStreamAssignment.RejectedChannelVideoStreamsAtCapacity)
            {
                if (audioStreamId <= 0)
                {
                    Fail(new Error(ErrorCode.WebSocketMediaServerChannelVideoStreamCapacityReached, "The channel has reached its capacity of video streams on the WebSocket media server."));
                    return;
                }
                _log.Warn(_connectionId, "The channel has reached its capacity of video streams on the WebSocket media server: connection " + _connectionId + " streams audio only.");
            }
            // With no positive id on either stream, the message is dropped and a later signalling
            // message is waited for.
            if (audioStreamId <= 0 && videoStreamId <= 0)
            {
                _log.Debug(_connectionId, "The WebSocket media server has not assigned stream ids to connection " + _connectionId + " yet.");
                return;
            }

            lock (_lock)
            {
                // Checked and set under _lock, so only the first answer with ids starts streaming;
                // repeated answers are logged and dropped.
                if (_streaming)
                {
                    _log.Debug(_connectionId, "Connection " + _connectionId + " already streams over the WebSocket media server.");
                    return;
                }
                _streaming = true;
            }

            var connection = _connection;
            if (connection == null)
            {
                return;
            }
            // Passes the ids and the video stream info to the connection. The state moves to
            // Connected only if the connection is not already terminating, so a late answer does
            // not revive a closing connection.
            connection.StreamOverWebSocket(audioStreamId, videoStreamId, info.VideoStream);
            if (!connection.IsTerminatingOrTerminated())
            {
                connection.State = ConnectionState.Connected;
            }

            // The open promise resolves with the whole answering message.
            var promise = _openArgs.Promise;
            if (promise != null)
            {
                promise.Resolve(message);
            }
        }

        /// <summary>
        /// Mirrors the server's state for this connection id onto the connection: Connected sets
        /// the state, Failing or Failed fail it, and Closing or Closed close it. Other states are
        /// ignored, and nothing happens once stopped or while the connection is terminating.
        /// </summary>
        private void ProcessConnectionStateUpdate(ConnectionState state)
        {
            var connection = _connection;
            if (connection == null || IsStopped || connection.IsTerminatingOrTerminated())
            {
                return;
            }

            if (state == ConnectionState.Connected)
            {
                connection.State = ConnectionState.Connected;
            }
            else if (state == ConnectionState.Failing || state == ConnectionState.Failed)
            {
                connection.Fail(new Error(ErrorCode.WebSocketMediaServerToMediaServerError, "The WebSocket media server failed connection " + _connectionId + "."));
            }
            else if (state == ConnectionState.Closing || state == ConnectionState.Closed)
            {
                connection.Close();
            }
        }

        /// <summary>
        /// Each server key frame request is counted for PlisReceived before the derived class asks
        /// its encoder for a key frame.
        /// </summary>
        private void ProcessKeyFrameRequest()
        {
            _plisReceived.Increment();
            RequestKeyFrame();
        }

        // the server asks to change what this side sends
        private void ProcessMediaChangeRequest(WssChangeMediaParametersRequest request)
        {
            var connection = _connection;
            if (connection == null || IsStopped)
            {
                return;
            }

            // The request's stream id selects the audio or video stream of the connection. An id
            // that matches neither, or a match whose stream is null, only logs a warning.
            IMediaStream stream = null;
            if (request.StreamId == _audioStreamId)
            {
                stream = connection.AudioStream;
            }
            else if (request.StreamId == _videoStreamId)
            {
                stream = connection.VideoStream;
            }

            if (stream != null)
            {
                if (request.MuteChangeRequest)
                {
                    stream.InputMuted = request.MuteRequested;
                }
                // Example: 64000 bps becomes 64 kbps. Anything under 1000 bps, including zero or
                // negative values, is clamped to 1 kbps.
                if (request.BitrateChangeRequest)
                {
                    // the packet carries bits per second, the stream kilobits per second
                    stream.MaxSendBitrate = MathAssistant.Max(1, request.Bitrate / 1000);
                }
                // Re-enabling the video stream asks the local encoder for a key frame, so the
                // re-enabled stream starts with one.
                if (request.StreamId == _videoStreamId && request.EnableChangeRequest && request.EnableRequested)
                {
                    RequestKeyFrame();
                }
            }
            else
            {
                _log.Warn(_connectionId, "Ignoring a media parameters change request for unknown stream " + request.StreamId + ".");
            }

            // Every request that gets past the first check is answered, unknown streams included,
            // with a response echoing its stream id.
            SendPacket(new WssChangeMediaParametersResponse(request.StreamId));
        }

        // the server confirms a change this side asked for
        private void ProcessMediaChangeResponse(WssChangeMediaParametersResponse response)
        {
            // Resolves only when this response removes the last pending stream id. Example: an
            // update on audio 3 and video 5 leaves [5] after the response for 3, and resolves on
            // the response for 5. A repeated response for 3, or one for an id not pending, removes
            // nothing and resolves nothing.
            Promise<object> promise = null;
            lock (_lock)
            {
                if (_changeResponseStreamIds.Remove(response.StreamId) && _changeResponseStreamIds.Count == 0)
                {
                    promise = _changeResponsePromise;
                    _changeResponsePromise = null;
                }
            }
            if (promise != null)
            {
                promise.Resolve(null);
            }
        }

        #endregion

        #region Streaming

        /// <summary>
        /// Starts sending local media on the given WebSocket stream ids.
        /// </summary>
        public virtual void StreamLocalMedia(LocalMedia localMediaForAudio, LocalMedia localMediaForVideo, int audioStreamId, int videoStreamId, int audioBitrate, int videoBitrate)
        {
            // Overwrites the stream ids and bitrates without checks, so local ids replace any that
            // StreamRemoteMedia set earlier.
            _audioStreamId = audioStreamId;
            _videoStreamId = videoStreamId;
            _audioBitrate = audioBitrate;
            _videoBitrate = videoBitrate;

            _log.Debug(_connectionId, string.Format("Streaming local media of connection {0} over the WebSocket (audio stream {1} at up to {2} bps, video stream {3} at up to {4} bps).", _connectionId, audioStreamId, audioBitrate, videoStreamId, videoBitrate));

            // The streamer is created even without a service connection, but then no demuxer
            // handlers are registered for its streams.
            _localMediaStreamer = CreateWssLocalMediaStreamer(localMediaForAudio, localMediaForVideo);

            var serviceConnection = _serviceConnection;
            if (serviceConnection != null)
            {
                var demuxer = serviceConnection.Demuxer;
                // Key frame requests are hooked only for video, media change requests for both
                // streams. Handlers are keyed by the stream id as a string, and Stop removes them
                // with the same keys.
                if (videoStreamId > 0)
                {
                    demuxer.AddOnKeyFrameRequestReceived(videoStreamId.ToString(), ProcessKeyFrameRequest);
                    demuxer.AddOnMediaChangeRequest(videoStreamId.ToString(), ProcessMediaChangeRequest);
                }
                if (audioStreamId > 0)
                {
                    demuxer.AddOnMediaChangeRequest(audioStreamId.ToString(), ProcessMediaChangeRequest);
                }
                ListenForMediaChangeResponses(demuxer, audioStreamId);
                ListenForMediaChangeResponses(demuxer, videoStreamId);
            }
        }

        /// <summary>
        /// Starts passing the media received on the given WebSocket stream ids to the remote media.
        /// </summary>
        public void StreamRemoteMedia(RemoteMedia remoteMedia, int audioStreamId, int videoStreamId, MediaStreamInfo videoStreamInfo)
        {
            // Ids already set by StreamLocalMedia are kept, and remote ids only fill slots that
            // are still unassigned. The streamer and the key frame request below use the
            // arguments, not the stored fields.
            if (_audioStreamId <= 0)
            {
                _audioStreamId = audioStreamId;
            }
            if (_videoStreamId <= 0)
            {
                _videoStreamId = videoStreamId;
            }

            var serviceConnection = _serviceConnection;
            // Without a service connection no streamer is made, although the ids above are already
            // stored.
            if (serviceConnection == null)
            {
                return;
            }

            _log.Debug(_connectionId, string.Format("Streaming remote media of connection {0} from the WebSocket (audio stream {1}, video stream {2}).", _connectionId, audioStreamId, videoStreamId));

            var demuxer = serviceConnection.Demuxer;
            // Ids at or below zero are passed to the derived factory as 0.
            var remoteMediaStreamer = CreateWssRemoteMediaStreamer(remoteMedia, demuxer, audioStreamId > 0 ? audioStreamId : 0, videoStreamId > 0 ? videoStreamId : 0, videoStreamInfo);
            _remoteMediaStreamer = remoteMediaStreamer;
            if (remoteMediaStreamer != null)
            {
                remoteMediaStreamer.Start();
            }

            ListenForMediaChangeResponses(demuxer, audioStreamId);
            ListenForMediaChangeResponses(demuxer, videoStreamId);
            if (videoStreamId > 0)
            {
                // the decoder needs a key frame to start with
                RequestRemoteKeyFrame(videoStreamId);
            }
        }

        // once per stream id, for a connection that both sends and receives on it
        private void ListenForMediaChangeResponses(WssDemuxer demuxer, int streamId)
        {
            // Ids at or below zero are unassigned and get no handler. The check and the add share
            // one lock hold, so two callers cannot both register the same id; the demuxer call
            // itself runs outside the lock.
            if (streamId <= 0)
            {
                return;
            }
            lock (_lock)
            {
                if (_changeResponseListenerStreamIds.Contains(streamId))
                {
                    return;
                }
                _changeResponseListenerStreamIds.Add(streamId);
            }
            demuxer.AddOnMediaChangeResponse(streamId.ToString(), ProcessMediaChangeResponse);
        }

        /// <summary>
        /// Sends an encoded frame to the server.
        /// </summary>
        protected void DispatchEncodedPacket(WssMediaPacket packet)
        {
            // The packet is released in every case, whether it was sent, dropped for an unassigned
            // stream, dropped after Stop, or a send threw. Callers must not touch it afterwards.
            if (packet == null)
            {
                return;
            }
            try
            {
                if (packet.StreamId > 0 && !IsStopped)
                {
                    SendPacket(packet);
                }
            }
            finally
            {
                packet.Release();
            }
        }

        /// <summary>
        /// Asks the server for a key frame on a stream this side receives.
        /// </summary>
        protected internal void RequestRemoteKeyFrame(int streamId)
        {
            // Unassigned or rejected ids, at or below zero, send nothing.
            if (streamId > 0)
            {
                SendPacket(new WssKeyFrameRequest(streamId));
            }
        }

        /// <summary>
        /// Returns false when no service connection is set yet, as well as when its Send fails. The
        /// callers in this class ignore the result.
        /// </summary>
        private bool SendPacket(WssPacket packet)
        {
            var serviceConnection = _serviceConnection;
            return serviceConnection != null && serviceConnection.Send(packet);
        }

        /// <summary>
        /// Tells the server what changed in the connection's config (mute, disabled directions).
        /// Resolves the promise when the server has confirmed every change.
        /// </summary>
        public void SendConnectionUpdate(Promise<object> promise, bool localAudioMutedChanged, bool localAudioMuted, bool localAudioDisabledChanged, bool localAudioDisabled, bool remoteAudioDisabledChanged, bool remoteAudioDisabled, bool localVideoMutedChanged, bool localVideoMuted, bool localVideoDisabledChanged, bool localVideoDisabled, bool remoteVideoDisabledChanged, bool remoteVideoDisabled)
        {
            // Builds at most one request per stream, audio first. A stream with an unassigned id
            // or no changed flag adds none. With none at all, the promise resolves at once without
            // contacting the server.
            var requests = new List<WssChangeMediaParametersRequest>();
            var audioRequest = CreateChangeRequest(_audioStreamId, localAudioMutedChanged, localAudioMuted, localAudioDisabledChanged, localAudioDisabled, remoteAudioDisabledChanged, remoteAudioDisabled);
            if (audioRequest != null)
            {
                requests.Add(audioRequest);
            }
            var videoRequest = CreateChangeRequest(_videoStreamId, localVideoMutedChanged, localVideoMuted, localVideoDisabledChanged, localVideoDisabled, remoteVideoDisabledChanged, remoteVideoDisabled);
            if (videoRequest != null)
            {
                requests.Add(videoRequest);
            }

            if (requests.Count == 0)
            {
                promise.Resolve(null);
                return;
            }

            var serviceConnection = _serviceConnection;
            // An update is rejected, not queued, while the socket is missing or not open.
            if (serviceConnection == null || !serviceConnection.IsOpen)
            {
                promise.Reject(new Exception("The WebSocket to the media server is not open."));
                return;
            }

            Promise<object> previous = null;
            lock (_lock)
            {
                // a newer update replaces one still waiting for its confirmation
                previous = _changeResponsePromise;
                _changeResponsePromise = promise;
                _changeResponseStreamIds.Clear();
                foreach (var request in requests)
                {
                    _changeResponseStreamIds.Add(request.StreamId);
                }
            }
            // The replaced promise is resolved with null outside the lock, not rejected. Its
            // stream ids were cleared above, so a late response for it is counted toward the new
            // update only when its stream id is also pending there.
            if (previous != null)
            {
                previous.Resolve(null);
            }

            // Uses the connection's Timeout in milliseconds, and zero or less means no timer. The
            // timer rejects only if this promise is still the pending one, so an update that was
            // confirmed, replaced or stopped is left alone.
            var timeout = _connection == null ? 0 : _connection.Timeout;
            if (timeout > 0)
            {
                PromiseBase<object>.Delay<object>(timeout).Then((o) =>
                {
                    bool timedOut;
                    lock (_lock)
                    {
                        timedOut = _changeResponsePromise == promise;
                        if (timedOut)
                        {
                            _changeResponsePromise = null;
                            _changeResponseStreamIds.Clear();
                        }
                    }
                    if (timedOut)
                    {
                        promise.Reject(new Exception("The WebSocket media server did not confirm the media parameters change in time."));
                    }
                });
            }

            // Requests go out in order. On the first failed send the pending stream ids are
            // cleared, the promise is dropped if it is still pending, and it is rejected. The
            // remaining requests are not sent.
            foreach (var request in requests)
            {
                if (!serviceConnection.Send(request))
                {
                    lock (_lock)
                    {
                        if (_changeResponsePromise == promise)
                        {
                            _changeResponsePromise = null;
                        }
                        _changeResponseStreamIds.Clear();
                    }
                    promise.Reject(new Exception("Could not send the media parameters change to the WebSocket media server."));
                    return;
                }
            }
        }

        // mute codes are about what this side sends; the enable code is about the flow on the stream,
        // which is this side's sending, or else the server's sending to this side
        private static WssChangeMediaParametersRequest CreateChangeRequest(int streamId, bool localMutedChanged, bool localMuted, bool localDisabledChanged, bool localDisabled, bool remoteDisabledChanged, bool remoteDisabled)
        {
            // Returns null for an unassigned stream or when no flag changed. A local disable
            // change wins over a remote one when both changed. For example, localDisabledChanged
            // false with remoteDisabledChanged true and remoteDisabled true yields
            // DisableRequested true.
            if (streamId <= 0 || !(localMutedChanged || localDisabledChanged || remoteDisabledChanged))
            {
                return null;
            }

            var request = new WssChangeMediaParametersRequest(streamId);
            if (localMutedChanged)
            {
                request.MuteRequested = localMuted;
            }
            if (localDisabledChanged)
            {
                request.DisableRequested = localDisabled;
            }
            else if (remoteDisabledChanged)
            {
                request.DisableRequested = remoteDisabled;
            }
            return request;
        }

        #endregion

        #region Stopping

        /// <summary>
        /// Read under _lock, so it sees the flag that Stop sets under the same lock.
        /// </summary>
        protected bool IsStopped
        {
            get
            {
                lock (_lock)
                {
                    return _stopped;
                }
            }
        }

        /// <summary>
        /// Does nothing after Stop. Otherwise it rejects the open promise, with the error's
        /// exception or one built from its description, and then fails the connection; it does not
        /// set _stopped itself.
        /// </summary>
        private void Fail(Error error)
        {
            if (IsStopped)
            {
                return;
            }
            _log.Error(_connectionId, "WebSocket media for connection " + _connectionId + " failed: " + error.GetDescription());

            var promise = _openArgs.Promise;
            if (promise != null)
            {
                promise.Reject(error.Exception ?? new Exception(error.GetDescription()));
            }

            var connection = _connection;
            if (connection != null)
            {
                connection.Fail(error);
            }
        }

        /// <summary>
        /// Stops streaming, tells the server that the connection is closed and lets go of the service connection.
        /// </summary>
        public Future<object> Stop()
        {
            // A second call resolves at once. The first sets _stopped and takes the service
            // connection and the pending update under _lock, so handlers that check IsStopped drop
            // anything arriving from then on.
            var promise = new Promise<object>();
            WssServiceConnection serviceConnection;
            Promise<object> changePromise;
            lock (_lock)
            {
                if (_stopped)
                {
                    promise.Resolve(null);
                    return promise;
                }
                _stopped = true;
                serviceConnection = _serviceConnection;
                changePromise = _changeResponsePromise;
                _changeResponsePromise = null;
                _changeResponseStreamIds.Clear();
            }

            // A pending connection update is rejected rather than left waiting for a confirmation
            // that will no longer be tracked.
            if (changePromise != null)
            {
                changePromise.Reject(new Exception("The WebSocket media connection was stopped."));
            }

            try
            {
                // The streamers stop before the handlers come off the demuxer.
                var localMediaStreamer = _localMediaStreamer;
                if (localMediaStreamer != null)
                {
                    localMediaStreamer.Stop();
                }
                var remoteMediaStreamer = _remoteMediaStreamer;
                if (remoteMediaStreamer != null)
                {
                    remoteMediaStreamer.Stop();
                }

                if (serviceConnection != null)
                {
                    serviceConnection.OnRoundTripTime -= RaiseRoundTripTime;
                    serviceConnection.OnClosed -= ProcessServiceConnectionClosed;

                    var demuxer = serviceConnection.Demuxer;
                    demuxer.RemoveOnConnectionStateUpdate(_connectionId, ProcessConnectionStateUpdate);
                    demuxer.RemoveOnSignallingMessage(_connectionId, ProcessSignallingMessage);
                    // Mirrors the registrations made in StreamLocalMedia, keyed by the current
                    // values of the stream id fields.
                    if (_videoStreamId > 0)
                    {
                        demuxer.RemoveOnKeyFrameRequestReceived(_videoStreamId.ToString(), ProcessKeyFrameRequest);
                        demuxer.RemoveOnMediaChangeRequest(_videoStreamId.ToString(), ProcessMediaChangeRequest);
                    }
                    if (_audioStreamId > 0)
                    {
                        demuxer.RemoveOnMediaChangeRequest(_audioStreamId.ToString(), ProcessMediaChangeRequest);
                    }
                    // The listener ids are swapped out under _lock, then removed from the demuxer
                    // one by one outside it.
                    int[] listenerStreamIds;
                    lock (_lock)
                    {
                        listenerStreamIds = _changeResponseListenerStreamIds.ToArray();
                        _changeResponseListenerStreamIds.Clear();
                    }
                    foreach (var streamId in listenerStreamIds)
                    {
                        demuxer.RemoveOnMediaChangeResponse(streamId.ToString(), ProcessMediaChangeResponse);
                    }

                    // The server is told the final state only if the socket is still open: Failed
                    // when the connection is failing or failed, Closed otherwise.
                    if (serviceConnection.IsOpen)
                    {
                        var connection = _connection;
                        var state = connection != null && (connection.State == ConnectionState.Failing || connection.State == ConnectionState.Failed) ? ConnectionState.Failed : ConnectionState.Closed;
                        serviceConnection.Send(new WssConnectionStateUpdate(_connectionId, state));
                    }
                    // Release comes after the state update is sent, because it may close the
                    // socket.
                    ReleaseServiceConnection(serviceConnection);
                }
                promise.Resolve(null);
            }
            catch (Exception ex)
            {
                // An exception part way through rejects the promise, but _stopped stays set, so
                // calling Stop again just resolves.
                _log.Error(_connectionId, "Could not stop the WebSocket media of connection " + _connectionId + ".", ex);
                promise.Reject(ex);
            }
            return promise;
        }

        // closes the service connection when no connection uses it any more
        private void ReleaseServiceConnection(WssServiceConnection serviceConnection)
        {
            // Removing this connection id and dropping the map entry happen under _serviceLock, so
            // no other manager can look up the connection between its user count reaching 0 and
            // its removal. The entry is dropped only if it still points at this instance, and
            // Close runs outside the lock.
            bool close;
            lock (_serviceLock)
            {
                close = serviceConnection.RemoveConnection(_connectionId) == 0;
                if (close)
                {
                    WssServiceConnection current;
                    if (_serviceConnections.TryGetValue(serviceConnection.Url, out current) && current == serviceConnection)
                    {
                        _serviceConnections.Remove(serviceConnection.Url);
                    }
                }
            }
            if (close)
            {
                serviceConnection.Close();
            }
        }

        #endregion
    }
}
