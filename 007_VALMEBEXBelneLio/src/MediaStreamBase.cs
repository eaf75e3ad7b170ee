/*
 * Holds the state shared by audio and video streams: mute flags, canonical names taken from SDP,
 * bandwidth-capped bitrate limits, a case-insensitive set of disabled codecs, and the local,
 * remote and effective stream directions. SDP processing fills the canonical names and the cached
 * local direction. The setters for LocalDirection and RemoteDirection recompute the combined
 * Direction and raise a change when it differs. ChangeDirection only records a pending direction
 * and flags renegotiation, so the new direction applies later. Subclasses supply the abstract
 * mute, transport, simulcast and PopulateInfo members, and may override the media-intent hooks,
 * which default to doing nothing.
 */
using System;
using System.Collections.Generic;
using VALMEBEX.BelneLio.Sdp;
using VALMEBEX.BelneLio.Sdp.Rtp;

namespace VALMEBEX.BelneLio
{
    /// <summary>
    /// Use <see cref="AudioStream"/> and <see cref="VideoStream"/> instead.
    /// </summary>
    public abstract class MediaStreamBase : Stream
    {
        /// <summary>
        /// Whether input is muted.
        /// </summary>
        public abstract bool InputMuted { get; set; }
        /// <summary>
        /// Whether output is muted.
        /// </summary>
        public abstract bool OutputMuted { get; set; }
        /// <summary>
        /// Information about the control transport.
        /// </summary>
        public abstract TransportInfo ControlTransportInfo { get; }

        /// <summary>
        /// The human-readable label for this stream.
        /// </summary>
        public override string Label
        {
            get
            {
                // Maps the stream type to a fixed label, and any type not listed here falls
                // through to "Unknown Stream".
                switch (Type)
                {
                    case StreamType.Audio:
                        return "Audio Stream";
                    case StreamType.Video:
                        return "Video Stream";
                    case StreamType.Application:
                        return "Application Stream";
                    case StreamType.Text:
                        return "Text Stream";
                    case StreamType.Message:
                        return "Message Stream";
                    default:
                        return "Unknown Stream";
                }
            }
        }

        /// <summary>
        /// The SIM mode used with this stream.
        /// </summary>
        public abstract SimulcastMode SimulcastMode { get; set; }

        /// <summary>
        /// Backing field for LocalCanonicalName. The constructor fills it with a generated id,
        /// except on the TypeScript source language.
        /// </summary>
        private string _LocalCanonicalName;

        /// <summary>
        /// Looks through the SSRC attributes of an SDP media description and keeps the value of the
        /// first CName attribute it finds. It stores that value as the local or the remote
        /// canonical name, depending on which description it was given.
        /// </summary>
        protected internal void ExtractCanonicalName(MediaDescription mediaDescription, bool isLocalDescription)
        {
            var ssrcAttributes = mediaDescription.GetSsrcAttributes();
            // Stays null when there is no CName attribute, so a description without one clears the
            // name that was stored before.
            string cName = null;
            foreach (var ssrcAttribute in ssrcAttributes)
            {
                if (ssrcAttribute.Name == SsrcAttributeName.CName)
                {
                    cName = ssrcAttribute.Value;
                    break;
                }
            }
            if (isLocalDescription)
            {
                LocalCanonicalName = cName;
            }
            else
            {
                RemoteCanonicalName = cName;
            }
        }

        public string LocalCanonicalName
        {
            get
            {
                return _LocalCanonicalName;
            }
            internal set
            {
                _LocalCanonicalName = value;
            }
        }
        public string RemoteCanonicalName { get; internal set; }

        /// <summary>
        /// Local bandwidth.
        /// </summary>
        public int LocalBandwidth { get; set; } = -1;

        /// <summary>
        /// Remote bandwidth. Read-only.
        /// </summary>
        public int RemoteBandwidth { get; protected set; } = -1;

        /// <summary>
        /// Raised with the new value whenever MaxSendBitrate actually changes, after clamping.
        /// </summary>
        public event Action1<int> OnMaxSendBitrateChange;

        /// <summary>
        /// The value -1 in both limits means no limit set. The setters turn any negative input into
        /// -1.
        /// </summary>
        private int _MaxSendBitrate = -1;
        private int _MaxReceiveBitrate = -1;

        /// <summary>
        /// Unlike the local-encoding events below, exceptions from handlers are caught and logged
        /// here, so a failing subscriber does not stop the setter from storing the value.
        /// </summary>
        internal void RaiseMaxSendBitrateChange(int maxBitrate)
        {
            var handler = OnMaxSendBitrateChange;
            if (handler != null)
            {
                try
                {
                    handler.Invoke(maxBitrate);
                }
                catch (Exception ex)
                {
                    Log.Error(LogContext, string.Format("Exception occurred while raising max send bitrate change for stream {0}.", Id), ex);
                }
            }
        }

        /// <summary>
        /// Caps the value at RemoteBandwidth unless that is -1, turns negative values into -1, and
        /// raises the change event when the result differs from the stored limit. For example, with
        /// RemoteBandwidth 500, setting 800 stores 500. Setting -5 stores -1, and 0 stays 0.
        /// </summary>
        public virtual int MaxSendBitrate
        {
            get
            {
                return _MaxSendBitrate;
            }
            set
            {
                int remoteBandwidth = RemoteBandwidth;
                if (remoteBandwidth != -1)
                {
                    if (value > remoteBandwidth)
                    {
                        value = remoteBandwidth;
                    }
                }
                if (value < 0)
                {
                    value = -1;
                }
                // The event fires before the field is assigned, so a handler that reads
                // MaxSendBitrate still sees the old limit.
                if (_MaxSendBitrate != value)
                {
                    RaiseMaxSendBitrateChange(value);
                }
                _MaxSendBitrate = value;
            }
        }

        /// <summary>
        /// Applies the same clamping as MaxSendBitrate but uses LocalBandwidth as the cap. It
        /// raises no event. For example, with LocalBandwidth 300, setting 1000 stores 300.
        /// </summary>
        public virtual int MaxReceiveBitrate
        {
            get
            {
                return _MaxReceiveBitrate;
            }
            set
            {
                int localBandwidth = LocalBandwidth;
                if (localBandwidth != -1)
                {
                    if (value > localBandwidth)
                    {
                        value = localBandwidth;
                    }
                }
                if (value < 0)
                {
                    value = -1;
                }
                _MaxReceiveBitrate = value;
            }
        }

        /// <summary>
        /// Reads and writes InputMuted, so Muted and LocalMuted are both aliases for input mute.
        /// </summary>
        public bool Muted
        {
            get
            {
                return InputMuted;
            }
            set
            {
                InputMuted = value;
            }
        }

        /// <summary>
        /// Whether input mute is enabled.
        /// </summary>
        public bool LocalMuted
        {
            get
            {
                return Muted;
            }
            set
            {
                Muted = value;
            }
        }
        /// <summary>
        /// Whether output mute is enabled.
        /// </summary>
        public bool RemoteMuted { get; set; }
        /// <summary>
        /// Information for the encoding being sent by the remote side of the stream.
        /// </summary>
        public virtual EncodingInfo RemoteEncoding { get; set; }
        /// <summary>
        /// The preferred codecs for this stream.
        /// </summary>
        public string[] PreferredCodecs { get; set; }

        /// <summary>
        /// Used as a set: only the keys matter, and each value is a placeholder object. Keys are
        /// stored in lower case.
        /// </summary>
        private Dictionary<string, object> _DisabledCodecs = new Dictionary<string, object>();

        /// <summary>
        /// Returns whether the codec with the given name is enabled or disabled.
        /// </summary>
        /// <param name="name">The codec name.</param>
        public bool GetCodecDisabled(string name)
        {
            // Lower-casing makes lookups case-insensitive, so "OPUS" and "opus" refer to the same
            // entry. A null name throws here.
            var normalized = name.ToLower();
            return _DisabledCodecs.ContainsKey(normalized);
        }

        /// <summary>
        /// Sets whether the codec with the given name is enabled or disabled.
        /// </summary>
        /// <param name="name">The codec name.</param>
        /// <param name="disabled">Whether the codec should be disabled.</param>
        public void SetCodecDisabled(string name, bool disabled)
        {
            var normalized = name.ToLower();
            if (disabled)
            {
                // Assigning with the indexer, rather than Add, makes disabling an already-disabled
                // codec harmless.
                _DisabledCodecs[normalized] = new object();
            }
            else
            {
                // Removing a codec that was never disabled does nothing.
                _DisabledCodecs.Remove(normalized);
            }
        }

        /// <summary>
        /// Information about the media used to send.
        /// </summary>
        public string InputContent { get; protected set; }

        /// <summary>
        /// Information about the media used to receive.
        /// </summary>
        public string OutputContent { get; protected set; }

        /// <summary>
        /// Information about this stream.
        /// </summary>
        public MediaStreamInfo Info
        {
            get
            {
                // Builds a new snapshot on every read. Send and receive disabled come from the
                // effective Direction, not from LocalDirection.
                var info = new MediaStreamInfo
                {
                    Id = Id,
                    Tag = Tag,
                    SendMuted = InputMuted,
                    SendDisabled = StreamDirectionHelper.IsSendDisabled(Direction),
                    ReceiveDisabled = StreamDirectionHelper.IsReceiveDisabled(Direction),
                    SendContent = InputContent,
                    ReceiveContent = OutputContent
                };

                // Lets the subclass add its type-specific fields before the snapshot is returned.
                PopulateInfo(info);

                return info;
            }
        }

        protected abstract void PopulateInfo(MediaStreamInfo info);

        public event Action1<EncodingInfo> OnLocalEncodingDisabled;
        public event Action1<EncodingInfo> OnLocalEncodingEnabled;

        /// <summary>
        /// Handlers run on the caller's thread without a try/catch, so an exception from a
        /// subscriber reaches the code that raised the event.
        /// </summary>
        protected void RaiseLocalEncodingDisabled(EncodingInfo encoding)
        {
            var handler = OnLocalEncodingDisabled;
            if (handler != null)
            {
                handler.Invoke(encoding);
            }
        }

        protected void RaiseLocalEncodingEnabled(EncodingInfo encoding)
        {
            var handler = OnLocalEncodingEnabled;
            if (handler != null)
            {
                handler.Invoke(encoding);
            }
        }

        #region Renegotiation

        /// <summary>
        /// The direction requested by ChangeDirection, waiting for renegotiation. It starts as
        /// Inactive.
        /// </summary>
        protected internal StreamDirection PendingLocalDirection { get; set; } = StreamDirection.Inactive;
        /// <summary>
        /// The last local direction seen in SDP processing that was not Inactive, so deactivating
        /// the stream does not overwrite it.
        /// </summary>
        public StreamDirection CachedLocalDirection { get; internal set; }
        public bool RemoteRequestedDeactivation { get; internal set; }

        /// <summary>
        /// Returns false only for a zero-bitrate request that arrives while the stream is already
        /// marked as deactivated by the remote side. Any other request updates the flag and returns
        /// true. For example, 0 returns true and sets the flag, a second 0 returns false, and a
        /// later 300 returns true and clears the flag.
        /// </summary>
        public virtual bool RaiseBitrateRequest(BitrateRequest bitrateRequest)
        {
            if (bitrateRequest.Bitrate == 0 && RemoteRequestedDeactivation)
            {
                return false;
            }

            RemoteRequestedDeactivation = bitrateRequest.Bitrate == 0;

            return true;
        }

        #endregion

        #region Renegotiation

        protected MediaDescription RelatedMediaDescription { get; set; }

        /// <summary>
        /// The base handling only caches the local direction and always reports no error, which is
        /// a null Error.
        /// </summary>
        internal override Error ProcessSdpMediaDescription(Sdp.Message sdpMessage, MediaDescription sdpMediaDescription, int index, bool isLocalDescription, bool isOffer, bool isRenegotiation)
        {
            if (isLocalDescription && sdpMediaDescription.StreamDirection != StreamDirection.Inactive)
            {
                CachedLocalDirection = sdpMediaDescription.StreamDirection;
            }

            return null;
        }

        /// <summary>
        /// Combines the local and remote directions into the direction that is actually in effect.
        /// With local SendReceive, a remote ReceiveOnly gives SendOnly, a remote SendOnly gives
        /// ReceiveOnly, and any other remote value is returned as it is. A one-way local direction
        /// stays as it is unless the remote side is Inactive or the same one-way direction, which
        /// gives Inactive. Any other local value, such as Inactive or Unset, gives Inactive.
        /// </summary>
        public override StreamDirection Direction
        {
            get
            {
                if (LocalDirection == StreamDirection.SendReceive)
                {
                    if (RemoteDirection == StreamDirection.ReceiveOnly)
                    {
                        return StreamDirection.SendOnly;
                    }
                    else if (RemoteDirection == StreamDirection.SendOnly)
                    {
                        return StreamDirection.ReceiveOnly;
                    }
                    else
                    {
                        return RemoteDirection;
                    }
                }
                else if (LocalDirection == StreamDirection.SendOnly)
                {
                    // If both sides only send, or the remote side is inactive, nothing can flow,
                    // so the result is Inactive.
                    if (RemoteDirection == StreamDirection.Inactive || RemoteDirection == StreamDirection.SendOnly)
                    {
                        return StreamDirection.Inactive;
                    }
                    else
                    {
                        return LocalDirection;
                    }
                }
                else if (LocalDirection == StreamDirection.ReceiveOnly)
                {
                    if (RemoteDirection == StreamDirection.Inactive || RemoteDirection == StreamDirection.ReceiveOnly)
                    {
                        return StreamDirection.Inactive;
                    }
                    else
                    {
                        return LocalDirection;
                    }
                }
                else
                {
                    return StreamDirection.Inactive;
                }
            }
        }

        public override StreamDirection LocalDirection
        {
            get
            {
                return _LocalDirection;
            }
            set
            {
                // The effective direction is captured before the assignment, so the change event
                // fires only when the combined Direction changes, not on every assignment.
                StreamDirection oldDirection = Direction;
                _LocalDirection = value;
                if (oldDirection != Direction)
                {
                    RaiseDirectionChange();
                }
            }
        }

        /// <summary>
        /// Checks the requested direction against DirectionCapabilities. An Inactive capability
        /// allows only Inactive, SendOnly allows Inactive or SendOnly, and ReceiveOnly allows
        /// Inactive or ReceiveOnly. Any other capability allows every direction. A rejected request
        /// returns an InvalidStreamDirectionChange error and changes nothing.
        /// </summary>
        public override Error ChangeDirection(StreamDirection newDirection)
        {
            var errorMsg = "An attempt has been made to modify exisiting media stream direction; however, existing stream capabilities do not support a new setting.";

            if (DirectionCapabilities == StreamDirection.Inactive)
            {
                if (newDirection != StreamDirection.Inactive)
                {
                    return new Error(ErrorCode.InvalidStreamDirectionChange, new Exception(errorMsg));
                }
            }
            else if (DirectionCapabilities == StreamDirection.SendOnly)
            {
                if (newDirection != StreamDirection.Inactive)
                {
                    if (newDirection != StreamDirection.SendOnly)
                    {
                        return new Error(ErrorCode.InvalidStreamDirectionChange, new Exception(errorMsg));
                    }
                }
            }
            else if (DirectionCapabilities == StreamDirection.ReceiveOnly)
            {
                if (!(newDirection == StreamDirection.Inactive || newDirection == StreamDirection.ReceiveOnly))
                {
                    return new Error(ErrorCode.InvalidStreamDirectionChange, new Exception(errorMsg));
                }
            }

            // Does not touch LocalDirection. It only records the pending direction and flags
            // renegotiation, under RenegotiationLock so both fields are updated together.
            lock (RenegotiationLock)
            {
                this.PendingLocalDirection = newDirection;
                this.RenegotiationPending = true;
            }

            return null;
        }

        public override StreamDirection RemoteDirection
        {
            get
            {
                return _RemoteDirection;
            }
            internal set
            {
                // Same rule as the LocalDirection setter: a change event is raised only when the
                // combined Direction changes.
                StreamDirection oldDirection = Direction;
                _RemoteDirection = value;
                if (oldDirection != Direction)
                {
                    RaiseDirectionChange();
                }
            }
        }

        protected bool RenegotiationPending { get; set; }

        object RenegotiationLock = new object();
        private StreamDirection _LocalDirection;
        private StreamDirection _RemoteDirection;

        #endregion

        /// <summary>
        /// Starts both directions as Unset and both bandwidths as -1, which means no cap on the
        /// bitrate limits.
        /// </summary>
        public MediaStreamBase(StreamType type) : base(type)
        {
            LocalDirection = StreamDirection.Unset;
            RemoteDirection = StreamDirection.Unset;

            LocalBandwidth = -1;
            RemoteBandwidth = -1;

            // On the TypeScript source language no local canonical name is generated, so it stays
            // null until SDP processing or an internal setter assigns one.
            if (Platform.Instance.SourceLanguage != SourceLanguage.TypeScript)
            {
                _LocalCanonicalName = Utility.GenerateId();
            }
        }

        /// <summary>
        /// Use <see cref="LocalCanonicalName"/> instead.
        /// </summary>
        [Obsolete("Use LocalCanonicalName instead.", false)]
        public string CanonicalName { get {  return LocalCanonicalName; } }

        /// <summary>
        /// The default returns a promise that is already resolved with null. Subclasses override it
        /// to produce a real intent.
        /// </summary>
        internal virtual Future<MediaIntent> GenerateMediaIntent()
        {
            var promise = new Promise<MediaIntent>();
            promise.Resolve(null);
            return promise;
        }

        /// <summary>
        /// Copies only the current LocalDirection into the intent.
        /// </summary>
        internal void UpdateMediaIntent(MediaIntent intent)
        {
            intent.LocalDirection = LocalDirection;
        }

        /// <summary>
        /// No-op by default.
        /// </summary>
        internal virtual void RestrictStream(MediaIntent intent)
        {}
    }
}
