/*
 * Negotiates one RTP media section of an SDP exchange. CreateSdpMediaDescription writes the local
 * section from the stream's requirements, and ProcessSdpMediaDescription reads a local or remote
 * section back to record what was agreed. Both calls first copy the policies and local
 * header-extension directions out of the requirements, then defer to the base manager before
 * adding RTP-specific attributes. Remote processing records the RTCP feedback types, REMB payload
 * types, SSRCs, rids and bandwidth the peer listed; a later local answer is pruned against those
 * records, so they must come from a remote description processed earlier. Header-extension
 * directions are kept per side, merged into one direction per extension, and fed into a lazily
 * created registry that later yields the a=extmap lines.
 */
using System;
using System.Collections.Generic;

namespace VALMEBEX.BelneLio {
    /// <summary>
    /// Media-section manager for RTP streams whose formats are TFormat. It adds RTCP feedback,
    /// header extensions, SSRC and rid simulcast, and bandwidth handling to the general manager,
    /// and it keeps its negotiated state between successive create and process calls.
    /// </summary>
    internal class MediaStreamMediaDescriptionManager<TFormat> : MediaDescriptionManager where TFormat : MediaFormat<TFormat> {
        private static readonly ILog _Log = Log.GetLogger(typeof(MediaStreamMediaDescriptionManager<>));

        /// <summary>
        /// Helper used for the mute check on processed descriptions and for the final pass over
        /// created ones.
        /// </summary>
        private MediaStreamMediaDescriptionManagerUtility _MediaStreamMediaDescriptionManagerUtility = new MediaStreamMediaDescriptionManagerUtility();
        /// <summary>
        /// Set of payload types for which the remote description carried a REMB feedback line. Only
        /// the keys are read, and every stored value is 0. RembEnabled needs at least one entry,
        /// and a local answer keeps REMB only on payload types listed here.
        /// </summary>
        private Dictionary<int, int> _RemoteSupportedRembPayloadTypes = new Dictionary<int, int>();

        /// <summary>
        /// Refreshed from the requirements on every create or process call; RembEnabled reads it.
        /// </summary>
        private RembPolicy _RembPolicy = RembPolicy.Disabled;

        /// <summary>
        /// Local SSRCs and rids per direction, cleared and rebuilt whenever a local description is
        /// processed. The remote lists below are rebuilt the same way from each remote description.
        /// </summary>
        private List<long> _LocalSynchronizationSources = new List<long>();
        private List<long> _RemoteSynchronizationSources = new List<long>();
        private List<string> _LocalSendRtpStreamIds = new List<string>();
        private List<string> _LocalReceiveRtpStreamIds = new List<string>();
        private List<string> _RemoteSendRtpStreamIds = new List<string>();
        private List<string> _RemoteReceiveRtpStreamIds = new List<string>();

        /// <summary>
        /// Starts true, so a description created before any remote description is seen asks for an
        /// RTCP-feedback transport profile. Processing a remote description replaces it with what
        /// the remote profile supports.
        /// </summary>
        private bool _RemoteSupportsRtcpFeedback = true;

        /// <summary>
        /// Unset until a description is created or processed. Both have public setters, so callers
        /// can also change them directly.
        /// </summary>
        private StreamDirection _LocalDirection = StreamDirection.Unset;
        private StreamDirection _RemoteDirection = StreamDirection.Unset;

        /// <summary>
        /// Each of the five header extensions keeps a policy and the direction last seen on each
        /// side. The local direction is reset from the requirements on every create or process
        /// call. The remote one changes only when a remote description is processed. Unset on a
        /// side means that side has stated nothing yet.
        /// </summary>
        private MediaHeaderExtensionPolicy _AbsoluteSenderTimePolicy;
        private StreamDirection _AbsoluteSenderTimeLocalDirection = StreamDirection.Unset;
        private StreamDirection _AbsoluteSenderTimeRemoteDirection = StreamDirection.Unset;

        private MediaHeaderExtensionPolicy _TransportWideCCPolicy;
        private StreamDirection _RtpTransportWideCCLocalDirection = StreamDirection.Unset;
        private StreamDirection _RtpTransportWideCCRemoteDirection = StreamDirection.Unset;

        private MediaHeaderExtensionPolicy _SdesMidPolicy;
        private StreamDirection _SdesMidLocalDirection = StreamDirection.Unset;
        private StreamDirection _SdesMidRemoteDirection = StreamDirection.Unset;

        private MediaHeaderExtensionPolicy _SdesRtpStreamIdPolicy;
        private StreamDirection _SdesRtpStreamIdLocalDirection = StreamDirection.Unset;
        private StreamDirection _SdesRtpStreamIdRemoteDirection = StreamDirection.Unset;

        private MediaHeaderExtensionPolicy _SdesRepairedRtpStreamIdPolicy;
        private StreamDirection _SdesRepairedRtpStreamIdLocalDirection = StreamDirection.Unset;
        private StreamDirection _SdesRepairedRtpStreamIdRemoteDirection = StreamDirection.Unset;

        /// <summary>
        /// NACK PLI, CCM FIR and CCM LRR start enabled; every other feature flag starts false.
        /// ProcessSdpMediaDescription overwrites these three on every call except the local offer
        /// of an audio stream, so these defaults survive only in that case.
        /// </summary>
        public MediaStreamMediaDescriptionManager() {
            NackPliEnabled = true;
            CcmFirEnabled = true;
            CcmLrrEnabled = true;
        }

        /// <summary>
        /// Each RemoteSupports flag paired with an Enabled flag below is only ever set to true
        /// inside this class: when any format of a processed remote description carries that
        /// feedback type. Each Enabled flag is the negotiated result computed at the end of
        /// ProcessSdpMediaDescription.
        /// </summary>
        public bool RemoteSupportsNackPli { get; private set; }
        public bool NackPliEnabled { get; private set; }

        private bool RemoteSupportsNack { get; set; }
        public bool NackEnabled { get; private set; }

        public bool RemoteSupportsCcmFir { get; private set; }
        public bool CcmFirEnabled { get; private set; }

        public bool RemoteSupportsCcmLrr { get; private set; }
        public bool CcmLrrEnabled { get; private set; }

        public bool RemoteSupportsCcmTmmbr { get; private set; }
        public bool CcmTmmbrEnabled { get; private set; }

        public bool RemoteSupportsCcmTmmbn { get; private set; }
        public bool CcmTmmbnEnabled { get; private set; }

        private bool RemoteSupportsRedFec { get; set; }
        public bool RedFecEnabled { get; private set; }

        public bool RemoteSupportsTransportCC { get; private set; }
        public bool TransportCCEnabled { get; private set; }

        /// <summary>
        /// Set by CheckIfMuted from the last local or remote description processed, respectively.
        /// </summary>
        internal bool LocalMuted { get; private set; }
        internal bool RemoteMuted { get; private set; }

        /// <summary>
        /// True only when the requirements ask for negotiated REMB and at least one remote payload
        /// type advertised REMB. For example, policy Negotiated with remote payload types {96}
        /// gives true, while an empty set gives false whatever the policy.
        /// </summary>
        public bool RembEnabled {
            get {
                return (_RembPolicy == RembPolicy.Negotiated && _RemoteSupportedRembPayloadTypes.Count > 0);
            }
        }
        /// <summary>
        /// Remote TIAS value divided by 1000, or -1 when the last remote description had no
        /// positive TIAS line. It stays 0 until a remote description is processed.
        /// </summary>
        public int RemoteBandwidth { get; private set; }

        /// <summary>
        /// Array views of the SSRC lists, built from the list on every read; the rid properties
        /// below work the same way.
        /// </summary>
        public long[] LocalSynchronizationSources { get { return Utility.ToLongArray(_LocalSynchronizationSources); } }
        public long[] RemoteSynchronizationSources { get { return Utility.ToLongArray(_RemoteSynchronizationSources); } }

        public string[] LocalSendRtpStreamIds { get { return Utility.ToStringArray(_LocalSendRtpStreamIds); } }
        public string[] RemoteSendRtpStreamIds { get { return Utility.ToStringArray(_RemoteSendRtpStreamIds); } }
        public string[] LocalReceiveRtpStreamIds { get { return Utility.ToStringArray(_LocalReceiveRtpStreamIds); } }
        public string[] RemoteReceiveRtpStreamIds { get { return Utility.ToStringArray(_RemoteReceiveRtpStreamIds); } }

        /// <summary>
        /// Filled from the remote SSRC lines, where msid values win over legacy mslabel/label
        /// values. Both keep their previous values when a remote description has no SSRC lines.
        /// </summary>
        public string RemoteDescriptionMediaId { get; private set; }
        public string RemoteDescriptionTrackId { get; private set; }

        public bool RemoteSupportsRtcpFeedback {
            get { return _RemoteSupportsRtcpFeedback; }
            private set { _RemoteSupportsRtcpFeedback = value; }
        }
        /// <summary>
        /// Recomputed on every create and process call by combining the local requirement with what
        /// the latest description allows.
        /// </summary>
        public bool MultiplexingSupported { get; private set; }

        public StreamDirection LocalDirection {
            get { return _LocalDirection; }
            set { _LocalDirection = value; }
        }
        public StreamDirection RemoteDirection {
            get { return _RemoteDirection; }
            set { _RemoteDirection = value; }
        }

        /// <summary>
        /// Merged local/remote direction for absolute send time. The aggregate properties of the
        /// other four extensions follow the same pattern, and each extension also exposes its raw
        /// per-side values.
        /// </summary>
        public StreamDirection AbsoluteSenderTimeDirection {
            get {
                return CalculateAggregateHeaderDirection(_AbsoluteSenderTimePolicy, _AbsoluteSenderTimeLocalDirection, _AbsoluteSenderTimeRemoteDirection);
            }
        }
        public StreamDirection AbsoluteSenderTimeLocalDirection {
            get { return _AbsoluteSenderTimeLocalDirection; }
        }
        public StreamDirection AbsoluteSenderTimeRemoteDirection {
            get { return _AbsoluteSenderTimeRemoteDirection; }
        }

        public StreamDirection RtpTransportWideCCDirection {
            get {
                return CalculateAggregateHeaderDirection(_TransportWideCCPolicy, _RtpTransportWideCCLocalDirection, _RtpTransportWideCCRemoteDirection);
            }
        }
        public StreamDirection RtpTransportWideCCLocalDirection {
            get { return _RtpTransportWideCCLocalDirection; }
        }
        public StreamDirection RtpTransportWideCCRemoteDirection {
            get { return _RtpTransportWideCCRemoteDirection; }
        }

        public StreamDirection SdesMidDirection {
            get {
                return CalculateAggregateHeaderDirection(_SdesMidPolicy, _SdesMidLocalDirection, _SdesMidRemoteDirection);
            }
        }
        public StreamDirection SdesMidLocalDirection {
            get { return _SdesMidLocalDirection; }
        }
        public StreamDirection SdesMidRemoteDirection {
            get { return _SdesMidRemoteDirection; }
        }

        public StreamDirection SdesRtpStreamIdDirection {
            get {
                return CalculateAggregateHeaderDirection(_SdesRtpStreamIdPolicy, _SdesRtpStreamIdLocalDirection, _SdesRtpStreamIdRemoteDirection);
            }
        }
        public StreamDirection SdesRtpStreamIdLocalDirection {
            get { return _SdesRtpStreamIdLocalDirection; }
        }
        public StreamDirection SdesRtpStreamIdRemoteDirection {
            get { return _SdesRtpStreamIdRemoteDirection; }
        }

        public StreamDirection SdesRepairedRtpStreamIdDirection {
            get {
                return CalculateAggregateHeaderDirection(_SdesRepairedRtpStreamIdPolicy, _SdesRepairedRtpStreamIdLocalDirection, _SdesRepairedRtpStreamIdRemoteDirection);
            }
        }
        public StreamDirection SdesRepairedRtpStreamIdLocalDirection {
            get { return _SdesRepairedRtpStreamIdLocalDirection; }
        }
        public StreamDirection SdesRepairedRtpStreamIdRemoteDirection {
            get { return _SdesRepairedRtpStreamIdRemoteDirection; }
        }

        /// <summary>
        /// Merges the two sides into the direction the extension is actually used in, seen from the
        /// local end. A Disabled policy gives Inactive, and with no remote direction yet the local
        /// one stands. Otherwise the local side is narrowed to what the remote side allows.
        /// </summary>
        private StreamDirection CalculateAggregateHeaderDirection(MediaHeaderExtensionPolicy policy, StreamDirection localDirection, StreamDirection remoteDirection) {
            if (policy == MediaHeaderExtensionPolicy.Disabled) {
                return StreamDirection.Inactive;
            } else if (remoteDirection == StreamDirection.Unset) {
                return localDirection;
            } else if (remoteDirection == StreamDirection.Inactive) {
                // Remote Inactive disables the extension whatever the local side wants.
                return remoteDirection;
            } else if (remoteDirection == StreamDirection.SendReceive) {
                // Remote SendReceive accepts whatever the local side chose, including Inactive. If
                // the local side is also Unset, both default to SendReceive.
                return (localDirection == StreamDirection.Unset ? StreamDirection.SendReceive : localDirection);
            } else if (remoteDirection == StreamDirection.SendOnly) {
                // The remote end only sends, so the local end can at most receive. For example,
                // local SendReceive gives ReceiveOnly, while local SendOnly gives Inactive because
                // both ends would only send.
                return ((localDirection == StreamDirection.Unset || localDirection == StreamDirection.ReceiveOnly || localDirection == StreamDirection.SendReceive) ? StreamDirection.ReceiveOnly : StreamDirection.Inactive);
            } else if (remoteDirection == StreamDirection.ReceiveOnly) {
                // Mirror of the case above: the remote end only receives, so the local end can at
                // most send. Local ReceiveOnly or Inactive leaves nothing usable.
                return ((localDirection == StreamDirection.Unset || localDirection == StreamDirection.SendOnly || localDirection == StreamDirection.SendReceive) ? StreamDirection.SendOnly : StreamDirection.Inactive);
            } else {
                // Reached for any remote direction outside the five values handled above.
                throw new Exception("Invalid case encountered while trying to identify RTP Header Extension Direction.");
            }
        }

        /// <summary>
        /// Created lazily by the first CreateSdpMediaDescription or ProcessSdpMediaDescription
        /// call, using that call's direction. UpdateRtpHeaderExtensionRegistry relies on it being
        /// non-null.
        /// </summary>
        internal Rtp.HeaderExtensionRegistry RtpHeaderExtensionRegistry { get; private set; }

        /// <summary>
        /// Builds the registry from the current policies and local directions only. Directions
        /// negotiated with the remote side reach it through Populate in
        /// UpdateRtpHeaderExtensionRegistry.
        /// </summary>
        private Rtp.HeaderExtensionRegistry CreateRtpHeaderRegistry(StreamDirection streamDirection) {
            return new Rtp.HeaderExtensionRegistry(new Rtp.HeaderExtensionRegistryArgs() {
                StreamDirection = streamDirection,
                AbsoluteSenderTimePolicy = _AbsoluteSenderTimePolicy,
                AbsoluteSenderTimeDirection = _AbsoluteSenderTimeLocalDirection,
                TransportWideCCPolicy = _TransportWideCCPolicy,
                TransportWideCCDirection = _RtpTransportWideCCLocalDirection,
                SdesMidPolicy = _SdesMidPolicy,
                SdesMidDirection = _SdesMidLocalDirection,
                SdesRtpStreamIdPolicy = _SdesRtpStreamIdPolicy,
                SdesRtpStreamIdDirection = _SdesRtpStreamIdLocalDirection,
                SdesRepairedRtpStreamIdPolicy = _SdesRepairedRtpStreamIdPolicy,
                SdesRepairedRtpStreamIdDirection = _SdesRepairedRtpStreamIdLocalDirection
            });
        }

        /// <summary>
        /// Reads the a=extmap lines of one media section, session-level ones included, into the
        /// per-side direction fields. It then passes the extensions whose merged direction is
        /// usable to the registry. Called from ProcessSdpMediaDescription after the registry
        /// exists; the returned value is always true.
        /// </summary>
        private bool UpdateRtpHeaderExtensionRegistry(Sdp.Message sdpMessage, Sdp.MediaDescription sdpMediaDescription, bool isLocalDescription, bool isOffer, bool isRenegotiation, StreamDirection streamDirection) {
            // When the local side is renegotiating with its own offer, the registry arguments are
            // refreshed first, so new policies or directions from the requirements take effect
            // before this description is read.
            if (isRenegotiation && isOffer && isLocalDescription) {
                var newArgs = new Rtp.HeaderExtensionRegistryArgs() {
                    StreamDirection = streamDirection,
                    AbsoluteSenderTimePolicy = _AbsoluteSenderTimePolicy,
                    AbsoluteSenderTimeDirection = _AbsoluteSenderTimeLocalDirection,
                    TransportWideCCPolicy = _TransportWideCCPolicy,
                    TransportWideCCDirection = _RtpTransportWideCCLocalDirection,
                    SdesMidPolicy = _SdesMidPolicy,
                    SdesMidDirection = _SdesMidLocalDirection,
                    SdesRtpStreamIdPolicy = _SdesRtpStreamIdPolicy,
                    SdesRtpStreamIdDirection = _SdesRtpStreamIdLocalDirection,
                    SdesRepairedRtpStreamIdPolicy = _SdesRepairedRtpStreamIdPolicy,
                    SdesRepairedRtpStreamIdDirection = _SdesRepairedRtpStreamIdLocalDirection
                };
                RtpHeaderExtensionRegistry.Update(newArgs);
            }

            // Collect RTP Header Extensions from Message
            Sdp.Attribute[] sessionRtpExtMapAttributesArray = sdpMessage.GetSessionLevelRtpExtMapAttributes();
            // Keyed by extension URI, so a media-level extmap replaces a session-level one with
            // the same URI. Session-level entries go in through Add, so a URI repeated at session
            // level makes Dictionary.Add throw ArgumentException.
            Dictionary<string, Sdp.Rtp.ExtMapAttribute> rtpExtMapAttributesByUri = new Dictionary<string, Sdp.Rtp.ExtMapAttribute>();
            if (sessionRtpExtMapAttributesArray != null) {
                foreach (Sdp.Rtp.ExtMapAttribute rtpExtMapAttribute in sessionRtpExtMapAttributesArray) {
                    rtpExtMapAttributesByUri.Add(rtpExtMapAttribute.Uri, rtpExtMapAttribute);
                }
            }
            Sdp.Attribute[] rtpExtMapAttributesArray = sdpMediaDescription.GetRtpExtMapAttributes();
            if (rtpExtMapAttributesArray != null) {
                foreach (Sdp.Rtp.ExtMapAttribute rtpExtMapAttribute in rtpExtMapAttributesArray) {
                    rtpExtMapAttributesByUri[rtpExtMapAttribute.Uri] = rtpExtMapAttribute;
                }
            }

            List<Rtp.HeaderExtensionRegistryElement> headerExtensionRegistryElements = new List<Rtp.HeaderExtensionRegistryElement>();
            bool absoluteSenderTimeHeaderExtensionFound = false;
            bool sdesMidHeaderExtensionFound = false;
            bool sdesRtpStreamIdHeaderExtensionFound = false;
            bool sdesRepairedRtpStreamIdHeaderExtensionFound = false;
            bool rtpTransportWideCCHeaderExtensionFound = false;
            if (rtpExtMapAttributesByUri != null) {
                foreach (Sdp.Rtp.ExtMapAttribute rtpExtMapAttribute in rtpExtMapAttributesByUri.Values) {
                    // A null element is skipped, as is any element whose type is none of the five
                    // handled below.
                    Rtp.HeaderExtensionRegistryElement headerExtensionRegistryElement = Rtp.HeaderExtensionRegistryElement.GetElementFromAttribute(rtpExtMapAttribute);
                    if (headerExtensionRegistryElement != null) {
                        // A remote extmap without an explicit direction takes the section's
                        // direction. A local one keeps Unset, which the merge treats as having no
                        // stated preference.
                        if (!isLocalDescription && headerExtensionRegistryElement.Direction == StreamDirection.Unset) {
                            headerExtensionRegistryElement.Direction = streamDirection;
                        }

                        // Each branch stores the side's direction first and only then reads the
                        // aggregate, because the aggregate property combines this new value with
                        // the other side's stored one. For example, a remote abs-send-time line
                        // with no direction in a recvonly section records remote ReceiveOnly; with
                        // local Unset the aggregate is SendOnly, so the element is registered as
                        // SendOnly. Inactive or Unset aggregates keep the element out of the
                        // registry.
                        if (headerExtensionRegistryElement.Type == Rtp.HeaderExtensionType.AbsSendTime) {
                            absoluteSenderTimeHeaderExtensionFound = true;
                            if (isLocalDescription) {
                                _AbsoluteSenderTimeLocalDirection = headerExtensionRegistryElement.Direction;
                            } else {
                                _AbsoluteSenderTimeRemoteDirection = headerExtensionRegistryElement.Direction;
                            }
                            if (AbsoluteSenderTimeDirection != StreamDirection.Inactive && AbsoluteSenderTimeDirection != StreamDirection.Unset) {
                                headerExtensionRegistryElement.Direction = AbsoluteSenderTimeDirection;
                                headerExtensionRegistryElements.Add(headerExtensionRegistryElement);
                            }
                        } else if (headerExtensionRegistryElement.Type == Rtp.HeaderExtensionType.TransportWideCC) {
                            rtpTransportWideCCHeaderExtensionFound = true;
                            if (isLocalDescription) {
                                _RtpTransportWideCCLocalDirection = headerExtensionRegistryElement.Direction;
                            } else {
                                _RtpTransportWideCCRemoteDirection = headerExtensionRegistryElement.Direction;
                            }
                            if (RtpTransportWideCCDirection != StreamDirection.Inactive && RtpTransportWideCCDirection != StreamDirection.Unset) {
                                headerExtensionRegistryElement.Direction = RtpTransportWideCCDirection;
                                headerExtensionRegistryElements.Add(headerExtensionRegistryElement);
                            }
                        } else if (headerExtensionRegistryElement.Type == Rtp.HeaderExtensionType.SdesMid) {
                            sdesMidHeaderExtensionFound = true;
                            if (isLocalDescription) {
                                _SdesMidLocalDirection = headerExtensionRegistryElement.Direction;
                            } else {
                                _SdesMidRemoteDirection = headerExtensionRegistryElement.Direction;
                            }
                            if (SdesMidDirection != StreamDirection.Inactive && SdesMidDirection != StreamDirection.Unset) {
                                headerExtensionRegistryElement.Direction = SdesMidDirection;
                                headerExtensionRegistryElements.Add(headerExtensionRegistryElement);
                            }
                        } else if (headerExtensionRegistryElement.Type == Rtp.HeaderExtensionType.SdesRtpStreamId) {
                            sdesRtpStreamIdHeaderExtensionFound = true;
                            if (isLocalDescription) {
                                _SdesRtpStreamIdLocalDirection = headerExtensionRegistryElement.Direction;
                            } else {
                                _SdesRtpStreamIdRemoteDirection = headerExtensionRegistryElement.Direction;
                            }
                            if (SdesRtpStreamIdDirection != StreamDirection.Inactive && SdesRtpStreamIdDirection != StreamDirection.Unset) {
                                headerExtensionRegistryElement.Direction = SdesRtpStreamIdDirection;
                                headerExtensionRegistryElements.Add(headerExtensionRegistryElement);
                            }
                        } else if (headerExtensionRegistryElement.Type == Rtp.HeaderExtensionType.SdesRepairedRtpStreamId) {
                            sdesRepairedRtpStreamIdHeaderExtensionFound = true;
                            if (isLocalDescription) {
                                _SdesRepairedRtpStreamIdLocalDirection = headerExtensionRegistryElement.Direction;
                            } else {
                                _SdesRepairedRtpStreamIdRemoteDirection = headerExtensionRegistryElement.Direction;
                            }
                            if (SdesRepairedRtpStreamIdDirection != StreamDirection.Inactive && SdesRepairedRtpStreamIdDirection != StreamDirection.Unset) {
                                headerExtensionRegistryElement.Direction = SdesRepairedRtpStreamIdDirection;
                                headerExtensionRegistryElements.Add(headerExtensionRegistryElement);
                            }
                        }
                    }
                }
            }

            // An extension absent from this description is marked Inactive for that side. Inactive
            // on either side always makes the aggregate Inactive: directly for the remote side,
            // and for the local side because every remote case then yields Inactive. So a missing
            // extmap line keeps the extension out of use until that side's direction is set again.
            if (isLocalDescription) {
                if (!absoluteSenderTimeHeaderExtensionFound) {
                    _AbsoluteSenderTimeLocalDirection = StreamDirection.Inactive;
                }
                if (!sdesMidHeaderExtensionFound) {
                    _SdesMidLocalDirection = StreamDirection.Inactive;
                }
                if (!sdesRtpStreamIdHeaderExtensionFound) {
                    _SdesRtpStreamIdLocalDirection = StreamDirection.Inactive;
                }
                if (!sdesRepairedRtpStreamIdHeaderExtensionFound) {
                    _SdesRepairedRtpStreamIdLocalDirection = StreamDirection.Inactive;
                }
                if (!rtpTransportWideCCHeaderExtensionFound) {
                    _RtpTransportWideCCLocalDirection = StreamDirection.Inactive;
                }
            } else {
                if (!absoluteSenderTimeHeaderExtensionFound) {
                    _AbsoluteSenderTimeRemoteDirection = StreamDirection.Inactive;
                }
                if (!sdesMidHeaderExtensionFound) {
                    _SdesMidRemoteDirection = StreamDirection.Inactive;
                }
                if (!sdesRtpStreamIdHeaderExtensionFound) {
                    _SdesRtpStreamIdRemoteDirection = StreamDirection.Inactive;
                }
                if (!sdesRepairedRtpStreamIdHeaderExtensionFound) {
                    _SdesRepairedRtpStreamIdRemoteDirection = StreamDirection.Inactive;
                }
                if (!rtpTransportWideCCHeaderExtensionFound) {
                    _RtpTransportWideCCRemoteDirection = StreamDirection.Inactive;
                }
            }

            // Hands over only the extensions with a usable merged direction. An extension that was
            // seen but ended Inactive is not passed on.
            RtpHeaderExtensionRegistry.Populate(headerExtensionRegistryElements.ToArray());

            return true;
        }

        /// <summary>
        /// Builds the local media section for an offer or answer. The base manager creates the
        /// section; this method then adds rtcp-mux, a=rtcp, direction, the transport profile, one
        /// rtpmap per format with its rtcp-fb and fmtp lines, bandwidth lines and extmap lines, and
        /// the utility makes a final pass. The requirements must be
        /// MediaStreamMediaDescriptionRequirements&lt;TFormat&gt;; any other type makes the cast
        /// throw InvalidCastException.
        /// </summary>
        public override Sdp.MediaDescription CreateSdpMediaDescription(MediaDescriptionRequirements requirements, Sdp.Message sdpMessage, bool isOffer, bool renegotiation) {
            var r = (MediaStreamMediaDescriptionRequirements<TFormat>)requirements;
            // Refreshes the policies and local header-extension directions that the registry and
            // the REMB checks below read.
            ExtractPropertiesFromRequirements(r);

            var description = base.CreateSdpMediaDescription(requirements, sdpMessage, isOffer, renegotiation);

            // In an offer, the local requirement alone decides. In an answer, multiplexing also
            // needs the value left by processing the remote offer. For example, a remote offer
            // without rtcp-mux (false) and a local requirement of true give false.
            if (isOffer) {
                MultiplexingSupported = r.MultiplexingSupported;
            } else {
                MultiplexingSupported = MultiplexingSupported && r.MultiplexingSupported;
            }

            if (MultiplexingSupported) description.AddMediaAttribute(new Sdp.Rtcp.MuxAttribute());

            StreamDirection localDirection = r.Direction;
            // An inactive section gets no a=rtcp line. When the base manager reports Disabled, the
            // port is written as 0.
            if (localDirection != StreamDirection.Inactive) {
                var transportAddress = r.LikelySecondaryTransportAddress;
                var transportIPAddress = transportAddress.IPAddress;
                var transportPort = transportAddress.Port;

                description.AddMediaAttribute(new Sdp.Rtcp.Attribute(Disabled ? 0 : transportPort, transportIPAddress));
            }

            // Recorded before the direction line is generated, so processing this same description
            // later finds no direction change and logs nothing.
            LocalDirection = localDirection;

            var directionAttribute = Sdp.DirectionAttribute.GenerateDirectionAttribute(localDirection);
            description.AddMediaAttribute(directionAttribute);

            description.Media.MediaType = Sdp.MediaType.FromStreamType(requirements.StreamType);
            // The profile depends on whether the remote side supports RTCP feedback (true before
            // any remote description), on DTLS use, and on whether any encryption mode other than
            // Null is set.
            description.Media.TransportProtocol = Sdp.Rtp.Media.GenerateRtpProfile(requirements.StreamType, _RemoteSupportsRtcpFeedback, UseDtls, EncryptionMode != EncryptionMode.Null);

            // Each flag is true only when its policy is Negotiated. The PLI, FIR, LRR, TMMBR,
            // TMMBN and transport-cc lines below are written for video formats only.
            bool localRedFecEnabled = (r.RedFecPolicy == RedFecPolicy.Negotiated);
            bool localNackEnabled = (r.NackPolicy == NackPolicy.Negotiated);
            bool localNackPliEnabled = (r.NackPliPolicy == NackPliPolicy.Negotiated);
            bool localCcmFirEnabled = (r.CcmFirPolicy == CcmFirPolicy.Negotiated);
            bool localCcmLrrEnabled = (r.CcmLrrPolicy == CcmLrrPolicy.Negotiated);
            bool localCcmTmmbrEnabled = (r.CcmTmmbrPolicy == CcmTmmbrPolicy.Negotiated);
            bool localCcmTmmbnEnabled = (r.CcmTmmbnPolicy == CcmTmmbnPolicy.Negotiated);
            bool localTransportWideCCEnabled = (r.TransportWideCCPolicy == MediaHeaderExtensionPolicy.Negotiated);
            // Starts true and is ANDed over every format, including RED/ULPFEC formats that are
            // not written. With no formats it stays true, so no bandwidth lines are added.
            bool hasOnlyFixedBitrateFormats = true;

            string mediaLine = "";
            foreach (var format in r.Formats) {
                hasOnlyFixedBitrateFormats &= format.IsFixedBitrate;

                bool isFecFormat = FormatIsFec(format.Name);
                // Non-FEC formats are always written; RED and ULPFEC only when RED/FEC is
                // negotiated. For example, formats VP8, red and ulpfec with RedFecPolicy not
                // Negotiated give a single rtpmap, for VP8.
                if (!isFecFormat || isFecFormat && localRedFecEnabled) {
                    Sdp.Rtp.MapAttribute mapAttribute = new Sdp.Rtp.MapAttribute(format.RegisteredPayloadType, format.Name, format.ClockRate, format.Parameters);
                    // Payload types build the m= format list in format order, with a trailing
                    // space trimmed afterwards; for example, 96 and 97 give "96 97".
                    mediaLine += format.RegisteredPayloadType.ToString() + " ";
                    description.AddMediaAttribute(mapAttribute);

                    // NACK is offered for audio and video alike, but never on RED/ULPFEC formats.
                    if (localNackEnabled && !isFecFormat) {
                        mapAttribute.AddRelatedRtcpFeedbackAttribute(Sdp.Rtcp.FeedbackAttribute.NackAttribute(format.RegisteredPayloadType));
                    }

                    if (requirements.StreamType == StreamType.Video) {
                        if (localNackPliEnabled) {
                            mapAttribute.AddRelatedRtcpFeedbackAttribute(Sdp.Rtcp.FeedbackAttribute.NackPliAttribute(format.RegisteredPayloadType));
                        }

                        if (localCcmFirEnabled) {
                            mapAttribute.AddRelatedRtcpFeedbackAttribute(Sdp.Rtcp.FeedbackAttribute.CcmFirAttribute(format.RegisteredPayloadType));
                        }

                        if (localCcmLrrEnabled) {
                            mapAttribute.AddRelatedRtcpFeedbackAttribute(Sdp.Rtcp.FeedbackAttribute.CcmLrrAttribute(format.RegisteredPayloadType));
                        }

                        if (localCcmTmmbrEnabled) {
                            mapAttribute.AddRelatedRtcpFeedbackAttribute(Sdp.Rtcp.FeedbackAttribute.CcmTmmbrAttribute(format.RegisteredPayloadType));
                        }

                        if (localCcmTmmbnEnabled) {
                            mapAttribute.AddRelatedRtcpFeedbackAttribute(Sdp.Rtcp.FeedbackAttribute.CcmTmmbnAttribute(format.RegisteredPayloadType));
                        }

                        // Transport-cc feedback is skipped for injected and fixed-bitrate formats.
                        // Adding it sets LocalCouldBenefitFromTrasnportCC.
                        if (localTransportWideCCEnabled && !format.IsInjected && !format.IsFixedBitrate) {
                            mapAttribute.AddRelatedRtcpFeedbackAttribute(Sdp.Rtcp.FeedbackAttribute.TransportCCAttribute(format.RegisteredPayloadType));
                            LocalCouldBenefitFromTrasnportCC = true;
                        }

                        // H.264 fmtp: profile-level-id is Profile and Level concatenated with no
                        // separator, written only when both are present. level-asymmetry-allowed=1
                        // marks a non-strict level. This fmtp is attached even when it ends up
                        // with no parameters.
                        if (format.Name.Equals(VideoFormat.H264Name, StringComparison.OrdinalIgnoreCase)) {
                            var parameters = new Sdp.FormatParametersAttribute(format.RegisteredPayloadType);

                            if (format.Profile != null && format.Level != null) {
                                parameters.SetFormatSpecificParameter("profile-level-id", String.Join("", format.Profile, format.Level));
                            }
                            if (!format.LevelIsStrict) {
                                parameters.SetFormatSpecificParameter("level-asymmetry-allowed", "1");
                            }
                            if (format.PacketizationMode != null) {
                                parameters.SetFormatSpecificParameter("packetization-mode", format.PacketizationMode.ToString());
                            }

                            mapAttribute.RelatedFormatParametersAttribute = parameters;
                        }

                        // H.265 fmtp carries profile-id, level-id and tier-flag when present.
                        // Unlike the H.264 case, it is attached only if at least one of them was
                        // set.
                        if (format.Name.Equals(VideoFormat.H265Name, StringComparison.OrdinalIgnoreCase)) {
                            var parameters = new Sdp.FormatParametersAttribute(format.RegisteredPayloadType);

                            if (format.Profile != null) {
                                parameters.SetFormatSpecificParameter("profile-id", format.Profile);
                            }
                            if (format.Level != null) {
                                parameters.SetFormatSpecificParameter("level-id", format.Level);
                            }
                            if (format.Tier != null) {
                                parameters.SetFormatSpecificParameter("tier-flag", format.Tier);
                            }

                            if (!String.IsNullOrEmpty(parameters.FormatSpecificParameters)) {
                                mapAttribute.RelatedFormatParametersAttribute = parameters;
                            }
                        }
                    }

                    // REMB feedback is added for any policy other than Disabled, for audio and
                    // video, and for FEC formats too. RembEnabled additionally needs policy
                    // Negotiated.
                    if (r.RembPolicy != RembPolicy.Disabled) {
                        mapAttribute.AddRelatedRtcpFeedbackAttribute(Sdp.Rtcp.FeedbackAttribute.RembAttribute(format.RegisteredPayloadType));
                    }
                }
            }

            description.Media.FormatDescription = mediaLine.TrimEnd();

            // First, remove old bandwidth lines.
            foreach (var bandwidth in description.Bandwidths) {
                description.RemoveBandwidth(bandwidth);
            }

            int localBandwidth = r.LocalBandwidth;
            // Bandwidth lines need at least one variable-bitrate format and a positive
            // LocalBandwidth. TIAS carries the value times 1000 and AS the raw value; for example,
            // 1500 gives TIAS 1500000 and AS 1500. Remote processing divides TIAS by 1000, so the
            // value maps back the same way.
            if (!hasOnlyFixedBitrateFormats && localBandwidth > 0) {
                description.AddBandwidth(new Sdp.Bandwidth(Sdp.BandwidthType.TransportIndependentApplicationSpecificMaximum, localBandwidth * 1000));
                description.AddBandwidth(new Sdp.Bandwidth(Sdp.BandwidthType.ApplicationSpecific, localBandwidth));
            }

            // Header Extensions
            if (RtpHeaderExtensionRegistry == null) {
                // The first use creates the registry with this section's direction; later calls
                // reuse it.
                RtpHeaderExtensionRegistry = CreateRtpHeaderRegistry(localDirection);
            }

            // Extmap lines are derived from the registry's entries, narrowed or dropped to fit the
            // local direction.
            var headerExtensionAttributes = ObtainRtpExtMapAttributes(RtpHeaderExtensionRegistry, localDirection);
            foreach (Sdp.Attribute p in headerExtensionAttributes) {
                description.AddMediaAttribute(p);
            }

            // The utility returns the description to use from here on, so its result replaces the
            // local variable.
            description = _MediaStreamMediaDescriptionManagerUtility.UpdateSdpMediaDescription(description, r);

            return description;
        }

        /// <summary>
        /// Ordinal, case-sensitive match against the RED and ULPFEC names. Any other name,
        /// including a differently cased one, is not FEC.
        /// </summary>
        bool FormatIsFec(string formatName) {
            if (formatName == MediaFormat<TFormat>.RedName) {
                return true;
            } else if (formatName == MediaFormat<TFormat>.UlpFecName) {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Copies policies and local header-extension directions from the requirements, replacing
        /// any local directions read from an earlier local description. Remote directions are left
        /// alone.
        /// </summary>
        private void ExtractPropertiesFromRequirements(MediaStreamMediaDescriptionRequirements<TFormat> mediaStreamRequirements) {
            _RembPolicy = mediaStreamRequirements.RembPolicy;

            _AbsoluteSenderTimePolicy = mediaStreamRequirements.AbsoluteSenderTimePolicy;
            _AbsoluteSenderTimeLocalDirection = mediaStreamRequirements.AbsoluteSenderTimeLocalDirection;

            _TransportWideCCPolicy = mediaStreamRequirements.TransportWideCCPolicy;
            _RtpTransportWideCCLocalDirection = mediaStreamRequirements.RtpTransportWideCCLocalDirection;

            _SdesMidPolicy = mediaStreamRequirements.SdesMidPolicy;
            _SdesMidLocalDirection = mediaStreamRequirements.SdesMidLocalDirection;

            _SdesRtpStreamIdPolicy = mediaStreamRequirements.SdesRtpStreamIdPolicy;
            _SdesRtpStreamIdLocalDirection = mediaStreamRequirements.SdesRtpStreamIdLocalDirection;

            _SdesRepairedRtpStreamIdPolicy = mediaStreamRequirements.SdesRepairedRtpStreamIdPolicy;
            _SdesRepairedRtpStreamIdLocalDirection = mediaStreamRequirements.SdesRepairedRtpStreamIdLocalDirection;
        }

        /// <summary>
        /// Strips transport-wide congestion control from an existing section. After the base
        /// manager's changes, it removes the extmap line with exactly this URI and the transport-cc
        /// rtcp-fb line of every rtpmap.
        /// </summary>
        public override void RemoveSupportForTransportCC(Sdp.MediaDescription sdpMediaDescription) {
            base.RemoveSupportForTransportCC(sdpMediaDescription);

            // Remove TWCC header extension attribute
            foreach (var attribute in sdpMediaDescription.GetRtpExtMapAttributes()) {
                var a = (Sdp.Rtp.ExtMapAttribute)attribute;
                if (a.Uri == "http://www.ietf.org/id/draft-holmer-rmcat-transport-wide-cc-extensions-01") {
                    sdpMediaDescription.RemoveMediaAttribute(a);
                }
            }

            // Remove TWCC rtcp-fb attributes
            foreach (var rtpMapAttribute in sdpMediaDescription.GetRtpMapAttributes()) {
                var feedbackAttribute = rtpMapAttribute.GetRelatedTransportCCFeedbackAttribute();
                if (feedbackAttribute != null) {
                    rtpMapAttribute.RemoveRelatedRtcpFeedbackAttribute(feedbackAttribute);
                }
            }
        }

        /// <summary>
        /// Reads one media section of a local or remote SDP message and records the negotiated
        /// state. The order is: base processing, mute, effective direction, header extensions,
        /// multiplexing, side-specific SSRC/rid/direction/bandwidth bookkeeping, per-format
        /// feedback, and finally the Enabled flags. Returns the first Error met, or null.
        /// </summary>
        public override Error ProcessSdpMediaDescription(MediaDescriptionRequirementsBase mediaRequirements, Sdp.Message sdpMessage, int index, bool isLocalDescription, bool isRenegotiation, bool isOffer) {
            var mediaStreamRequirements = (MediaStreamMediaDescriptionRequirements<TFormat>)mediaRequirements;
            ExtractPropertiesFromRequirements(mediaStreamRequirements);

            // A base error stops processing before any mute, direction, SSRC or feedback state
            // here changes.
            Error error = base.ProcessSdpMediaDescription(mediaRequirements, sdpMessage, index, isLocalDescription, isRenegotiation, isOffer);
            if (error != null) {
                return error;
            }

            // The index picks the section this call reads and, for local descriptions, writes
            // encoding attributes into.
            Sdp.MediaDescription messageMediaDescription = sdpMessage.MediaDescriptions[index];

            // Mute
            bool muted = _MediaStreamMediaDescriptionManagerUtility.CheckIfMuted(messageMediaDescription);
            if (isLocalDescription) {
                LocalMuted = muted;
            } else {
                RemoteMuted = muted;
            }

            // Get direction state of message.
            StreamDirection messageStreamDirection = messageMediaDescription.StreamDirection;
            // Direction falls back from the media section to the session level and finally to
            // SendReceive, so it is never Unset below.
            if (messageStreamDirection == StreamDirection.Unset) {
                messageStreamDirection = sdpMessage.GetSessionLevelDirection();
            }
            if (messageStreamDirection == StreamDirection.Unset) {
                messageStreamDirection = StreamDirection.SendReceive;
            }

            // Created here when no local description was built first, for example when a remote
            // offer is the first description seen.
            if (RtpHeaderExtensionRegistry == null) {
                RtpHeaderExtensionRegistry = CreateRtpHeaderRegistry(messageStreamDirection);
            }

            // Header Extensions
            UpdateRtpHeaderExtensionRegistry(sdpMessage, messageMediaDescription, isLocalDescription, isOffer, isRenegotiation, messageStreamDirection);

            // Multiplexing
            bool remoteSdpMultiplexingSupport = messageMediaDescription.RtcpMultiplexingSupported;
            if (!remoteSdpMultiplexingSupport) {
                remoteSdpMultiplexingSupport = sdpMessage.GetSessionLevelRtcpMultiplexingSupport();
            }

            // Recomputed for local and remote descriptions alike as the local requirement ANDed
            // with what the description supports.
            MultiplexingSupported = mediaStreamRequirements.MultiplexingSupported;
            MultiplexingSupported &= remoteSdpMultiplexingSupport;

            if (isLocalDescription) {
                // A direction that differs from the recorded one is adopted. In an answer, the
                // change is also logged at debug level.
                if (messageStreamDirection != LocalDirection) {
                    if (!isOffer) {
                        _Log.Debug(this.LogContext, "Stream direction was modified in local SDP description. This action may have unintended consequences. Use Stream.ChangeDirection() instead.");
                    }
                    LocalDirection = messageStreamDirection;
                }

                EncodingInfo[] sendEncodings = mediaStreamRequirements.SendEncodings;
                EncodingInfo[] receiveEncodings = mediaStreamRequirements.ReceiveEncodings;

                // Ensure all send encodings have RTP Stream IDs set (if needed)
                error = SetRtpStreamIds(sendEncodings, receiveEncodings, isRenegotiation, isOffer);
                if (error != null) {
                    return error;
                }

                // The local lists are emptied before the encodings write attributes, then refilled
                // from the section itself below.
                _LocalSynchronizationSources.Clear();
                _LocalSendRtpStreamIds.Clear();
                _LocalReceiveRtpStreamIds.Clear();

                // Receive encodings are handled before send encodings; a null array skips that
                // side.
                if (receiveEncodings != null) {
                    error = ProcessReceiveEncodings(receiveEncodings, messageMediaDescription, isOffer, mediaStreamRequirements);
                    if (error != null) {
                        return error;
                    }
                }

                if (sendEncodings != null) {
                    error = ProcessSendEncodings(sendEncodings, messageMediaDescription, isOffer, mediaStreamRequirements);
                    if (error != null) {
                        return error;
                    }
                }

                // Local SSRCs are read from the section's cname SSRC lines, which includes those
                // just written for send encodings. SSRCs used for rid simulcast were already added
                // directly by ProcessRidSimulcast.
                var localSynchronizationSources = messageMediaDescription.GetSsrcAttributes(Sdp.Rtp.SsrcAttributeName.CName);
                foreach (Sdp.Rtp.SsrcAttribute attribute in localSynchronizationSources) {
                    _LocalSynchronizationSources.Add(attribute.SynchronizationSource);
                }

                var localSendRtpStreamIds = messageMediaDescription.GetRidAttributes(Sdp.Rtp.RidDirection.Send);
                foreach (Sdp.Rtp.RidAttribute localSendRtpStreamId in localSendRtpStreamIds) {
                    _LocalSendRtpStreamIds.Add(localSendRtpStreamId.Id);
                }

                var localReceiveRtpStreamIds = messageMediaDescription.GetRidAttributes(Sdp.Rtp.RidDirection.Receive);
                foreach (Sdp.Rtp.RidAttribute localReceiveRtpStreamId in localReceiveRtpStreamIds) {
                    _LocalReceiveRtpStreamIds.Add(localReceiveRtpStreamId.Id);
                }
            } else {
                // Remote Direction State
                RemoteDirection = messageStreamDirection;

                // Decided from the remote transport profile and used by later
                // CreateSdpMediaDescription calls to choose the local profile.
                RemoteSupportsRtcpFeedback = Sdp.Rtp.Media.SupportsRtcpBasedFeedback(messageMediaDescription.Media.TransportProtocol);

                // Synchronization Sources
                var ssrcAttributes = messageMediaDescription.GetSsrcAttributes();
                // Remote SSRCs are replaced on every remote description, even one with no SSRC
                // lines.
                _RemoteSynchronizationSources.Clear();
                if (ssrcAttributes.Length > 0) {
                    // Synchronization sources come from the cname attributes.
                    foreach (var ssrc in ssrcAttributes) {
                        if (ssrc.Name == Sdp.Rtp.SsrcAttributeName.CName) {
                            _RemoteSynchronizationSources.Add(ssrc.SynchronizationSource);
                        }
                    }

                    // Legacy MSID 'a=ssrc:XXXXXXXXXX label:YYYYYY' attributes.
                    foreach (var ssrc in ssrcAttributes) {
                        if (ssrc.Name == Sdp.Rtp.SsrcAttributeName.MediaStreamLabel) {
                            RemoteDescriptionMediaId = ssrc.Value;
                        } else if (ssrc.Name == Sdp.Rtp.SsrcAttributeName.Label) {
                            RemoteDescriptionTrackId = ssrc.Value;
                        }
                    }

                    // New MSID 'a=ssrc:XXXXXXXXXX msid:<media-id> <track-id>' attributes override the legacy ones.
                    foreach (var ssrc in ssrcAttributes) {
                        if (ssrc.Value != null && ssrc.Name == Sdp.Rtp.SsrcAttributeName.MediaStreamId) {
                            // The msid value is split at spaces: "A B" gives media id A and track
                            // id B, and a value with no space sets only the media id.
                            var parts = ssrc.Value.Split(' ');
                            if (parts.Length > 0) {
                                RemoteDescriptionMediaId = parts[0];
                            }
                            if (parts.Length > 1) {
                                RemoteDescriptionTrackId = parts[1];
                            }
                        }
                    }
                }

                // Remote rids in both directions are also replaced per description. The receive
                // list feeds SetRtpStreamIds when the local answer is processed later.
                _RemoteSendRtpStreamIds.Clear();
                var remoteSendRtpStreamIds = messageMediaDescription.GetRidAttributes(Sdp.Rtp.RidDirection.Send);
                foreach (Sdp.Rtp.RidAttribute remoteSendRtpStreamId in remoteSendRtpStreamIds) {
                    _RemoteSendRtpStreamIds.Add(remoteSendRtpStreamId.Id);
                }

                _RemoteReceiveRtpStreamIds.Clear();
                var remoteReceiveRtpStreamIds = messageMediaDescription.GetRidAttributes(Sdp.Rtp.RidDirection.Receive);
                foreach (Sdp.Rtp.RidAttribute remoteReceiveRtpStreamId in remoteReceiveRtpStreamIds) {
                    _RemoteReceiveRtpStreamIds.Add(remoteReceiveRtpStreamId.Id);
                }

                // Set Remote Bandwidth
                RemoteBandwidth = -1;
                foreach (var bandwidth in messageMediaDescription.Bandwidths) {
                    // Only the first TIAS line with a positive value counts, matched
                    // case-insensitively; AS lines are ignored. For example, TIAS 2500000 gives
                    // RemoteBandwidth 2500, and no such line leaves -1.
                    if (bandwidth.BandwidthType.ToUpper() == "TIAS" && bandwidth.Value > 0) {
                        RemoteBandwidth = (int)(bandwidth.Value / 1000);
                        break;
                    }
                }
            }

            var formatAttributes = messageMediaDescription.GetRtpMapAttributes();
            foreach (var format in formatAttributes) {
                if (isLocalDescription) {
                    // Only a local answer is pruned. Each feedback line is removed when the remote
                    // offer did not support it or it is not enabled, so the remote offer must have
                    // been processed first to fill the RemoteSupports flags and REMB payload
                    // types. The Enabled flags read here are the ones left by the previous call.
                    if (!isOffer) {
                        if (!RemoteSupportsNackPli || !NackPliEnabled) {
                            var feedback = format.GetRelatedNackPliFeedbackAttribute();
                            if (feedback != null) {
                                format.RemoveRelatedRtcpFeedbackAttribute(feedback);
                            }
                        }

                        if (!RemoteSupportsNack || !NackEnabled) {
                            var feedback = format.GetRelatedNackFeedbackAttribute();
                            if (feedback != null) {
                                format.RemoveRelatedRtcpFeedbackAttribute(feedback);
                            }
                        }

                        if (!RemoteSupportsCcmFir || !CcmFirEnabled) {
                            var feedback = format.GetRelatedCcmFirFeedbackAttribute();
                            if (feedback != null) {
                                format.RemoveRelatedRtcpFeedbackAttribute(feedback);
                            }
                        }

                        if (!RemoteSupportsCcmLrr || !CcmLrrEnabled) {
                            var feedback = format.GetRelatedCcmLrrFeedbackAttribute();
                            if (feedback != null) {
                                format.RemoveRelatedRtcpFeedbackAttribute(feedback);
                            }
                        }

                        if (!RemoteSupportsCcmTmmbr || !CcmTmmbrEnabled) {
                            var feedback = format.GetRelatedCcmTmmbrFeedbackAttribute();
                            if (feedback != null) {
                                format.RemoveRelatedRtcpFeedbackAttribute(feedback);
                            }
                        }

                        if (!RemoteSupportsCcmTmmbn || !CcmTmmbnEnabled) {
                            var feedback = format.GetRelatedCcmTmmbnFeedbackAttribute();
                            if (feedback != null) {
                                format.RemoveRelatedRtcpFeedbackAttribute(feedback);
                            }
                        }

                        if (!RemoteSupportsRedFec || !RedFecEnabled) {
                            if (FormatIsFec(format.FormatName)) {
                                // An unsupported RED/ULPFEC format loses its whole rtpmap, not
                                // just a feedback line.
                                messageMediaDescription.RemoveMediaAttribute(format);
                            }
                        }

                        // REMB stays only on payload types the remote side listed with REMB, and
                        // only when RembEnabled. For example, remote REMB on 96 alone strips REMB
                        // from 97.
                        if (!_RemoteSupportedRembPayloadTypes.ContainsKey(format.PayloadType) || !RembEnabled) {
                            var feedback = format.GetRelatedRembFeedbackAttribute();
                            if (feedback != null) {
                                format.RemoveRelatedRtcpFeedbackAttribute(feedback);
                            }
                        }

                        if (!RemoteSupportsTransportCC || !TransportCCEnabled) {
                            var feedback = format.GetRelatedTransportCCFeedbackAttribute();
                            if (feedback != null) {
                                format.RemoveRelatedRtcpFeedbackAttribute(feedback);
                            }
                        }
                    }
                } else {
                    // Remote side: a feedback type on any single format marks it supported for the
                    // whole stream, and nothing in this class resets these flags to false.
                    if (format.GetRelatedNackFeedbackAttribute() != null) {
                        RemoteSupportsNack = true;
                    }

                    if (format.GetRelatedNackPliFeedbackAttribute() != null) {
                        RemoteSupportsNackPli = true;
                    }

                    if (format.GetRelatedCcmFirFeedbackAttribute() != null) {
                        RemoteSupportsCcmFir = true;
                    }

                    if (format.GetRelatedCcmLrrFeedbackAttribute() != null) {
                        RemoteSupportsCcmLrr = true;
                    }

                    if (format.GetRelatedCcmTmmbrFeedbackAttribute() != null) {
                        RemoteSupportsCcmTmmbr = true;
                    }

                    if (format.GetRelatedCcmTmmbnFeedbackAttribute() != null) {
                        RemoteSupportsCcmTmmbn = true;
                    }

                    if (format.GetRelatedTransportCCFeedbackAttribute() != null) {
                        RemoteSupportsTransportCC = true;
                    }

                    // Listing a RED or ULPFEC format counts as RED/FEC support.
                    if (FormatIsFec(format.FormatName)) {
                        RemoteSupportsRedFec = true;
                    }

                    // The check before Add keeps a payload type repeated across formats from
                    // throwing on a duplicate key.
                    if (!_RemoteSupportedRembPayloadTypes.ContainsKey(format.PayloadType) && format.GetRelatedRembFeedbackAttribute() != null) {
                        _RemoteSupportedRembPayloadTypes.Add(format.PayloadType, 0);
                    }
                }
            }

            // For audio these two false values stand only after a local offer. Every other call
            // recomputes them in the block below from remote support and policy.
            if (mediaStreamRequirements.StreamType == StreamType.Audio) {
                NackEnabled = false;
                RedFecEnabled = false;
            } else if (mediaStreamRequirements.StreamType == StreamType.Video) {
                // A local offer enables whatever the policies ask for, since no answer exists yet.
                // Otherwise a feature also needs remote support; for example, NackPolicy
                // Negotiated without any remote nack line leaves NackEnabled false.
                if ((isLocalDescription && isOffer)) {
                    NackEnabled = (mediaStreamRequirements.NackPolicy == NackPolicy.Negotiated);
                    NackPliEnabled = (mediaStreamRequirements.NackPliPolicy == NackPliPolicy.Negotiated);
                    CcmFirEnabled = (mediaStreamRequirements.CcmFirPolicy == CcmFirPolicy.Negotiated);
                    CcmLrrEnabled = (mediaStreamRequirements.CcmLrrPolicy == CcmLrrPolicy.Negotiated);
                    CcmTmmbrEnabled = (mediaStreamRequirements.CcmTmmbrPolicy == CcmTmmbrPolicy.Negotiated);
                    CcmTmmbnEnabled = (mediaStreamRequirements.CcmTmmbnPolicy == CcmTmmbnPolicy.Negotiated);
                    RedFecEnabled = (mediaStreamRequirements.RedFecPolicy == RedFecPolicy.Negotiated);
                } else {
                    NackEnabled = (RemoteSupportsNack && mediaStreamRequirements.NackPolicy == NackPolicy.Negotiated);
                    NackPliEnabled = (RemoteSupportsNackPli && mediaStreamRequirements.NackPliPolicy == NackPliPolicy.Negotiated);
                    CcmFirEnabled = (RemoteSupportsCcmFir && mediaStreamRequirements.CcmFirPolicy == CcmFirPolicy.Negotiated);
                    CcmLrrEnabled = (RemoteSupportsCcmLrr && mediaStreamRequirements.CcmLrrPolicy == CcmLrrPolicy.Negotiated);
                    CcmTmmbrEnabled = (RemoteSupportsCcmTmmbr && mediaStreamRequirements.CcmTmmbrPolicy == CcmTmmbrPolicy.Negotiated);
                    CcmTmmbnEnabled = (RemoteSupportsCcmTmmbn && mediaStreamRequirements.CcmTmmbnPolicy == CcmTmmbnPolicy.Negotiated);
                    RedFecEnabled = (RemoteSupportsRedFec && mediaStreamRequirements.RedFecPolicy == RedFecPolicy.Negotiated);
                }
            }
            // Transport-cc follows the same rule. The else branch repeats the feedback
            // calculations for every stream type, so for audio outside a local offer these flags
            // follow remote support and policy.
            if ((isLocalDescription && isOffer)) {
                TransportCCEnabled = mediaStreamRequirements.TransportWideCCPolicy == MediaHeaderExtensionPolicy.Negotiated;
            } else {
                NackEnabled = (RemoteSupportsNack && mediaStreamRequirements.NackPolicy == NackPolicy.Negotiated);
                NackPliEnabled = (RemoteSupportsNackPli && mediaStreamRequirements.NackPliPolicy == NackPliPolicy.Negotiated);
                CcmFirEnabled = (RemoteSupportsCcmFir && mediaStreamRequirements.CcmFirPolicy == CcmFirPolicy.Negotiated);
                CcmLrrEnabled = (RemoteSupportsCcmLrr && mediaStreamRequirements.CcmLrrPolicy == CcmLrrPolicy.Negotiated);
                CcmTmmbrEnabled = (RemoteSupportsCcmTmmbr && mediaStreamRequirements.CcmTmmbrPolicy == CcmTmmbrPolicy.Negotiated);
                CcmTmmbnEnabled = (RemoteSupportsCcmTmmbn && mediaStreamRequirements.CcmTmmbnPolicy == CcmTmmbnPolicy.Negotiated);
                RedFecEnabled = (RemoteSupportsRedFec && mediaStreamRequirements.RedFecPolicy == RedFecPolicy.Negotiated);
                TransportCCEnabled = (RemoteSupportsTransportCC && mediaStreamRequirements.TransportWideCCPolicy == MediaHeaderExtensionPolicy.Negotiated);
            }

            // No error has occurred by this point, so this returns null.
            return error;
        }

        /// <summary>
        /// Assigns rids to the encodings in place. In an answer to an initial offer, send encodings
        /// take the remote receive rids in order, and receive encodings get none here. In an
        /// initial offer, receive encodings and then send encodings get "0", "1", ... in sequence.
        /// In a renegotiation, existing rids are kept.
        /// </summary>
        private Error SetRtpStreamIds(EncodingInfo[] sendEncodings, EncodingInfo[] receiveEncodings, bool isRenegotiation, bool isOffer) {
            var usedRtpStreamIds = new List<string>();

            // If this is an answer, go in order using the values provided in the offer for the answer send encodings.
            if (!isOffer && !isRenegotiation && sendEncodings != null) {
                var rtpStreamIds = RemoteReceiveRtpStreamIds;
                if (rtpStreamIds.Length > 0) {
                    // With remote receive rids "0" and "1", three send encodings fail, while two
                    // get "0" and "1".
                    if (sendEncodings.Length > RemoteReceiveRtpStreamIds.Length) {
                        return new Error(ErrorCode.LocalDescriptionError, new Exception("Send encoding count in answer must not exceed receive encoding count in offer."));
                    }
                    for (int i = 0; i < sendEncodings.Length; i++) {
                        sendEncodings[i].RtpStreamId = rtpStreamIds[i];
                        usedRtpStreamIds.Add(sendEncodings[i].RtpStreamId);
                    }
                }
            }

            // If this is an initial offer, set stream ids sequentially.
            if (isOffer && !isRenegotiation) {
                // One counter spans both loops; for example, two receive and three send encodings
                // give receive "0", "1" and send "2", "3", "4".
                int rtpStreamIndex = 0;
                if (receiveEncodings != null) {
                    foreach (EncodingInfo receiveEncoding in receiveEncodings) {
                        receiveEncoding.RtpStreamId = GetRtpStreamId(usedRtpStreamIds, rtpStreamIndex, out rtpStreamIndex);
                    }
                }
                if (sendEncodings != null) {
                    foreach (EncodingInfo sendEncoding in sendEncodings) {
                        sendEncoding.RtpStreamId = GetRtpStreamId(usedRtpStreamIds, rtpStreamIndex, out rtpStreamIndex);
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Returns the decimal string of the first index, from rtpStreamIndex upward, that is not
        /// already in usedRtpStreamIds, and outputs the index after it. For example, starting at 1
        /// with "1" used returns "2" and outputs 3. The returned id is not added to the list.
        /// </summary>
        private string GetRtpStreamId(List<string> usedRtpStreamIds, int rtpStreamIndex, out int rtpStreamIndexPlus) {
            string rtpStreamId;
            do {
                rtpStreamId = rtpStreamIndex.ToString();
                rtpStreamIndex++;
            } while (usedRtpStreamIds.Contains(rtpStreamId));

            rtpStreamIndexPlus = rtpStreamIndex;
            return rtpStreamId;
        }

        /// <summary>
        /// Keeps receive encodings that have an rid, up to MaxReceiveEncodings when that is
        /// positive. It writes an a=rid receive line for each kept encoding and adds a receive
        /// a=simulcast line only when more than one remains.
        /// </summary>
        private Error ProcessReceiveEncodings(EncodingInfo[] receiveEncodings, Sdp.MediaDescription sdpMediaDescription, bool isOffer, MediaStreamMediaDescriptionRequirements<TFormat> mediaStreamRequirements) {
            var receiveEncodingsFiltered = new List<EncodingInfo>();
            int rtpStreamIndex = 0;
            foreach (EncodingInfo receiveEncoding in receiveEncodings) {
                // 1-based position used in the warning; it counts every encoding, including those
                // without an rid.
                rtpStreamIndex++;

                // The cap counts only kept encodings, so encodings without an rid do not use it
                // up. For example, a cap of 2 with rids on encodings 1, 3 and 4 keeps 1 and 3 and
                // warns about 4.
                if (mediaStreamRequirements.MaxReceiveEncodings > 0 && receiveEncodingsFiltered.Count == mediaStreamRequirements.MaxReceiveEncodings) {
                    _Log.Warn(String.Format("Discarding receive encoding #{0} ({1}) as it exceeds the max receive encodings limit of {2}.", rtpStreamIndex.ToString(), receiveEncoding.ToString(), mediaStreamRequirements.MaxReceiveEncodings.ToString()));
                    continue;
                }

                // Receive encodings without an RtpStreamId are left out.
                if (receiveEncoding.RtpStreamId != null) {
                    receiveEncodingsFiltered.Add(receiveEncoding);
                }
            }
            foreach (EncodingInfo receiveEncoding in receiveEncodingsFiltered) {
                if (receiveEncoding.RtpStreamId == null) {
                    // This should _not_ happen.
                    if (isOffer) {
                        return new Error(ErrorCode.LocalDescriptionError, new Exception("Receive encoding in renegotiated offer is missing RTP stream ID."));
                    } else {
                        return new Error(ErrorCode.LocalDescriptionError, new Exception("Receive encoding in answer is missing RTP stream ID."));
                    }
                }

                AddReceiverRidEncoding(receiveEncoding, sdpMediaDescription, isOffer);
            }

            if (receiveEncodingsFiltered.Count > 1) {
                AddReceiverRidSimulcast(receiveEncodingsFiltered.ToArray(), sdpMediaDescription, mediaStreamRequirements.SimulcastDraftVersion);
            }

            return null;
        }

        /// <summary>
        /// Dispatches on the send-encoding count: none writes nothing, one is handled plainly, and
        /// more than one needs a simulcast mode.
        /// </summary>
        private Error ProcessSendEncodings(EncodingInfo[] sendEncodings, Sdp.MediaDescription sdpMediaDescription, bool isOffer, MediaStreamMediaDescriptionRequirements<TFormat> mediaStreamRequirements) {

            if (sendEncodings.Length == 0) {
                // Nothing to send, so nothing to do here.
                return null;
            } else if (sendEncodings.Length == 1) {
                return ProcessSingleSendEncoding(sendEncodings[0], sdpMediaDescription, isOffer, mediaStreamRequirements);
            } else {
                return ProcessMultipleSendEncodings(sendEncodings, sdpMediaDescription, isOffer, mediaStreamRequirements);
            }
        }

        /// <summary>
        /// Writes an a=rid send line only if the encoding has an rid, then always its cname and
        /// msid SSRC lines and any restriction attributes it carries.
        /// </summary>
        private Error ProcessSingleSendEncoding(EncodingInfo sendEncoding, Sdp.MediaDescription sdpMediaDescription, bool isOffer, MediaStreamMediaDescriptionRequirements<TFormat> mediaStreamRequirements) {
            long localSynchronizationSource = sendEncoding.SynchronizationSource;
            if (sendEncoding.RtpStreamId != null) {
                AddSenderRidEncoding(sendEncoding, sdpMediaDescription, isOffer);
            }
            AddSenderSynchronizationSource(localSynchronizationSource, sdpMediaDescription, mediaStreamRequirements);
            AddSenderSynchronizationSourceEncoding(sendEncoding, sdpMediaDescription);
            return null;
        }

        private Error ProcessMultipleSendEncodings(EncodingInfo[] sendEncodings, Sdp.MediaDescription sdpMediaDescription, bool isOffer, MediaStreamMediaDescriptionRequirements<TFormat> mediaStreamRequirements) {

            var simulcastMode = mediaStreamRequirements.SimulcastMode;

            // Disabled, or any unrecognized mode, rejects multiple send encodings with a
            // LocalDescriptionError.
            if (simulcastMode == SimulcastMode.Disabled) {
                return new Error(ErrorCode.LocalDescriptionError, new Exception("Multiple send encodings were specified, but the SimulcastMode is Disabled. Choose a different SimulcastMode for the stream or reduce the number of encodings to one."));
            } else if (simulcastMode == SimulcastMode.RtpStreamId) {
                return ProcessRidSimulcast(sendEncodings, sdpMediaDescription, isOffer, mediaStreamRequirements);
            } else if (simulcastMode == SimulcastMode.SynchronizationSource) {
                return ProcessSsrcSimulcast(sendEncodings, sdpMediaDescription, isOffer, mediaStreamRequirements);
            } else {
                return new Error(ErrorCode.LocalDescriptionError, new Exception(string.Format("Multiple send encodings were specified, but the SimulcastMode '{0}' was not recognized.", simulcastMode.ToString())));
            }
        }

        /// <summary>
        /// Every send encoding needs an rid. Rid lines are added one by one, so an error part-way
        /// leaves the earlier ones in the section. No SSRC lines are written here, so the SSRCs are
        /// recorded directly in the local list.
        /// </summary>
        private Error ProcessRidSimulcast(EncodingInfo[] sendEncodings, Sdp.MediaDescription sdpMediaDescription, bool isOffer, MediaStreamMediaDescriptionRequirements<TFormat> mediaStreamRequirements) {
            // RtpStreamId based simulcast.

            // Each encoding is registered in the SDP with its RTP stream id (rid).
            foreach (EncodingInfo sendEncoding in sendEncodings) {
                if (sendEncoding.RtpStreamId == null) {
                    // This should _not_ happen.
                    if (isOffer) {
                        return new Error(ErrorCode.LocalDescriptionError, new Exception("Send encoding in renegotiated offer is missing RTP stream ID."));
                    } else {
                        return new Error(ErrorCode.LocalDescriptionError, new Exception("Send encoding in answer is missing RTP stream ID."));
                    }
                }

                AddSenderRidEncoding(sendEncoding, sdpMediaDescription, isOffer);
            }

            AddSenderRidSimulcast(sendEncodings, sdpMediaDescription, mediaStreamRequirements.SimulcastDraftVersion);

            // Keep a reference to all local synchronization sources.
            foreach (EncodingInfo sendEncoding in sendEncodings) {
                _LocalSynchronizationSources.Add(sendEncoding.SynchronizationSource);
            }

            return null;
        }

        /// <summary>
        /// Writes cname/msid lines and restriction attributes for each encoding, then one SIM
        /// ssrc-group listing the SSRCs in encoding order; for example, SSRCs 111, 222 and 333 give
        /// one group of those three.
        /// </summary>
        private Error ProcessSsrcSimulcast(EncodingInfo[] sendEncodings, Sdp.MediaDescription sdpMediaDescription, bool isOffer, MediaStreamMediaDescriptionRequirements<TFormat> mediaStreamRequirements) {
            // Synchronization Source (SSRC) based simulcast.
            long[] sendSynchronizationSources = new long[sendEncodings.Length];
            for (int i = 0; i < sendEncodings.Length; i++) {
                EncodingInfo sendEncoding = sendEncodings[i];

                // Track the assigned SSRC's in the send encodings.
                long localSynchronizationSource = sendEncoding.SynchronizationSource;
                sendSynchronizationSources[i] = localSynchronizationSource;

                AddSenderSynchronizationSource(localSynchronizationSource, sdpMediaDescription, mediaStreamRequirements);
                AddSenderSynchronizationSourceEncoding(sendEncoding, sdpMediaDescription);

            }
            AddSenderSynchronizationSourceSimulcast(sendSynchronizationSources, sdpMediaDescription);

            return null;

        }

        /// <summary>
        /// Two SSRC lines per source: cname with the canonical name, and msid with the media id and
        /// track id joined by a space, the form that remote processing splits back apart.
        /// </summary>
        private void AddSenderSynchronizationSource(long synchronizationSource, Sdp.MediaDescription sdpMediaDescription, MediaStreamMediaDescriptionRequirements<TFormat> mediaStreamRequirements) {
            string canonicalName = mediaStreamRequirements.CanonicalName;
            string localDescriptionMediaId = mediaStreamRequirements.LocalDescriptionMediaId;
            string localDescriptionTrackId = mediaStreamRequirements.LocalDescriptionTrackId;
            sdpMediaDescription.AddMediaAttribute(new Sdp.Rtp.SsrcAttribute(synchronizationSource, Sdp.Rtp.SsrcAttributeName.CName, canonicalName));
            sdpMediaDescription.AddMediaAttribute(new Sdp.Rtp.SsrcAttribute(synchronizationSource, Sdp.Rtp.SsrcAttributeName.MediaStreamId, String.Format("{0} {1}", localDescriptionMediaId, localDescriptionTrackId)));
        }

        /// <summary>
        /// Adds each of the encoding's restriction attributes to the section.
        /// </summary>
        private void AddSenderSynchronizationSourceEncoding(EncodingInfo sendEncoding, Sdp.MediaDescription sdpMediaDescription) {
            foreach (var attribute in sendEncoding.SdpSsrcRestrictionAttributes) {
                sdpMediaDescription.AddMediaAttribute(attribute);
            }
        }

        /// <summary>
        /// Groups the simulcast SSRCs under the SIM semantics.
        /// </summary>
        private void AddSenderSynchronizationSourceSimulcast(long[] synchronizationSources, Sdp.MediaDescription sdpMediaDescription) {
            sdpMediaDescription.AddMediaAttribute(new Sdp.Rtp.SsrcGroupAttribute("SIM", synchronizationSources));
        }

        private void AddSenderRidEncoding(EncodingInfo sendEncoding, Sdp.MediaDescription sdpMediaDescription, bool isOffer) {
            AddRidEncoding(sendEncoding, sdpMediaDescription, Sdp.Rtp.RidDirection.Send, isOffer);
        }

        private void AddSenderRidSimulcast(EncodingInfo[] sendEncodings, Sdp.MediaDescription sdpMediaDescription, int draftVersion) {
            AddRidSimulcast(sendEncodings, sdpMediaDescription, Sdp.Rtp.SimulcastDirection.Send, draftVersion);
        }

        private void AddReceiverRidEncoding(EncodingInfo receiveEncoding, Sdp.MediaDescription sdpMediaDescription, bool isOffer) {
            AddRidEncoding(receiveEncoding, sdpMediaDescription, Sdp.Rtp.RidDirection.Receive, isOffer);
        }

        private void AddReceiverRidSimulcast(EncodingInfo[] receiveEncodings, Sdp.MediaDescription sdpMediaDescription, int draftVersion) {
            AddRidSimulcast(receiveEncodings, sdpMediaDescription, Sdp.Rtp.SimulcastDirection.Receive, draftVersion);
        }

        private void AddRidEncoding(EncodingInfo encoding, Sdp.MediaDescription sdpMediaDescription, string direction, bool isOffer) {
            sdpMediaDescription.AddMediaAttribute(encoding.ToSdpRidAttribute(direction));
        }

        /// <summary>
        /// One simulcast stream per encoding, in encoding order, inside a single attribute for the
        /// given direction, tagged with the requested draft version.
        /// </summary>
        private void AddRidSimulcast(EncodingInfo[] encodings, Sdp.MediaDescription sdpMediaDescription, string direction, int draftVersion) {
            Sdp.Rtp.SimulcastStream[] sdpSimulcastStreams = new Sdp.Rtp.SimulcastStream[encodings.Length];
            for (int i = 0; i < encodings.Length; i++) {
                sdpSimulcastStreams[i] = encodings[i].SdpSimulcastStream;
            }
            Sdp.Rtp.SimulcastAttribute sdpSimulcastAttribute = new Sdp.Rtp.SimulcastAttribute(new Sdp.Rtp.SimulcastStreamDescription(direction, sdpSimulcastStreams));
            sdpSimulcastAttribute.DraftVersion = draftVersion;
            sdpMediaDescription.AddMediaAttribute(sdpSimulcastAttribute);
        }

        /// <summary>
        /// Turns registry entries into extmap attributes that fit the section direction. A matching
        /// direction is written as is. A recvonly section turns sendrecv entries into recvonly and
        /// drops sendonly ones, and a sendonly section does the mirror. Other mismatches, such as a
        /// sendonly entry in a sendrecv section, keep the entry's own direction.
        /// </summary>
        private Sdp.Attribute[] ObtainRtpExtMapAttributes(Rtp.HeaderExtensionRegistry registry, StreamDirection streamDirection) {
            var elements = registry.ObtainRegisteredEntries();
            var list = new List<Sdp.Attribute>();

            foreach (var element in elements) {
                Sdp.Attribute rtpExtMapAttribute = null;
                var elementDirection = element.Direction;

                if (streamDirection == elementDirection) {
                    rtpExtMapAttribute = new Sdp.Rtp.ExtMapAttribute(element.Id, element.Uri, elementDirection);
                } else {
                    if (streamDirection == StreamDirection.ReceiveOnly) {
                        if (elementDirection == StreamDirection.SendReceive) {
                            elementDirection = streamDirection;
                        } else if (elementDirection == StreamDirection.SendOnly) {
                            // A sendonly entry has no use in a recvonly section, so it is marked
                            // Unset and skipped below; the sendonly branch treats recvonly entries
                            // the same way.
                            elementDirection = StreamDirection.Unset;
                        }
                    } else if (streamDirection == StreamDirection.SendOnly) {
                        if (elementDirection == StreamDirection.SendReceive) {
                            elementDirection = streamDirection;
                        } else if (elementDirection == StreamDirection.ReceiveOnly) {
                            elementDirection = StreamDirection.Unset;
                        }
                    }

                    if (elementDirection != StreamDirection.Unset) {
                        rtpExtMapAttribute = new Sdp.Rtp.ExtMapAttribute(element.Id, element.Uri, elementDirection);
                    }
                }

                // Also drops entries whose direction is Inactive, including those that matched an
                // Inactive section.
                if (rtpExtMapAttribute != null && elementDirection != StreamDirection.Inactive) {
                    list.Add(rtpExtMapAttribute);
                }
            }

            return list.ToArray();
        }
    }
}
