/*
 * Runs a media connection whose audio and video travel over a WebSocket through a WssManager
 * rather than WebRTC. Construction sorts the given streams into per-type lists and sets defaults.
 * AddToWebSocketConnection must then create the manager before StreamOverWebSocket,
 * UpdateWebSocketConnection or any stats helper runs, because all of them dereference it. The
 * State setter keeps the closing and failing paths apart. Close and Fail drive it through
 * Terminate, which waits for the manager to stop before entering the final state. WebRTC-only
 * interface members throw, except BundlePolicy, which only logs.
 */
using System;
using System.Collections.Generic;

namespace VALMEBEX.BelneLio
{
    /// <summary>
    /// TConnection is the concrete subclass itself, which is what lets RaiseStateChange pass this
    /// as TConnection. Each stream type parameter narrows TStream so streams can be cast into their
    /// per-type list.
    /// </summary>
    internal abstract class WssWebSocketConnectionBase<TConnection, TStream, TAudioStream, TVideoStream, TDataStream, TDataChannel> : Dynamic,
        IConnection<TConnection, TStream, TAudioStream, TVideoStream, TDataStream>
        where TConnection : WssWebSocketConnectionBase<TConnection, TStream, TAudioStream, TVideoStream, TDataStream, TDataChannel>
        where TStream : StreamBase
        where TAudioStream : TStream, IAudioStream
        where TVideoStream : TStream, IVideoStream
        where TDataStream : TStream, IDataStream<TDataChannel>
        where TDataChannel : IDataChannel<TDataChannel>
    {
        /// <summary>
        /// Null until AddToWebSocketConnection runs. Terminate checks for null, but the streaming,
        /// update and stats methods do not.
        /// </summary>
        private WssManager _manager;
        /// <summary>
        /// In this class the lists are filled only during construction, by AddStreamInternal.
        /// Subclasses read them to build their stream arrays.
        /// </summary>
        protected internal List<TAudioStream> _audioStreams = new List<TAudioStream>();
        protected internal List<TVideoStream> _videoStreams = new List<TVideoStream>();
        protected internal List<TDataStream> _dataStreams = new List<TDataStream>();
        protected LocalMedia _localMediaForAudio;
        protected LocalMedia _localMediaForVideo;
        protected RemoteMedia _remoteMedia;
        /// <summary>
        /// As a static field of a generic class, there is one logger per closed generic type, and
        /// each is named after WssWebSocketConnection.
        /// </summary>
        private static readonly ILog _log = Log.GetLogger(typeof(WssWebSocketConnection));
        private string _id;
        private ConnectionState _state = ConnectionState.New;
        /// <summary>
        /// Set by Terminate and never cleared in this class. A second Close or Fail therefore
        /// returns early, even while the manager is still stopping.
        /// </summary>
        private bool _terminating;

        public abstract TAudioStream[] AudioStreams { get; }
        public abstract TVideoStream[] VideoStreams { get; }
        public abstract TDataStream[] DataStreams { get; }
        public abstract TStream[] Streams { get; }

        protected internal abstract WssManager CreateWssManager(WssServiceOpenArgs openArgs);
        protected internal abstract bool IsCapableOfSending();
        protected internal abstract bool IsCapableOfReceiving();

        public abstract Future<ConnectionStats> GetStats();

        public WssWebSocketConnectionBase(LocalMedia localMediaForAudio, LocalMedia localMediaForVideo,
            RemoteMedia remoteMedia, TStream[] streams)
        {
            InitilizeProperties(null, localMediaForAudio, localMediaForVideo, remoteMedia, streams);
        }

        public WssWebSocketConnectionBase(string id, LocalMedia localMediaForAudio, LocalMedia localMediaForVideo, RemoteMedia remoteMedia, TStream[] streams)
        {
            InitilizeProperties(id, localMediaForAudio, localMediaForVideo, remoteMedia, streams);
        }

        private void InitilizeProperties(string id, LocalMedia localMediaForAudio, LocalMedia localMediaForVideo, RemoteMedia remoteMedia, TStream[] streams)
        {
            _localMediaForAudio = localMediaForAudio;
            _localMediaForVideo = localMediaForVideo;
            _remoteMedia = remoteMedia;
            // Streams are filed before the defaults are set. A null array makes the foreach throw
            // NullReferenceException, and an unsupported stream type throws from
            // AddStreamInternal, so the constructor does not finish.
            AddStreamsInternal(streams);

            LegacyTimeout = true;
            Timeout = 30 * 1000; // 30 seconds
            DeadStreamTimeout = 1; // seconds

            // Only null triggers generation; any other string, including an empty one, is kept as
            // given.
            if (id == null)
            {
                id = Utility.GenerateId();
            }
            _id = id;
        }

        public MediaProtocol MediaProtocol
        {
            get
            {
                return MediaProtocol.WebSockets;
            }
        }

        public void AddToWebSocketConnection(WssServiceOpenArgs openArgs)
        {
            _log.Debug(Id, "Creating WssManager and opening the WebSocket for connection " + Id + ".");

            // State moves to Connecting before the manager exists, so OnStateChange handlers run
            // while WssManager is still null.
            State = ConnectionState.Connecting;
            _manager = CreateWssManager(openArgs);
            // The subscription is removed in Terminate. Subscribers attach to this connection's
            // OnRoundTripTime and never see the manager.
            _manager.OnRoundTripTime += HandleRoundTripTime;
        }

        public event Action1<int> OnRoundTripTime;

        private void HandleRoundTripTime(int roundTripTime)
        {
            OnRoundTripTime?.Invoke(roundTripTime);
        }

        /// <summary>
        /// Needs AddToWebSocketConnection to have run first. The send and receive checks are
        /// independent, so a connection capable of both starts both.
        /// </summary>
        public void StreamOverWebSocket(int audioWebSocketStreamId, int videoWebSocketStreamId, MediaStreamInfo videoStreamInfo)
        {
            _log.Debug(Id, "Begin streaming over WSS media connection with audioWebSocketStreamId " + audioWebSocketStreamId + " and videoWebSocketStreamId " + videoWebSocketStreamId + ".");

            if (IsCapableOfSending())
            {
                // These defaults apply unless the first stream has a positive MaxSendBitrate. A
                // configured value is multiplied by 1000, so an audio MaxSendBitrate of 32
                // replaces 16000 with 32000.
                int maxAudioBitrate = 16000;
                int maxVideoBitrate = 256000;

                TAudioStream audioStream = AudioStream;
                if (audioStream != null)
                {
                    int maximumSentAudioBitrate = audioStream.MaxSendBitrate;
                    if (maximumSentAudioBitrate > 0)
                    {
                        maxAudioBitrate = maximumSentAudioBitrate * 1000;
                        audioStream.MaxSendBitrate = maximumSentAudioBitrate;
                    }
                }

                TVideoStream videoStream = VideoStream;
                if (videoStream != null)
                {
                    int maximumSentVideoBitrate = videoStream.MaxSendBitrate;
                    if (maximumSentVideoBitrate > 0)
                    {
                        maxVideoBitrate = maximumSentVideoBitrate * 1000;
                        videoStream.MaxSendBitrate = maximumSentVideoBitrate;
                    }
                }

                _manager.StreamLocalMedia(_localMediaForAudio, _localMediaForVideo, audioWebSocketStreamId, videoWebSocketStreamId, maxAudioBitrate, maxVideoBitrate);
            }

            if (IsCapableOfReceiving())
            {
                _manager.StreamRemoteMedia(_remoteMedia, audioWebSocketStreamId, videoWebSocketStreamId, videoStreamInfo);
            }
        }

        /// <summary>
        /// For the first audio stream and the first video stream only, works out which of six
        /// settings differ from config, then sends all twelve values in one call. A value is
        /// meaningful only when its Changed flag is true; otherwise it stays false. The promise is
        /// passed straight to the manager.
        /// </summary>
        public void UpdateWebSocketConnection(ConnectionConfig config, Promise<object> promise)
        {
            bool localAudioMutedChanged = false;
            bool localAudioMuted = false;

            bool localAudioDisabledChanged = false;
            bool localAudioDisabled = false;

            bool remoteAudioDisabledChanged = false;
            bool remoteAudioDisabled = false;

            bool localVideoMutedChanged = false;
            bool localVideoMuted = false;

            bool localVideoDisabledChanged = false;
            bool localVideoDisabled = false;

            bool remoteVideoDisabledChanged = false;
            bool remoteVideoDisabled = false;

            if (this.AudioStream != null)
            {
                if (IsCapableOfSending())
                {
                    if (this.AudioStream.InputMuted != config.LocalAudioMuted)
                    {
                        localAudioMutedChanged = true;
                        localAudioMuted = config.LocalAudioMuted;
                    }

                    // Locally disabled means Direction is Inactive. With Direction SendReceive and
                    // config.LocalAudioDisabled true, false != true holds, so the change is
                    // flagged with value true.
                    if ((this.AudioStream.Direction == StreamDirection.Inactive) != config.LocalAudioDisabled)
                    {
                        localAudioDisabledChanged = true;
                        localAudioDisabled = config.LocalAudioDisabled;
                    }
                }

                if (IsCapableOfReceiving())
                {

                    // Remote disabled is the inverse of RemoteSend. With RemoteSend false and
                    // RemoteAudioDisabled true the two sides are equal, so nothing is flagged.
                    if ((!this.AudioStream.RemoteSend) != config.RemoteAudioDisabled)
                    {
                        remoteAudioDisabledChanged = true;
                        remoteAudioDisabled = config.RemoteAudioDisabled;
                    }
                }
            }

            if (this.VideoStream != null)
            {
                if (IsCapableOfSending())
                {
                    if (this.VideoStream.InputMuted != config.LocalVideoMuted)
                    {
                        localVideoMutedChanged = true;
                        localVideoMuted = config.LocalVideoMuted;
                    }

                    if ((this.VideoStream.Direction == StreamDirection.Inactive) != config.LocalVideoDisabled)
                    {
                        localVideoDisabledChanged = true;
                        localVideoDisabled = config.LocalVideoDisabled;
                    }
                }

                if (IsCapableOfReceiving())
                {
                    if ((!this.VideoStream.RemoteSend) != config.RemoteVideoDisabled)
                    {
                        remoteVideoDisabledChanged = true;
                        remoteVideoDisabled = config.RemoteVideoDisabled;
                    }
                }
            }

            // Sent even when nothing changed, in which case all twelve arguments are false.
            _manager.SendConnectionUpdate(promise, localAudioMutedChanged, localAudioMuted, localAudioDisabledChanged, localAudioDisabled, remoteAudioDisabledChanged, remoteAudioDisabled, localVideoMutedChanged, localVideoMuted, localVideoDisabledChanged, localVideoDisabled, remoteVideoDisabledChanged, remoteVideoDisabled);
        }

        public bool Close()
        {
            // Returns false when termination has already started or the connection is already
            // Closed or Failed.
            return Terminate(ConnectionState.Closing, ConnectionState.Closed);
        }

        public void Fail(Error error)
        {
            // Error is recorded even when Terminate then declines because the connection is
            // already terminating or terminated.
            this.Error = error;

            Terminate(ConnectionState.Failing, ConnectionState.Failed);
        }

        /// <summary>
        /// first is the transitional state and second the final one. The return value reports
        /// whether this call started the termination.
        /// </summary>
        private bool Terminate(ConnectionState first, ConnectionState second)
        {
            if (_terminating || State == ConnectionState.Failed || State == ConnectionState.Closed)
            {
                return false;
            }

            _terminating = true;

            // This goes through the State setter, so Closing is refused if the connection is
            // already Failing, and vice versa.
            State = first;

            if (_manager != null)
            {
                // Unhooked before stopping, so no round-trip times are forwarded during shutdown.
                _manager.OnRoundTripTime -= HandleRoundTripTime;

                // The final state is set only when Stop's future resolves. Until then the
                // connection reports the transitional state.
                _manager.Stop().Then(result =>
                {
                    State = second;
                });
            }
            else
            {
                State = second;
            }

            return true;
        }

        // WssWebSocketConnection specific properties.
        // ===========================================
        public WssManager WssManager
        {
            get
            {
                return _manager;
            }
        }

        /// <summary>
        /// Returns the first audio stream, or null. The capability, update and streaming paths use
        /// only this stream, even when more were added.
        /// </summary>
        public TAudioStream AudioStream
        {
            get
            {
                var audioStreams = AudioStreams;
                return audioStreams != null && audioStreams.Length > 0 ? audioStreams[0] : default(TAudioStream);
            }
        }

        public TVideoStream VideoStream
        {
            get
            {
                var videoStreams = VideoStreams;
                return videoStreams != null && videoStreams.Length > 0 ? videoStreams[0] : default(TVideoStream);
            }
        }

        public TDataStream DataStream
        {
            get
            {
                var dataStreams = DataStreams;
                return dataStreams != null && dataStreams.Length > 0 ? dataStreams[0] : default(TDataStream);
            }
        }

        public int DeadStreamTimeout { get; set; }

        public Error Error { get; set; }

        public bool HasAudio
        {
            get
            {
                return (this.AudioStream != null);
            }
        }

        public bool HasData
        {
            get
            {
                return (this.DataStream != null);
            }
        }

        public bool HasVideo
        {
            get
            {
                return (this.VideoStream != null);
            }
        }

        public string Id
        {
            get
            {
                return _id;
            }

            protected internal set
            {
                _id = value;
            }
        }

        public bool LegacyTimeout { get; set; }

        /// <summary>
        /// Builds a fresh sender snapshot from the manager's counters, so the manager must already
        /// exist.
        /// </summary>
        protected MediaSenderStats GetSenderStats(StreamType streamType)
        {
            MediaSenderStats senderStats = new MediaSenderStats();
            senderStats.Timestamp = DateTime.UtcNow;
            // -1 marks no stream id. Only ids above zero read the byte, message and round-trip
            // counters, so an id of 0 also leaves them unset.
            int streamId = -1;

            if (streamType == StreamType.Audio)
            {
                streamId = WssManager.AudioStreamId;
            }
            else if (streamType == StreamType.Video)
            {
                // PliCount is set for video whether or not the id check below passes.
                senderStats.PliCount = WssManager.PlisReceived;
                streamId = WssManager.VideoStreamId;
            }

            if (streamId > 0)
            {
                senderStats.BytesSent = WssManager.BytesSentForStream(streamId);
                senderStats.PacketsSent = WssManager.MessagesSentForStream(streamId);

                // Set the RoundTripTime on Sender Stats.
                senderStats.RoundTripTime = WssManager.RoundTripTime;
            }

            MediaTrackStats trackStats = null;

            if (streamType == StreamType.Video)
            {
                trackStats = WssManager.GetVideoTrackStats();
            }
            else if (streamType == StreamType.Audio)
            {
                trackStats = WssManager.GetAudioTrackStats();
            }

            senderStats.Track = trackStats;

            return senderStats;
        }

        /// <summary>
        /// The manager fills receiverStats in place, and the promise resolves with that same object
        /// rather than with the continuation's argument. Only Audio and Video settle the promise,
        /// and GetStats calls this method for no other type.
        /// </summary>
        protected Future<MediaReceiverStats> GetReceiverStats(StreamType streamType)
        {
            Promise<MediaReceiverStats> promise = new Promise<MediaReceiverStats>();

            MediaReceiverStats receiverStats = new MediaReceiverStats();
            receiverStats.Timestamp = DateTime.UtcNow;

            MediaTrackStats trackStats = new MediaTrackStats();
            trackStats.Timestamp = DateTime.UtcNow;

            // RoundTripTime and the timestamped, empty track are set before the manager processes
            // the object.
            receiverStats.RoundTripTime = WssManager.RoundTripTime;
            receiverStats.Track = trackStats;

            if (streamType == StreamType.Audio)
            {
                WssManager.ProcessReceiverAudioStats(receiverStats).Then(receiveStats =>
                {
                    promise.Resolve(receiverStats);
                });
            }
            else if (streamType == StreamType.Video)
            {
                WssManager.ProcessReceiverVideoStats(receiverStats).Then(receiveStats =>
                {
                    promise.Resolve(receiverStats);
                });
            }

            return promise;
        }

        /// <summary>
        /// Every call creates a new object with the connection-wide counters. Each media stream in
        /// one GetStats call therefore gets its own copy of the same totals, read at that moment.
        /// </summary>
        protected TransportStats GetTransportStats()
        {
            TransportStats transportStats = new TransportStats
            {
                Id = WssManager.ServiceConnectionId,
                Timestamp = DateTime.UtcNow,
                BytesReceived = WssManager.BytesReceived,
                BytesSent = WssManager.BytesSent
            };

            return transportStats;
        }

        public ConnectionState State
        {
            get
            {
                return _state;
            }

            set
            {
                // Assigning the current value leaves doSet false, so no event is raised.
                bool doSet = true;

                if (_state == value)
                {
                    doSet = false;
                }

                // Closing is refused once failure has begun or the connection has ended, and
                // Failing is likewise refused once closing has begun. Whichever end path starts
                // first wins.
                if (value == ConnectionState.Closing)
                {
                    if (_state == ConnectionState.Failing || _state == ConnectionState.Failed || _state == ConnectionState.Closed)
                    {
                        doSet = false;
                    }
                }
                else if (value == ConnectionState.Failing)
                {
                    if (_state == ConnectionState.Closing || _state == ConnectionState.Failed || _state == ConnectionState.Closed)
                    {
                        doSet = false;
                    }
                }
                else if (value == ConnectionState.Closed)
                {
                    // Closed while Failing is redirected: the state becomes Failed, with one
                    // change event.
                    if (_state == ConnectionState.Failed)
                    {
                        doSet = false;
                    }
                    else if (_state == ConnectionState.Failing)
                    {
                        doSet = false;
                        _state = ConnectionState.Failed;
                        RaiseStateChange();
                    }
                    else if (_state != ConnectionState.Closing)
                    {
                        // The warning does not block the change, so Closed can be reached straight
                        // from Connecting. Assigning Closed to an already Closed connection also
                        // logs this warning but changes nothing.
                        _log.Warn(Id, "Transitioning to Closed state when not in Closing State. Current state: " + _state.ToString());
                    }
                }
                else if (value == ConnectionState.Failed)
                {
                    if (_state == ConnectionState.Closed)
                    {
                        doSet = false;
                    }
                    else if (_state == ConnectionState.Closing)
                    {
                        doSet = false;
                        _state = ConnectionState.Closed;
                        RaiseStateChange();
                    }
                    else if (_state != ConnectionState.Failing)
                    {
                        _log.Warn(Id, "Transitioning to Failed state when not in Failing State. Current state: " + _state.ToString());
                    }
                }

                // Redirected cases have already raised their event and skip this one, so each
                // accepted transition raises exactly one event.
                if (doSet)
                {
                    _state = value;
                    RaiseStateChange();
                }
            }
        }

        /// <summary>
        /// Also counts the transitional Closing and Failing states, unlike Terminate's guard, which
        /// checks only Failed, Closed and its own flag.
        /// </summary>
        protected internal bool IsTerminatingOrTerminated()
        {
            if (_state == ConnectionState.Closed || _state == ConnectionState.Closing || _state == ConnectionState.Failed || _state == ConnectionState.Failing)
            {
                return true;
            }

            return false;
        }

        public int Timeout { get; set; }

        public event Action1<TConnection> OnStateChange;

        private void RaiseStateChange()
        {
            // Handlers run synchronously inside the State setter, on the thread that assigned
            // State. The cast holds because the concrete class passes itself as TConnection.
            OnStateChange?.Invoke((TConnection)this);
        }

        private void AddStreamsInternal(TStream[] streams)
        {
            foreach (TStream stream in streams)
            {
                // Each stream is switched to WebSocket media before it is filed.
                stream.UseWssForMedia = true;
                AddStreamInternal(stream);
            }
        }

        private void AddStreamInternal(TStream stream)
        {
            if(stream.Type == StreamType.Application)
            {
                // Application streams are the data streams. Each cast relies on a stream's Type
                // matching its runtime class.
                _dataStreams.Add((TDataStream)stream);
            }
            else if (stream.Type == StreamType.Audio)
            {
                _audioStreams.Add((TAudioStream)stream);
            }
            else if (stream.Type == StreamType.Video)
            {
                _videoStreams.Add((TVideoStream)stream);
            }
            else
            {
                // Any other type aborts construction; streams filed before it stay in their lists.
                throw new Exception("Unsupported stream type.");
            }
        }

        private void UnnecessaryInvocations()
        {
            OnIceConnectionStateChange?.Invoke(default(TConnection));
            OnGatheringStateChange?.Invoke(default(TConnection));

            OnExternalIdChange?.Invoke(default(string), default(string));

            OnLocalDescription?.Invoke(default(TConnection), default(SessionDescription));
            OnRemoteDescription?.Invoke(default(TConnection), default(SessionDescription));

            OnLocalCandidate?.Invoke(default(TConnection), default(Candidate));
            OnRemoteCandidate?.Invoke(default(TConnection), default(Candidate));

            OnSignallingStateChange?.Invoke(default(TConnection));
        }

        // Pre-existing IConnection Stuff
        // ==============================

        public event Action1<TConnection> OnIceConnectionStateChange;
        public event Action1<TConnection> OnGatheringStateChange;

        public event Action2<string, string> OnExternalIdChange;

        public event Action2<TConnection, SessionDescription> OnLocalDescription;
        public event Action2<TConnection, SessionDescription> OnRemoteDescription;

        public event Action2<TConnection, Candidate> OnLocalCandidate;
        public event Action2<TConnection, Candidate> OnRemoteCandidate;

        public event Action1<TConnection> OnSignallingStateChange;

        public SignallingState SignallingState
        {
            get
            {
                // The WebRTC-only members below throw a plain Exception on every access.
                // MediaProtocol, which is always WebSockets here, tells a caller which kind of
                // connection it holds.
                throw new Exception("SignallingState is not supported for WSS Media Connections. Only use on WebRTC connections.");
            }
        }

        public BundlePolicy BundlePolicy
        {
            get
            {
                _log.Info(Id, "BundlePolicy is not supported for WSS Media Connections. Only use on WebRTC connections.");
                return BundlePolicy.MaxBundle;
            }
            set
            {
                // The setter changes nothing, so a later read still reports MaxBundle.
                _log.Info(Id, "BundlePolicy is not supported for WSS Media Connections. Only use on WebRTC connections. No Change has been made.");
            }
        }

        public TrickleIcePolicy TrickleIcePolicy
        {
            get
            {
                throw new Exception("TrickleIcePolicy is not supported for WSS Media Connections. Only use on WebRTC connections.");
            }
            set
            {
                throw new Exception("TrickleIcePolicy is not supported for WSS Media Connections. Only use on WebRTC connections.");
            }
        }

        public IceGatherPolicy IceGatherPolicy
        {
            get
            {
                throw new Exception("IceGatherPolicy is not supported for WSS Media Connections. Only use on WebRTC connections.");
            }
            set
            {
                throw new Exception("IceGatherPolicy is not supported for WSS Media Connections. Only use on WebRTC connections.");
            }
        }

        public string TieBreaker
        {
            get
            {
                throw new Exception("TieBreaker is not supported for WSS Media Connections. Only use on WebRTC connections.");
            }
            set
            {
                throw new Exception("TieBreaker is not supported for WSS Media Connections. Only use on WebRTC connections.");
            }
        }

        public string ExternalId
        {
            get
            {
                throw new Exception("ExternalId is not supported for WSS Media Connections. Only use on WebRTC connections.");
            }
            set
            {
                throw new Exception("ExternalId is not supported for WSS Media Connections. Only use on WebRTC connections.");
            }
        }

        public string CanonicalName
        {
            get
            {
                throw new Exception("CanonicalName is not supported for WSS Media Connections. Only use on WebRTC connections.");
            }
        }

        public IceServer IceServer
        {
            get
            {
                throw new Exception("IceServer is not supported for WSS Media Connections. Only use on WebRTC connections.");
            }
            set
            {
                throw new Exception("IceServer is not supported for WSS Media Connections. Only use on WebRTC connections.");
            }
        }

        public IceServer[] IceServers
        {
            get
            {
                throw new Exception("IceServers is not supported for WSS Media Connections. Only use on WebRTC connections.");
            }
            set
            {
                throw new Exception("IceServers is not supported for WSS Media Connections. Only use on WebRTC connections.");
            }
        }

        public void AddIceServer(IceServer iceServer)
        {
            throw new Exception("AddIceServer is not supported for WSS Media Connections. Only use on WebRTC connections.");
        }

        public void RemoveIceServer(IceServer iceServer)
        {
            throw new Exception("RemoveIceServer is not supported for WSS Media Connections. Only use on WebRTC connections.");
        }

        public void AddIceServers(IceServer[] iceServers)
        {
            throw new Exception("AddIceServers is not supported for WSS Media Connections. Only use on WebRTC connections.");
        }

        public void RemoveIceServers(IceServer[] iceServers)
        {
            throw new Exception("RemoveIceServers is not supported for WSS Media Connections. Only use on WebRTC connections.");
        }

        public IceGatheringState GatheringState
        {
            get
            {
                throw new Exception("GatheringState is not supported for WSS Media Connections. Only use on WebRTC connections.");
            }
        }

        public IceConnectionState IceConnectionState
        {
            get
            {
                throw new Exception("IceConnectionState is not supported for WSS Media Connections. Only use on WebRTC connections.");
            }
        }

        public Future<SessionDescription> CreateOffer()
        {
            // The signalling methods throw synchronously instead of returning a rejected future,
            // so a caller's continuation never runs.
            throw new Exception("CreateOffer is not supported for WSS Media Connections. Only use on WebRTC connections.");
        }

        public Future<SessionDescription> CreateAnswer()
        {
            throw new Exception("CreateAnswer is not supported for WSS Media Connections. Only use on WebRTC connections.");
        }

        public Future<Candidate> AddRemoteCandidate(Candidate remoteCandidate)
        {
            throw new Exception("AddRemoteCandidate is not supported for WSS Media Connections. Only use on WebRTC connections.");
        }

        public Future<SessionDescription> SetLocalDescription(SessionDescription localDescription)
        {
            throw new Exception("SetLocalDescription is not supported for WSS Media Connections. Only use on WebRTC connections.");
        }

        public SessionDescription LocalDescription
        {
            get
            {
                throw new Exception("LocalDescription is not supported for WSS Media Connections. Only use on WebRTC connections.");
            }
        }

        public Future<SessionDescription> SetRemoteDescription(SessionDescription remoteDescription)
        {
            throw new Exception("SetRemoteDescription is not supported for WSS Media Connections. Only use on WebRTC connections.");
        }

        public SessionDescription RemoteDescription
        {
            get
            {
                throw new Exception("RemoteDescription is not supported for WSS Media Connections. Only use on WebRTC connections.");
            }
        }
    }
}
