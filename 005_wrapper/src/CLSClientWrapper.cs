/*
 * Drives one publishing session for a host application through a single shared instance.
 * InitClient stores the identity, RegisterClient creates a gateway Client and registers it with a
 * token, and the Start and Stop methods add or remove sources on two upstream slots: audio/video
 * and screen share. A slot's UpstreamMedia and its SFU upstream connection are created by the
 * first Start on that slot. They are closed when the media goes idle, when the client is
 * unregistered, or when it reaches the Unregistered state. The client, channel and both slots are
 * swapped under _lock, while SDK calls and host callbacks run outside it. InitClient must come
 * before RegisterClient, and registration before any Start.
 */
using System;
using VALMEBEX.BelneLio;

namespace LSWrapperLibrary
{
    /// <summary>
    /// The wrapper's engine: one gateway client, the channel of its register token, one SFU upstream
    /// connection for audio/video and one for the screen share (with its audio).
    /// </summary>
    public class CLSClientWrapper
    {
        private static readonly ILog _Log = Log.GetLogger(typeof(CLSClientWrapper));

        private static readonly object _instanceLock = new object();
        private static CLSClientWrapper _instance;

        /// <summary>Stats type handed to the stats handler for the audio/video upstream.</summary>
        public const int StatsTypeAV = 0;

        /// <summary>Stats type handed to the stats handler for the screen-share upstream.</summary>
        public const int StatsTypeSS = 1;

        /// <summary>
        /// Guards the client, the channel, both media slots and the video bitrate cap. The handler
        /// fields are assigned without it and read once per call.
        /// </summary>
        private readonly object _lock = new object();
        private AppLogger _appLogger;
        private Action<int> _statusChangeHandler;
        private Action<int> _iceStatusChangeHandler;
        private Action<int> _connStatusChangeHandler;
        private Action<int, string> _statsCollectedHandler;

        private bool _audioOnly;
        private string _applicationId;
        private string _userId;
        private string _userName;
        private bool _reactiveMode;
        private bool _websocketFallback;
        private bool _forcedWebsocketFallback;
        /// <summary>
        /// Holds -1 until setPublishedVideoMaxBitRate runs; each new UpstreamMedia receives the
        /// current value when it is created.
        /// </summary>
        private int _videoMaxBitRate = -1;

        private Client _client;
        /// <summary>
        /// The first channel claimed by the register token. It is null while unregistered, and
        /// Start calls are rejected then.
        /// </summary>
        private Channel _channel;
        /// <summary>
        /// A slot is null until the first Start on it, and null again once Detach takes its media
        /// out.
        /// </summary>
        private UpstreamMedia _av;
        private UpstreamMedia _ss;

        /// <summary>
        /// Creates the single object on first access under _instanceLock; the private constructor
        /// keeps it the only one.
        /// </summary>
        public static CLSClientWrapper Instance
        {
            get
            {
                lock (_instanceLock)
                {
                    if (_instance == null)
                    {
                        _instance = new CLSClientWrapper();
                    }
                    return _instance;
                }
            }
        }

        private CLSClientWrapper()
        {
        }

        #region Handlers

        public void setAudioOnly(bool audioOnly)
        {
            // Assigned without the lock. It shapes only media created after it is set, and video
            // starts are rejected while it is true.
            _audioOnly = audioOnly;
        }

        public void setLoggerHandler(Action<int, string> callback)
        {
            lock (_lock)
            {
                // The logger is created and registered once; later calls only swap the callback it
                // forwards to.
                if (_appLogger == null)
                {
                    _appLogger = new AppLogger(LogLevel.Debug);
                    Log.RegisterProvider(_appLogger);
                }
                _appLogger.setLoggerHandler(callback);
            }
        }

        public void setStatusChangeHandler(Action<int> callback)
        {
            _statusChangeHandler = callback;
        }

        public void setIceStatusChangeHandler(Action<int> callback)
        {
            _iceStatusChangeHandler = callback;
        }

        public void setConnStatusChangeHandler(Action<int> callback)
        {
            _connStatusChangeHandler = callback;
        }

        public void setStatsCollectedHandler(Action<int, string> callback)
        {
            _statsCollectedHandler = callback;
        }

        private void RaiseStatus(StreamClientEvent status)
        {
            // The field is read once into a local so a concurrent setter cannot null it between
            // the check and the call. Exceptions from the host are logged and swallowed so they
            // don't escape into SDK callbacks.
            var handler = _statusChangeHandler;
            if (handler != null)
            {
                try
                {
                    handler((int)status);
                }
                catch (Exception ex)
                {
                    _Log.Error("Status change handler failed.", ex);
                }
            }
        }

        /// <summary>
        /// Applies the same guard as RaiseStatus for the other int handlers. The caller passes the
        /// handler field's current value, which is read once at the call.
        /// </summary>
        private static void Raise(Action<int> handler, int value, string what)
        {
            if (handler != null)
            {
                try
                {
                    handler(value);
                }
                catch (Exception ex)
                {
                    _Log.Error(what + " handler failed.", ex);
                }
            }
        }

        #endregion

        #region Client

        public void InitClient(string appId, string userId, string userName, bool reactiveMode, bool websocketFallback, bool forcedWebsocketFallback)
        {
            lock (_lock)
            {
                // Stored for the next RegisterClient; a client that already exists keeps the
                // values it was built with.
                _applicationId = appId;
                _userId = userId;
                _userName = userName;
                _reactiveMode = reactiveMode;
                _websocketFallback = websocketFallback;
                _forcedWebsocketFallback = forcedWebsocketFallback;
            }
            _Log.Info(String.Format("Client initialized for application {0}, user {1} ({2}); reactive mode {3}, WebSocket fallback {4}, forced {5}.",
                appId, userId, userName, reactiveMode, websocketFallback, forcedWebsocketFallback));
            RaiseStatus(StreamClientEvent.StreamClientEvent_Initialized);
        }

        public Future<Channel[]> RegisterClient(string gatewayUrl, string deviceId, string clientId, string token)
        {
            Client client;
            lock (_lock)
            {
                // Only a New or Unregistered client may be replaced. Any other state rejects at
                // once, before a client is created.
                if (_client != null && _client.State != ClientState.Unregistered && _client.State != ClientState.New)
                {
                    return Promise<Channel[]>.RejectNow(new Exception("The client is already registered; unregister it first."));
                }
                try
                {
                    client = new Client(gatewayUrl, _applicationId, _userId, deviceId);
                }
                catch (Exception ex)
                {
                    _Log.Error("Could not create the client.", ex);
                    return Promise<Channel[]>.RejectNow(ex);
                }
                client.ExternalId = clientId;
                client.UserAlias = _userName;
                client.OnStateChange += Client_OnStateChange;
                // The new client becomes current at once and the old channel is dropped, so a
                // result arriving late for an earlier client no longer matches _client.
                _client = client;
                _channel = null;
            }

            var promise = new Promise<Channel[]>();
            client.Register(token).Then(channels =>
            {
                // A token with no channel leaves nothing to publish to, so the client is
                // unregistered again and the promise rejected.
                if (channels == null || channels.Length == 0)
                {
                    _Log.Error("The register token claims no channel.");
                    client.Unregister();
                    promise.Reject(new Exception("The register token claims no channel."));
                    return;
                }
                lock (_lock)
                {
                    // The channel is stored only if no later RegisterClient has replaced this
                    // client. The promise still resolves with every channel, though only the first
                    // is used.
                    if (_client == client)
                    {
                        _channel = channels[0];
                    }
                }
                _Log.Info(String.Format("Client {0} registered to channel {1}.", client.Id, channels[0].Id));
                RaiseStatus(StreamClientEvent.StreamClientEvent_Client_Registered);
                promise.Resolve(channels);
            }, ex =>
            {
                _Log.Error("Could not register the client.", ex);
                promise.Reject(ex);
            });
            return promise;
        }

        public Future<object> UnRegisterClient()
        {
            Client client;
            UpstreamMedia av, ss;
            lock (_lock)
            {
                client = _client;
                // Returns null rather than a future when no client was ever registered, so callers
                // must check for it.
                if (client == null)
                {
                    return null;
                }
                // Both slots are emptied under the lock and closed outside it. If an Unregistered
                // state change follows, Detach in that handler finds nothing left to close.
                av = Detach(false);
                ss = Detach(true);
                _channel = null;
            }
            CloseUpstream(av);
            CloseUpstream(ss);
            // _client stays set, so its later Unregistered state lets the next RegisterClient
            // replace it.
            return client.Unregister();
        }

        private void Client_OnStateChange(Client client)
        {
            _Log.Debug(String.Format("Client {0} is {1}.", client.Id, client.State.ToString().ToLower()));
            if (client.State == ClientState.Unregistered)
            {
                UpstreamMedia av = null, ss = null;
                lock (_lock)
                {
                    // State changes from a client that RegisterClient has since replaced are
                    // dropped, so they cannot close the current client's upstreams.
                    if (_client != client)
                    {
                        return; // an earlier client
                    }
                    _channel = null;
                    av = Detach(false);
                    ss = Detach(true);
                }
                CloseUpstream(av);
                CloseUpstream(ss);
                RaiseStatus(StreamClientEvent.StreamClientEvent_Client_UnRegistered);
            }
        }

        #endregion

        #region Local media

        public Future<object> StartLocalMediaAudio(int sampleRate, int channelCount, int width, int height, int fps)
        {
            // Each Start method builds an AVConfig from its arguments, but the config is used only
            // when that call creates the slot's media. On an existing slot the arguments are
            // ignored.
            return StartLocalMedia(false, false, new AVConfig(sampleRate, channelCount, width, height, fps));
        }

        public Future<object> StartLocalMediaVideo(int sampleRate, int channelCount, int width, int height, int fps)
        {
            return StartLocalMedia(false, true, new AVConfig(sampleRate, channelCount, width, height, fps));
        }

        public Future<object> StartLocalMediaSSAudio(int sampleRate, int channelCount, int width, int height, int fps)
        {
            return StartLocalMedia(true, false, new AVConfig(sampleRate, channelCount, width, height, fps));
        }

        public Future<object> StartLocalMediaSSVideo(int sampleRate, int channelCount, int width, int height, int fps)
        {
            return StartLocalMedia(true, true, new AVConfig(sampleRate, channelCount, width, height, fps));
        }

        public void StopLocalMediaAudio()
        {
            // Stops one source; the slot's connection closes only once its media reports idle.
            StopLocalMedia(false, false);
        }

        public void StopLocalMediaVideo()
        {
            StopLocalMedia(false, true);
        }

        public void StopLocalMediaSSAudio()
        {
            StopLocalMedia(true, false);
        }

        public void StopLocalMediaSSVideo()
        {
            StopLocalMedia(true, true);
        }

        public void ConsumeAudioFrame(byte[] buffer, int size)
        {
            // The slot is read once without the lock, so a concurrent Detach cannot null it
            // between the check and the call. Frames are dropped while the slot is empty.
            var media = _av;
            if (media != null)
            {
                media.ConsumeAudio(buffer, size);
            }
        }

        public void ConsumeVideoFrame(byte[] buffer, int width, int height)
        {
            var media = _av;
            if (media != null)
            {
                media.ConsumeVideo(buffer, width, height);
            }
        }

        public void ConsumeSSAudioFrame(byte[] buffer, int size)
        {
            var media = _ss;
            if (media != null)
            {
                media.ConsumeAudio(buffer, size);
            }
        }

        public void ConsumeSSVideoFrame(byte[] buffer, int width, int height)
        {
            var media = _ss;
            if (media != null)
            {
                media.ConsumeVideo(buffer, width, height);
            }
        }

        /// <summary>
        /// Caps the bitrate (kbps) of the published video and screen-share video; 0 or less removes the cap.
        /// </summary>
        public void setPublishedVideoMaxBitRate(int maxBitRate)
        {
            // Applied to any live slot and stored so media created later starts with the same cap.
            lock (_lock)
            {
                _videoMaxBitRate = maxBitRate;
                if (_av != null)
                {
                    _av.SetVideoMaxBitrate(maxBitRate);
                }
                if (_ss != null)
                {
                    _ss.SetVideoMaxBitrate(maxBitRate);
                }
            }
            _Log.Info(String.Format("Published video max bitrate set to {0} kbps.", maxBitRate));
        }

        private Future<object> StartLocalMedia(bool screenShare, bool video, AVConfig config)
        {
            UpstreamMedia media;
            Channel channel;
            bool created = false;
            lock (_lock)
            {
                // Every rejection happens before any media is created: either there is no channel
                // yet, or it is a video start on an audio-only wrapper.
                if (_channel == null)
                {
                    return Promise<object>.RejectNow(new Exception("The client is not registered to a channel."));
                }
                if (video && _audioOnly)
                {
                    return Promise<object>.RejectNow(new Exception("The wrapper was initialized for audio only."));
                }
                channel = _channel;
                media = screenShare ? _ss : _av;
                // Only the first Start on an empty slot creates media and later opens a
                // connection; later Starts on that slot just add a source.
                if (media == null)
                {
                    try
                    {
                        media = new UpstreamMedia(screenShare ? "SS" : "AV", config, !_audioOnly);
                        media.SetVideoMaxBitrate(_videoMaxBitRate);
                    }
                    catch (Exception ex)
                    {
                        _Log.Error("Could not create the local media.", ex);
                        return Promise<object>.RejectNow(ex);
                    }
                    if (screenShare)
                    {
                        _ss = media;
                    }
                    else
                    {
                        _av = media;
                    }
                    created = true;
                }
            }

            // the SDK's calls are made outside _lock: the connections call back under the client's lock
            Future<object> open = created ? OpenUpstream(channel, media, screenShare, _forcedWebsocketFallback) : null;

            // If the source fails to start, the slot is closed when that leaves the media idle,
            // which also tears down a connection just opened for it.
            var start = video ? media.StartVideo() : media.StartAudio();
            start.Fail(ex =>
            {
                _Log.Error(String.Format("Could not start the {0} {1} source.", media.Name, video ? "video" : "audio"), ex);
                CloseIfIdle(media, screenShare);
            });
            // On an existing slot the caller gets only the source start. On a new slot the result
            // waits for the start and then the connection open, so it fails if either fails. For
            // example, StartLocalMediaAudio followed by StartLocalMediaVideo on the AV slot opens
            // one connection, and only the first call's future covers it.
            if (open == null)
            {
                return start;
            }
            return start.Then<object>(o => open, null);
        }

        private void StopLocalMedia(bool screenShare, bool video)
        {
            UpstreamMedia media;
            lock (_lock)
            {
                media = screenShare ? _ss : _av;
            }
            if (media == null)
            {
                return;
            }
            var stop = video ? media.StopVideo() : media.StopAudio();
            stop.Fail(ex => _Log.Error(String.Format("Could not stop the {0} {1} source.", media.Name, video ? "video" : "audio"), ex));
            // Idleness is checked straight away, not after the stop future settles; the slot is
            // closed only if the media already reports Idle.
            CloseIfIdle(media, screenShare);
        }

        private void CloseIfIdle(UpstreamMedia media, bool screenShare)
        {
            UpstreamMedia idle = null;
            lock (_lock)
            {
                // The slot must still hold this media, so a late close never detaches a
                // replacement made by a later Start.
                if (media.Idle && (screenShare ? _ss : _av) == media)
                {
                    idle = Detach(screenShare);
                }
            }
            CloseUpstream(idle);
        }

        #endregion

        #region Connections

        private Future<object> OpenUpstream(Channel channel, UpstreamMedia media, bool screenShare, bool useWebSockets)
        {
            SfuUpstreamConnection connection;
            try
            {
                // Both of the media's streams share one connection; useWebSockets selects media
                // over WebSockets.
                connection = channel.CreateSfuUpstreamConnection(media.AudioStream, media.VideoStream, null, null, useWebSockets);
            }
            catch (Exception ex)
            {
                _Log.Error(String.Format("Could not create the {0} upstream connection.", media.Name), ex);
                return Promise<object>.RejectNow(ex);
            }
            // Recorded before any handler is attached, so Connection_OnStateChange can tell this
            // connection from a replacement.
            media.Connection = connection;

            // Captured per connection, so each stats report is tagged with the slot it came from.
            var statsType = screenShare ? StatsTypeSS : StatsTypeAV;
            connection.OnStateChange += c => Connection_OnStateChange(c, media, screenShare);
            connection.OnIceConnectionStateChange += c => Raise(_iceStatusChangeHandler, (int)c.IceConnectionState, "ICE status change");
            connection.OnStats += stats =>
            {
                var handler = _statsCollectedHandler;
                if (handler != null && stats != null)
                {
                    try
                    {
                        handler(statsType, stats.ToJson());
                    }
                    catch (Exception ex)
                    {
                        _Log.Error("Stats handler failed.", ex);
                    }
                }
            };

            _Log.Info(String.Format("Opening the {0} upstream connection {1}{2}.", media.Name, connection.Id, useWebSockets ? " with media over WebSockets" : ""));
            // Open failures are logged here and still reach the caller through the returned
            // future.
            return connection.Open().Fail(ex => _Log.Error(String.Format("Could not open the {0} upstream connection.", media.Name), ex));
        }

        private void Connection_OnStateChange(ManagedConnection connection, UpstreamMedia media, bool screenShare)
        {
            var state = connection.State;
            _Log.Debug(String.Format("{0} upstream connection {1} is {2}.", media.Name, connection.Id, state.ToString().ToLower()));
            // Every state is forwarded raw to the connection handler; only Connected, Failed and
            // Closed also raise a status event.
            Raise(_connStatusChangeHandler, (int)state, "Connection status change");

            if (state == ConnectionState.Connected)
            {
                RaiseStatus(screenShare ? StreamClientEvent.StreamClientEvent_SS_UpStream_Connected : StreamClientEvent.StreamClientEvent_AV_UpStream_Connected);
            }
            else if (state == ConnectionState.Failed)
            {
                RaiseStatus(screenShare ? StreamClientEvent.StreamClientEvent_SS_UpStream_Failed : StreamClientEvent.StreamClientEvent_AV_UpStream_Failed);
                Channel channel = null;
                lock (_lock)
                {
                    // UDP media failed: fall back to media over WebSockets once, if the app allows it
                    if (_websocketFallback && !connection.UseWebSocketsForMedia && media.Connection == connection
                        && (screenShare ? _ss : _av) == media && _channel != null)
                    {
                        // Clearing media.Connection under the lock means a repeated Failed event
                        // from this connection no longer matches. A connection already using
                        // WebSockets for media never qualifies.
                        channel = _channel;
                        media.Connection = null;
                    }
                }
                if (channel != null)
                {
                    _Log.Warn(String.Format("{0} upstream connection failed; falling back to media over WebSockets.", media.Name));
                    // The replacement is opened through ManagedThread.Dispatch rather than inside
                    // this state callback. Its future is discarded, so its failures are only
                    // logged by OpenUpstream.
                    ManagedThread.Dispatch(() => OpenUpstream(channel, media, screenShare, true));
                }
            }
            else if (state == ConnectionState.Closed)
            {
                // A Closed event is reported as Disconnected unless the media already holds a
                // different connection.
                var current = media.Connection;
                if (current != null && current != connection)
                {
                    return; // replaced by its WebSocket fallback
                }
                RaiseStatus(screenShare ? StreamClientEvent.StreamClientEvent_SS_UpStream_Disconnected : StreamClientEvent.StreamClientEvent_AV_UpStream_Disconnected);
            }
        }

        // called under _lock
        private UpstreamMedia Detach(bool screenShare)
        {
            // Hands back the slot's media and empties the slot, so when two paths try to close the
            // same slot only the first gets the media.
            UpstreamMedia media;
            if (screenShare)
            {
                media = _ss;
                _ss = null;
            }
            else
            {
                media = _av;
                _av = null;
            }
            return media;
        }

        private void CloseUpstream(UpstreamMedia media)
        {
            if (media == null)
            {
                return;
            }
            // The reference is cleared first, so this connection's later Closed event finds no
            // stored connection and is reported as Disconnected.
            var connection = media.Connection;
            media.Connection = null;
            // Both sources are stopped whichever were started, and their futures are not awaited.
            media.StopAudio();
            media.StopVideo();
            // The media is destroyed at once when there is no connection or it is already closed.
            // Otherwise it is destroyed after the close settles, whether the close succeeds or
            // fails.
            if (connection == null || connection.State == ConnectionState.Closed)
            {
                media.Destroy();
                return;
            }
            connection.Close().Then(o => media.Destroy(), ex =>
            {
                _Log.Error(String.Format("Could not close the {0} upstream connection.", media.Name), ex);
                media.Destroy();
            });
        }

        #endregion
    }
}
