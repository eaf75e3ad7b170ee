/*
 * Base for connections to a media server. DoOpen creates an SDP offer, sets it locally and sends
 * it through the subclass-built offer message; the response is passed to ProcessMessage. A "no
 * media servers available" error triggers a retry with a randomized backoff until the offer
 * timeout runs out. Local candidates are held until ProcessAnswer releases them. Each outgoing
 * message is stamped with the assigned or preferred media server id. The class also records which
 * RTCP message types the server accepts over the data channel, applies Update messages to remote
 * encodings, and tracks inbound bitrates from notifications.
 */
using System;
using System.Collections.Generic;

namespace VALMEBEX.BelneLio
{
    public abstract class ServerConnection : ManagedConnection
    {
        private static readonly ILog _Log = Log.GetLogger(typeof(ServerConnection));
        /// <summary>
        /// The inbound bitrates are -1 until the first bitrate notification arrives.
        /// </summary>
        private int _InboundAudioBitrate = -1;
        private int _InboundVideoBitrate = -1;
        /// <summary>
        /// Candidates collected before an answer arrives. The list and the flag below are guarded
        /// by the lock object.
        /// </summary>
        private readonly List<Candidate> _HeldLocalCandidates = new List<Candidate>();
        private readonly object _HeldLocalCandidatesLock = new object();
        private bool _HoldLocalCandidates = true;
        /// <summary>
        /// Used as a set: only the keys, which are message types, are read, and the stored value is
        /// always true.
        /// </summary>
        private readonly Dictionary<string, object> _SupportedRtcpDataChannelSignallingTypes = new Dictionary<string, object>();
        /// <summary>
        /// The floor for every offer retry backoff, in milliseconds.
        /// </summary>
        private readonly int _MinSendOfferBackoff = 50;
        /// <summary>
        /// The timestamp of the newest Update applied, or -1 if none has been applied yet.
        /// </summary>
        private long _LastUpdateTimestamp = -1;
        /// <summary>
        /// The last offer sent. ProcessError reuses it when scheduling a retry.
        /// </summary>
        private SessionDescription _SendOffer;
        private TimeoutTimer _SendOfferBackoffTimer;
        private int _SendOfferBackoff;
        private int _SendOfferTimeout;
        /// <summary>
        /// The stopwatch tick count when the first offer was sent. Retries do not reset it, so the
        /// timeout is measured across all attempts.
        /// </summary>
        private long _SendOfferTimestamp;

        protected abstract Message DoCreateOfferMessage(SessionDescription offer);

        public string MediaServerId { get; private set; }
        public string PreferredMediaServerId { get; set; }

        public int InboundAudioBitrate
        {
            get => _InboundAudioBitrate;
            // The setter raises the change event on every assignment. The notification handlers in
            // this class assign only when the value differs.
            private set
            {
                var oldValue = _InboundAudioBitrate;
                _InboundAudioBitrate = value;
                OnInboundAudioBitrateChange?.Invoke(oldValue, value);
            }
        }

        public int InboundVideoBitrate
        {
            get => _InboundVideoBitrate;
            private set
            {
                var oldValue = _InboundVideoBitrate;
                _InboundVideoBitrate = value;
                OnInboundVideoBitrateChange?.Invoke(oldValue, value);
            }
        }

        public event Action2<int, int> OnInboundAudioBitrateChange;
        public event Action2<int, int> OnInboundVideoBitrateChange;

        /// <summary>
        /// Delegates to the full constructor with WebSocket media turned off.
        /// </summary>
        protected internal ServerConnection(
            object sharedLock,
            string connectionId,
            string applicationId,
            string channelId,
            string userId,
            string deviceId,
            string clientId,
            Function1<Message, Future<Message>> send,
            string connectionType,
            AudioStream audioStream,
            VideoStream videoStream,
            DataStream dataStream,
            string mediaId)
            : this(
                sharedLock,
                connectionId,
                applicationId,
                channelId,
                userId,
                deviceId,
                clientId,
                send,
                connectionType,
                audioStream,
                videoStream,
                dataStream,
                mediaId,
                false)
        {
        }

        protected internal ServerConnection(
            object sharedLock,
            string connectionId,
            string applicationId,
            string channelId,
            string userId,
            string deviceId,
            string clientId,
            Function1<Message, Future<Message>> send,
            string connectionType,
            AudioStream audioStream,
            VideoStream videoStream,
            DataStream dataStream,
            string mediaId,
            bool useWebSocketsForMedia)
            : base(sharedLock, connectionId, applicationId, channelId, userId, deviceId, clientId, send, connectionType, audioStream, videoStream, dataStream, mediaId, useWebSocketsForMedia)
        {
            if (MediaProtocol == MediaProtocol.WebRTC)
            {
                // With WebRTC, all media is bundled onto one transport.
                BundlePolicy = BundlePolicy.MaxBundle;
            }

            // Removal in DetachInternalEventHandlers works with new delegate instances, because
            // delegates that share a target and method compare equal.
            InternalConnection.OnLocalCandidate += new Action2<Connection, Candidate>(OnInternalConnectionLocalCandidate);
            InternalConnection.OnRemoteCandidate += new Action2<Connection, Candidate>(OnInternalConnectionRemoteCandidate);
        }

        protected override void DetachInternalEventHandlers()
        {
            InternalConnection.OnLocalCandidate -= new Action2<Connection, Candidate>(OnInternalConnectionLocalCandidate);
            InternalConnection.OnRemoteCandidate -= new Action2<Connection, Candidate>(OnInternalConnectionRemoteCandidate);
            // Stops a pending offer retry so it cannot resend after the handlers are detached.
            _SendOfferBackoffTimer?.Stop();
            base.DetachInternalEventHandlers();
        }

        protected override Message DoCreateCandidateMessage(Candidate candidate)
        {
            return Message.CreateCandidateMessage(candidate.ToJson());
        }

        protected override Message DoCreateCloseMessage()
        {
            return Message.CreateCloseMessage();
        }

        internal bool TmmbrRtcpDataChannelSignalling
        {
            get
            {
                return _SupportedRtcpDataChannelSignallingTypes.ContainsKey(MessageType.BitrateRequest);
            }
        }

        internal bool TmmbnRtcpDataChannelSignalling
        {
            get
            {
                return _SupportedRtcpDataChannelSignallingTypes.ContainsKey(MessageType.BitrateNotification);
            }
        }

        protected override void ProcessRtcpDataChannelSignallingActivation(Message message)
        {
            base.ProcessRtcpDataChannelSignallingActivation(message);

            var activation = RtcpDataChannelSignallingActivation.FromJson(message.Payload);

            foreach (var supportedMessageType in activation.SupportedMessageTypes)
            {
                // Types are added to those from any earlier activation and are never removed.
                _SupportedRtcpDataChannelSignallingTypes[supportedMessageType] = true;
            }

            _Log.Debug(Id, string.Format("Media Server supports RTCP Signalling over Data Streams for message types {0}. Enabling this feature.", string.Join(", ", activation.SupportedMessageTypes)));

            OnRtcpDataChannelSignallingActivated?.Invoke(this);
        }

        internal Action1<ServerConnection> OnRtcpDataChannelSignallingActivated { get; set; }

        /// <summary>
        /// Returns false whenever the message was not handed to the data channel, for example an
        /// unsupported type, no channel, or a channel that is not open or opening.
        /// </summary>
        protected override bool TrySendRtcpDataChannel(Message message)
        {
            if (!_SupportedRtcpDataChannelSignallingTypes.ContainsKey(message.Type))
            {
                // do not send RTCP message on the RTCP data channel if the media server
                // did not tell us it supports them.
                return false;
            }

            var rtcpDataChannel = InternalRtcpDataChannel;
            if (rtcpDataChannel == null)
            {
                return false;
            }
            switch (rtcpDataChannel.State)
            {
                case DataChannelState.Connected:
                // A Connecting channel is sent to as well as a Connected one.
                case DataChannelState.Connecting:
                    rtcpDataChannel.SendDataString(Message.ToJson(message, true));
                    return true;

                default:
                    return false;
            }
        }

        protected override void DoOpen()
        {
            // With WebSocket media, no SDP offer is made.
            if (UseWebSocketsForMedia)
            {
                return;
            }

            InternalConnection.CreateOffer().Then(new Action1<SessionDescription>((SessionDescription offer) =>
            {
                InternalConnection.SetLocalDescription(offer).Then(new Action1<SessionDescription>((SessionDescription localDescription) =>
                {
                    LocalAudioFormats = FormatInfo.FromSdpMediaDescription(localDescription.SdpMessage.AudioDescription);
                    LocalVideoFormats = FormatInfo.FromSdpMediaDescription(localDescription.SdpMessage.VideoDescription);
                    // The first backoff is the larger of the configured minimum and 50 ms. For
                    // example, a configured minimum of 0 gives 50.
                    _SendOfferBackoff = MinNoMediaServerRetryBackoff > _MinSendOfferBackoff ? MinNoMediaServerRetryBackoff : _MinSendOfferBackoff;
                    _SendOfferTimeout = NoMediaServerTimeout;
                    _SendOfferTimestamp = ManagedStopwatch.GetTimestamp();
                    ConnectionStateLedger.RecordOffer(State, true, false);
                    SendOffer(localDescription);
                }), new Action1<Exception>((Exception ex) =>
                {
                    _Log.Error(Id, "Could not set local description.", ex);
                    ProcessLocalError(new Error(ErrorCode.LocalDescriptionError, ex));

                }));
            }), new Action1<Exception>((Exception ex) =>
            {
                _Log.Error(Id, "Could not create offer.", ex);
                ProcessLocalError(new Error(ErrorCode.LocalDescriptionError, ex));

            }));
        }

        /// <summary>
        /// The state argument is the offer that ProcessError stored in the timer. Nothing is resent
        /// once the connection is closing, closed, failing or failed.
        /// </summary>
        private void RetrySendOffer(object state)
        {
            if (State != ConnectionState.Closing &&
                State != ConnectionState.Closed &&
                State != ConnectionState.Failing &&
                State != ConnectionState.Failed)
            {
                // A random backoff is chosen only when both bounds are positive and the maximum is
                // above the minimum. Otherwise the fixed starting rule is used.
                if (MinNoMediaServerRetryBackoff > 0 && MaxNoMediaServerRetryBackoff > 0 && MaxNoMediaServerRetryBackoff > MinNoMediaServerRetryBackoff)
                {
                    _SendOfferBackoff = Randomizer.Next(MinNoMediaServerRetryBackoff, MaxNoMediaServerRetryBackoff);
                    _SendOfferBackoff = MathAssistant.Max(_SendOfferBackoff, _MinSendOfferBackoff);
                }
                else
                {
                    _SendOfferBackoff = MinNoMediaServerRetryBackoff > _MinSendOfferBackoff ? MinNoMediaServerRetryBackoff : _MinSendOfferBackoff;
                }

                // The backoff is capped at half the timeout, and this cap is applied last. For
                // example, a 60 ms timeout caps it at 30 ms, even below the 50 ms floor.
                _SendOfferBackoff = MathAssistant.Min(_SendOfferBackoff, _SendOfferTimeout / 2);
                SendOffer((SessionDescription)state);
            }
        }

        private void SendOffer(SessionDescription offer)
        {
            _SendOffer = offer;
            Message message = DoCreateOfferMessage(offer);
            message.MediaIntents = MediaIntents;
            Send(message).Then(new Action1<Message>((Message response) =>
            {
                // A non-null response, such as an answer or an error, is dispatched like any
                // incoming message.
                if (response != null)
                {
                    ProcessMessage(response);
                }
            }), new Action1<Exception>((Exception ex) =>
            {
                _Log.Error(Id, "Could not send offer.", ex);

            }));
        }

        protected override void ProcessAnswer(Message message)
        {
            // Once set, Send stamps this server id on every later message.
            MediaServerId = message.MediaServerId;
            // Held candidates are raised before the remote description is applied. Candidates
            // arriving later bypass holding.
            ReleaseLocalCandidates();
            ConnectionStateLedger.RecordAnswer(State, false, false);

            InternalConnection.SetRemoteDescription(SessionDescription.FromJson(message.Payload)).Then(new Action1<SessionDescription>((SessionDescription remoteDescription) =>
            {
                RemoteAudioFormats = FormatInfo.FromSdpMediaDescription(remoteDescription.SdpMessage.AudioDescription);
                RemoteVideoFormats = FormatInfo.FromSdpMediaDescription(remoteDescription.SdpMessage.VideoDescription);

            }), new Action1<Exception>((Exception ex) =>
            {
                _Log.Error(Id, "Could not set remote description.", ex);
                ProcessLocalError(new Error(ErrorCode.RemoteDescriptionError, ex));

            }));
        }

        protected override void ProcessMediaIntentResponse(Message message)
        {
            MediaServerId = message.MediaServerId;
            base.ProcessMediaIntentResponse(message);
        }

        protected override void ProcessError(Message message)
        {
            var sendOffer = _SendOffer;

            var error = JsonSerializer.DeserializeString(message.Payload);

            // A retry happens only for this error, only after an offer has been sent, and only
            // while the time since the first offer is below the timeout. The millisecond timeout
            // is converted to stopwatch ticks for the comparison.
            if (error == ErrorType.ServerNoMediaServersAvailable &&
                sendOffer != null &&
                ManagedStopwatch.GetTimestamp() - _SendOfferTimestamp < _SendOfferTimeout * Constants.TicksPerMillisecond)
            {
                RaiseNoMediaServersAvailable(new NoMediaServersAvailableEventArgs(_SendOfferBackoff));
                _Log.Warn(Id, string.Format("No Media Servers are available to process offer. Trying again in {0} milliseconds...", _SendOfferBackoff));
                // Each retry creates a new timer and replaces the reference, so only the latest
                // timer can be stopped on detach.
                _SendOfferBackoffTimer = new TimeoutTimer(new Action1<object>(RetrySendOffer), sendOffer);
                _SendOfferBackoffTimer.Start(_SendOfferBackoff);
            }
            else
            {
                _Log.Error(Id, string.Format("Received an error from the Media Server: {0}.", error));
                base.ProcessError(message);
            }            
            // The error is recorded in the ledger in both branches.
            ConnectionStateLedger.RecordError(State, error);
        }

        protected override void RaiseAudioBitrateNotification(AudioStream audioStream, BitrateNotification bitrateNotification)
        {
            base.RaiseAudioBitrateNotification(audioStream, bitrateNotification);

            var oldValue = InboundAudioBitrate;
            var newValue = bitrateNotification.Bitrate;
            // The setter runs only on a real change, so the change event fires only when the
            // bitrate differs.
            if (oldValue != newValue)
            {
                InboundAudioBitrate = newValue;
            }
        }

        protected override void RaiseVideoBitrateNotification(VideoStream videoStream, BitrateNotification bitrateNotification)
        {
            base.RaiseVideoBitrateNotification(videoStream, bitrateNotification);

            var oldValue = InboundVideoBitrate;
            var newValue = bitrateNotification.Bitrate;
            if (oldValue != newValue)
            {
                InboundVideoBitrate = newValue;
            }
        }

        protected override void DoProcessMessage(Message message)
        {
            // Only Update messages are handled here. Other types are ignored by this override.
            if (message.Type == MessageType.Update)
            {
                ProcessUpdate(message);
            }
        }

        private void ProcessUpdate(Message message)
        {
            // Updates older than the last applied one are dropped. An equal timestamp is still
            // applied.
            if (_LastUpdateTimestamp != -1 && message.Timestamp < _LastUpdateTimestamp)
            {
                return;
            }
            _LastUpdateTimestamp = message.Timestamp;

            var config = ConnectionConfig.FromJson(message.Payload);

            var audioEncoding = RemoteAudioEncoding;
            var newAudioEncoding = config.RemoteAudioEncoding;
            // A null encoding in the update means no change. The same reference, or an equivalent
            // encoding, leaves the property untouched.
            if (newAudioEncoding != null && !ReferenceEquals(audioEncoding, newAudioEncoding))
            {
                if (audioEncoding == null || !audioEncoding.IsEquivalent(newAudioEncoding))
                {
                    RemoteAudioEncoding = newAudioEncoding;
                }
            }

            var videoEncoding = RemoteVideoEncoding;
            var newVideoEncoding = config.RemoteVideoEncoding;
            if (newVideoEncoding != null && !ReferenceEquals(videoEncoding, newVideoEncoding))
            {
                if (videoEncoding == null || !videoEncoding.IsEquivalent(newVideoEncoding))
                {                    
                    RemoteVideoEncoding = newVideoEncoding;
                }
            }
        }

        protected override Future<Message> Send(Message message)
        {
            // Every message gets this connection's media server id, even when it is null. The
            // preferred id is added only while no server has been assigned.
            message.MediaServerId = MediaServerId;
            var preferredMediaServerId = PreferredMediaServerId;
            if (preferredMediaServerId != null && message.MediaServerId == null)
            {
                message.PreferredMediaServerId = preferredMediaServerId;
            }
            return base.Send(message);
        }

        private bool TryHoldLocalCandidate(Candidate localCandidate)
        {
            // Returns true if the candidate was held. It returns false once the answer has
            // released holding.
            lock (_HeldLocalCandidatesLock)
            {
                if (_HoldLocalCandidates)
                {
                    _HeldLocalCandidates.Add(localCandidate);
                    return true;
                }
            }
            return false;
        }

        private void ReleaseLocalCandidates()
        {
            lock (_HeldLocalCandidatesLock)
            {
                // The flag is cleared under the lock, so no later candidate can be added. That
                // lets the list be read outside the lock without change. Held candidates are
                // raised as events only; no candidate message is sent for them here.
                _HoldLocalCandidates = false;
            }
            foreach (var localCandidate in _HeldLocalCandidates)
            {
                RaiseLocalCandidate(localCandidate);
            }
        }

        private void OnInternalConnectionLocalCandidate(Connection internalConnection, Candidate localCandidate)
        {
            // TCP candidates are dropped. Other candidates that are not held are raised and also
            // sent to the server.
            if (internalConnection != null && localCandidate.Protocol != ProtocolType.Tcp && !TryHoldLocalCandidate(localCandidate))
            {
                RaiseLocalCandidate(localCandidate);
                Send(Message.CreateCandidateMessage(localCandidate.ToJson()))
                    .Fail(new Action1<Exception>((Exception ex) =>
                    {
                        _Log.Error("Could not send candidate message.", ex);

                    }));
            }
        }

        private void OnInternalConnectionRemoteCandidate(Connection internalConnection, Candidate remoteCandidate)
        {
            if (internalConnection != null)
            {
                RaiseRemoteCandidate(remoteCandidate);
            }
        }
    }
}
