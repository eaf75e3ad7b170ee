/*
 * Builds and reads the SDP media section for one stream. Outgoing, it turns negotiation
 * requirements into attributes; incoming, it turns a local or remote section back into ICE, DTLS,
 * SDES and bundle state. CreateSdpMediaDescription writes ICE credentials, the mid, address and
 * port, candidates, a fingerprint with a setup role, and generated crypto lines.
 * ProcessSdpMediaDescription first rejects disabled sections, then decides whether the section is
 * bundled. A bundled section has its per-section transport state cleared; any other section goes
 * through ICE checks, fallback candidates, profile upgrade, and encryption, DTLS-role and ICE-role
 * negotiation. Results live in private-setter properties and the two crypto arrays, which the key
 * and salt getters read afterwards.
 */
using VALMEBEX.BelneLio.Sdp;
using VALMEBEX.BelneLio.Sdp.Ice;
using VALMEBEX.BelneLio.Sdp.Rtp;
using VALMEBEX.BelneLio.Sdp.Sctp;
using VALMEBEX.BelneLio.Ice;
using System;
using System.Collections.Generic;
using System.Linq;

namespace VALMEBEX.BelneLio
{
    /// <summary>
    /// Per-stream negotiation state. Every property below is written only by the methods of this
    /// class, so callers see whatever the most recent create or process call left behind.
    /// </summary>
    internal abstract class MediaDescriptionManager : MediaDescriptionManagerBase
    {
        /// <summary>
        /// Backing field for LogContext. It stays null until first read or until UpdateLogContext
        /// replaces it.
        /// </summary>
        private LogContext _logContext;
        /// <summary>
        /// Crypto lines this side offers or answers with. They are generated in
        /// CreateSdpMediaDescription or when a remote section is processed, or taken from a
        /// processed local section. Bundling resets them to null.
        /// </summary>
        private CryptoAttribute[] _LocalCryptoAttributes;
        /// <summary>
        /// Crypto lines read from the remote section. Processing a remote section with none gives
        /// an empty array rather than null, while bundling resets them to null.
        /// </summary>
        private CryptoAttribute[] _RemoteCryptoAttributes;

        /// <summary>
        /// Created lazily so that the stream identifier available at first use is stamped into the
        /// context.
        /// </summary>
        protected internal LogContext LogContext
        {
            get
            {
                if (_logContext == null)
                {
                    _logContext = new LogContext() { MediaDescriptionManagerId = this.MediaStreamIdentifier };
                }
                return _logContext;
            }
        }

        /// <summary>
        /// Replaces the log context with a clone of the given one, so later changes here don't
        /// touch the caller's object. A null argument yields a fresh context. In both cases this
        /// stream's identifier is written in afterwards.
        /// </summary>
        internal void UpdateLogContext(LogContext context)
        {
            if (context != null)
            {
                _logContext = context.Clone();
            }
            else
            {
                _logContext = new LogContext();
            }
            _logContext.MediaDescriptionManagerId = this.MediaStreamIdentifier;
        }

        #region Public
        /// <summary>
        /// True when this stream's own transports should run ICE. It is set to true by a local
        /// offer that carries ICE credentials, set by VerifyIceSetup from the policy and
        /// credentials, and cleared when the section is bundled.
        /// </summary>
        public bool EnableIceForInternalTransports { get; private set; }
        /// <summary>
        /// Fallback remote RTP candidate built from the connection address and port when the remote
        /// side does not do ICE.
        /// </summary>
        public VALMEBEX.BelneLio.Ice.Candidate PrimaryRemoteCandidateFromMLine { get; private set; }
        /// <summary>
        /// Fallback remote RTCP candidate, built from an rtcp attribute or derived from the RTP
        /// port when ICE is not in use.
        /// </summary>
        public VALMEBEX.BelneLio.Ice.Candidate SecondaryRemoteCandidateFromMLine { get; private set; }
        /// <summary>
        /// Set only when a non-renegotiation offer is processed: Controlling for a local offer,
        /// Controlled for a remote offer. Answers leave it as it was.
        /// </summary>
        public IceRole IceRole { get; private set; }
        public IceParameters LocalIceParameters { get; private set; }
        public IceParameters RemoteIceParameters { get; private set; }
        public bool Disabled { get; private set; }
        /// <summary>
        /// Chosen SRTP mode. With DTLS this is Aes128Strong, otherwise the first remote crypto mode
        /// also allowed locally, and Null when encryption is off or nothing matches.
        /// </summary>
        public EncryptionMode EncryptionMode { get; private set; }
        public bool Bundled { get; private set; }
        public bool UseDtls { get; private set; }
        public DtlsParameters RemoteDtlsParameters { get; private set; }
        public bool UseSdes { get; private set; }

        /// <summary>
        /// Returns the first crypto attribute in array order whose suite is one of the two
        /// AES-CM-128 suites, taken from the local or the remote array. Null-cipher suites are
        /// skipped. Null is returned when the array is unset or holds no AES suite, and the four
        /// key and salt getters below pass that null on.
        /// </summary>
        private CryptoAttribute ObtainFirstAes128CryptoAttribute(bool local)
        {
            var cryptoAttributes = local ? _LocalCryptoAttributes : _RemoteCryptoAttributes;
            if (cryptoAttributes == null)
            {
                return null;
            }
            foreach (var cryptoAttribute in cryptoAttributes)
            {
                if (cryptoAttribute.CryptoSuite == CryptoSuite.AesCM128HmacSha180 ||
                    cryptoAttribute.CryptoSuite == CryptoSuite.AesCm128HmacSha132)
                {
                    return cryptoAttribute;
                }
            }
            return null;
        }
        public DataBuffer LocalCryptoKey
        {
            get
            {
                var cryptoAttribute = ObtainFirstAes128CryptoAttribute(true);
                if (cryptoAttribute != null)
                {
                    return cryptoAttribute.GetKey();
                }
                return null;
            }
        }
        public DataBuffer RemoteCryptoKey
        {
            get
            {
                var cryptoAttribute = ObtainFirstAes128CryptoAttribute(false);
                if (cryptoAttribute != null)
                {
                    return cryptoAttribute.GetKey();
                }
                return null;
            }
        }
        public DataBuffer LocalCryptoSalt
        {
            get
            {
                var cryptoAttribute = ObtainFirstAes128CryptoAttribute(true);
                if (cryptoAttribute != null)
                {
                    return cryptoAttribute.GetSalt();
                }
                return null;
            }
        }
        public DataBuffer RemoteCryptoSalt
        {
            get
            {
                var cryptoAttribute = ObtainFirstAes128CryptoAttribute(false);
                if (cryptoAttribute != null)
                {
                    return cryptoAttribute.GetSalt();
                }
                return null;
            }
        }
        #endregion

        #region Internal

        /// <summary>
        /// Picks a media stream id that does not reuse the plain type name once that type is
        /// present. The count of existing sections of the requested type decides the suffix: zero
        /// gives the bare type string, and n gives the string plus n+1. For example, with two audio
        /// sections already in the message, an audio request returns the audio string followed by
        /// 3, skipping 2. Sections of other media types are not counted. A stream type outside
        /// audio, video and application throws.
        /// </summary>
        internal static string ObtainNewMid(VALMEBEX.BelneLio.Sdp.Message sdpMessage, StreamType streamType)
        {
            var dataCount = 0;
            var videoCount = 0;
            var audioCount = 0;
            foreach (var md in sdpMessage.MediaDescriptions)
            {
                var mediaType = md.Media.MediaType;
                if (mediaType == CommonConstants.ObtainAudioString())
                {
                    audioCount++;
                    continue;
                }
                if (mediaType == CommonConstants.ObtainDataString())
                {
                    dataCount++;
                    continue;
                }
                if (mediaType == CommonConstants.ObtainVideoString())
                {
                    videoCount++;
                    continue;
                }
            }
            if (streamType == StreamType.Audio)
            {
                return audioCount == 0 ? CommonConstants.ObtainAudioString() : CommonConstants.ObtainAudioString() + (audioCount + 1);
            }
            if (streamType == StreamType.Video)
            {
                return videoCount == 0 ? CommonConstants.ObtainVideoString() : CommonConstants.ObtainVideoString() + (videoCount + 1);
            }
            if (streamType == StreamType.Application)
            {
                return dataCount == 0 ? CommonConstants.ObtainDataString() : CommonConstants.ObtainDataString() + (dataCount + 1);
            }
            throw new Exception(string.Format("Unsupported stream type {0}.", streamType.ToString()));
        }

        /// <summary>
        /// Builds a fresh media section for the local description from the requirements. Along the
        /// way it records Disabled, UseDtls, UseSdes and, for SDES, the local crypto attributes, so
        /// that a later ProcessSdpMediaDescription on the same manager can compare against them.
        /// The sdpMessage is used only to count existing sections when no mid is given.
        /// </summary>
        public virtual MediaDescription CreateSdpMediaDescription(MediaDescriptionRequirements requirements, VALMEBEX.BelneLio.Sdp.Message sdpMessage, bool isOffer, bool renegotiation)
        {

            var mediaDescription = new MediaDescription(new VALMEBEX.BelneLio.Sdp.Media());

            bool useIce = requirements.UseIce;
            // ICE credentials go on the media level. Only an offer switches on ICE for internal
            // transports here; for an answer that flag is decided later in VerifyIceSetup.
            if (useIce)
            {
                mediaDescription.AddMediaAttribute(new UfragAttribute(requirements.LocalIceParameters.UsernameFragment));
                mediaDescription.AddMediaAttribute(new PasswordAttribute(requirements.LocalIceParameters.Password));
                if (isOffer)
                {
                    EnableIceForInternalTransports = true;
                }
            }

            // With no mid in the requirements, one is generated from the sections already in
            // sdpMessage, so the result depends on what that message holds at this moment.
            if (requirements.MediaStreamIdentifier == null)
            {
                var mid = new MediaStreamIdAttribute(ObtainNewMid(sdpMessage, requirements.StreamType));
                mediaDescription.AddMediaAttribute(mid);
            }
            else
            {
                var mid = new MediaStreamIdAttribute(requirements.MediaStreamIdentifier);
                mediaDescription.AddMediaAttribute(mid);
            }

            // Set transport address
            var likelyTransportAddress = requirements.LikelyTransportAddress;
            string ipAddress = likelyTransportAddress.IPAddress;
            int port = likelyTransportAddress.Port;
            mediaDescription.ConnectionData = new ConnectionData(ipAddress);
            // A disabled stream advertises port 0 but still keeps the connection address. The
            // Disabled property mirrors the requirement.
            mediaDescription.Media.TransportPort = requirements.Disabled ? 0 : port;
            Disabled = requirements.Disabled;

            // Every candidate is marked as dispatched even when ICE is off and no candidate line
            // is written.
            foreach (var candidate in requirements.IceCandidates)
            {
                candidate.Dispatched = true;
                if (useIce)
                {
                    mediaDescription.AddMediaAttribute(candidate.SdpCandidateAttribute);
                }
            }

            // The flags start from the requirements and are then narrowed. A disabled encryption
            // policy clears both flags and forces the Null mode, and a disabled SDES policy clears
            // SDES alone. The DTLS block below can clear UseDtls again when no DTLS parameters
            // were supplied.
            UseDtls = requirements.UseDtls;
            UseSdes = requirements.UseSdes;
            if (requirements.EncryptionPolicy == EncryptionPolicy.Disabled)
            {
                UseDtls = false;
                UseSdes = false;
                this.EncryptionMode = EncryptionMode.Null;
            }
            if (requirements.SdesPolicy == SdesPolicy.Disabled)
            {
                UseSdes = false;
            }
            if (UseDtls)
            {
                DtlsParameters dtlsParameters = requirements.DtlsParameters;
                if (dtlsParameters != null)
                {
                    UseDtls = true;
                    DtlsFingerprint fingerprint = dtlsParameters.Fingerprint;
                    // A DTLS stream cannot be described without a fingerprint, so this throws
                    // instead of emitting a section the peer could not verify.
                    if (fingerprint == null)
                    {
                        throw new Exception(string.Format("Cannot create SDP media description for local stream {0}: stream is setup to use DTLS but the DTLS fingerprint has not been set in local DTLS parameters.", requirements.StreamId));
                    }
                    var attribute = new FingerprintAttribute(fingerprint.Algorithm, fingerprint.Value);
                    mediaDescription.AddMediaAttribute(attribute);
                    // The setup value maps from the local DTLS role: Auto becomes actpass, Client
                    // becomes active, and Server becomes passive. A renegotiation offer always
                    // uses actpass whatever the stored role, so the role can be negotiated again.
                    if (dtlsParameters.Role == DtlsRole.Auto || (isOffer && renegotiation))
                    {
                        mediaDescription.AddMediaAttribute(new SetupAttribute(Setup.ActPass));
                    }
                    else if (dtlsParameters.Role == DtlsRole.Client)
                    {
                        mediaDescription.AddMediaAttribute(new SetupAttribute(Setup.Active));
                    }
                    else if (dtlsParameters.Role == DtlsRole.Server)
                    {
                        mediaDescription.AddMediaAttribute(new SetupAttribute(Setup.Passive));
                    }
                }
                else
                {
                    UseDtls = false;
                }
            }

            // Set crypto attributes
            if (UseSdes && requirements.EncryptionModes != null)
            {
                _LocalCryptoAttributes = GenerateCryptoAttributes(requirements.EncryptionModes);
                foreach (var cryptoAttribute in _LocalCryptoAttributes)
                {
                    mediaDescription.AddMediaAttribute(cryptoAttribute);
                }
            }
            return mediaDescription;
        }
        /// <summary>
        /// Applies the local ICE policy to whether the section carries both a ufrag and a password.
        /// Required without both throws, with a message that depends on whether the local or the
        /// remote side lacks them. Negotiated returns whether both are present and logs the
        /// outcome. Any other policy returns false. The result is also stored in
        /// EnableIceForInternalTransports. The exceptions are caught by the non-bundled processor
        /// and become an IncompatibleIceSetup error.
        /// </summary>
        private bool VerifyIceSetup(MediaDescriptionRequirements requirements, UfragAttribute username, PasswordAttribute password, bool local)
        {
            var localPolicy = requirements.IcePolicy;
            bool hasSetup = password != null && username != null;
            bool peerSupportsIce = false;
            if (localPolicy == IcePolicy.Required)
            {
                if (!hasSetup)
                {
                    if (local)
                    {
                        throw new Exception(string.Format("Local IcePolicy is set to Required, but the ice username and password have been removed from the local description effectively disabling support for ICE for stream {0} of type {1}.", requirements.StreamId, requirements.StreamType.ToString()));
                    }
                    else
                    {
                        throw new Exception(string.Format("Local IcePolicy is set to Required, but the remote client does not support ICE for stream {0} of type {1}.",
                            requirements.StreamId, requirements.StreamType.ToString()));
                    }
                }
                peerSupportsIce = true;
            }
            else if (localPolicy == IcePolicy.Negotiated)
            {
                if (!hasSetup)
                {
                    if (local)
                    {
                        Log.Debug(LogContext, string.Format("Local client does not support ICE for stream {0} of type {1} because ice-password and username have been removed from description. Ice will be disabled for this stream.",
                                requirements.StreamId, requirements.StreamType.ToString()));
                    }
                    else
                    {
                        Log.Debug(LogContext, string.Format("Remote client does not support ICE for stream {0} of type {1}. Ice will be disabled for this stream.",
                            requirements.StreamId, requirements.StreamType.ToString()));
                    }
                    peerSupportsIce = false;
                }
                else
                {
                    if (!local)
                    {
                        Log.Debug(LogContext, string.Format("Remote client supports ICE for stream {0} of type {1}. Ice will be enabled for this stream.",
                            requirements.StreamId, requirements.StreamType.ToString()));
                    }
                    peerSupportsIce = true;
                }
            }
            else
            {
                peerSupportsIce = false;
            }
            this.EnableIceForInternalTransports = peerSupportsIce;
            return peerSupportsIce;
        }
        /// <summary>
        /// Processes a section that is not bundled and returns null on success or an Error
        /// describing why negotiation fails. The steps run in order: ICE verification and fallback
        /// candidates, fingerprint, setup and crypto lookup with session-level fallback, profile
        /// upgrade, and then, outside renegotiation, the encryption policy, DTLS and ICE roles,
        /// crypto matching and ICE parameters. It mutates sdpMediaDescription's transport protocol
        /// in place.
        /// </summary>
        private Error ProcessSdpMediaDescriptionsForNonBundledMediaSections(
            bool isLocalDescription,
            VALMEBEX.BelneLio.Sdp.Message sdpMessage,
            MediaDescription sdpMediaDescription,
            MediaDescriptionRequirements requirements,
            UfragAttribute iceUfragAttribute,
            PasswordAttribute icePasswordAttribute,
            bool isRenegotiation,
            bool isOffer
            )
        {
            try
            {
                // ICE
                if (isLocalDescription)
                {
                    // For the local description only the policy check matters, and a Required
                    // policy without credentials throws. No candidates are derived.
                    VerifyIceSetup(requirements, iceUfragAttribute, icePasswordAttribute, true);
                }
                else
                {
                    // When the remote side does not do ICE, its m-line address and ports serve as
                    // the only candidates. These are built as UDP candidates of unknown type.
                    if (!VerifyIceSetup(requirements, iceUfragAttribute, icePasswordAttribute, false))
                    {
                        int port = sdpMediaDescription.Media.TransportPort;
                        string connectionAddress = null;
                        // The media-level c= line wins over the session-level one. If neither
                        // exists, no primary candidate is made.
                        if (sdpMediaDescription.ConnectionData != null)
                        {
                            connectionAddress = sdpMediaDescription.ConnectionData.ConnectionAddress;
                        }
                        else if (sdpMessage.ConnectionData != null)
                        {
                            connectionAddress = sdpMessage.ConnectionData.ConnectionAddress;
                        }
                        if (connectionAddress != null)
                        {
                            var foundation = VALMEBEX.BelneLio.Ice.Candidate.GenerateLocalCandidateFoundation(CandidateType.Unknown, connectionAddress, null, ProtocolType.Unknown);
                            PrimaryRemoteCandidateFromMLine = new VALMEBEX.BelneLio.Ice.Candidate(null, foundation, ProtocolType.Udp, connectionAddress, port, CandidateType.Unknown, LogContext);
                        }

                        // An explicit rtcp attribute gives the RTCP candidate, but only when it
                        // differs from the RTP address or port. If both match, RTCP shares the
                        // primary candidate and no secondary is set.
                        if (sdpMediaDescription.RtcpAttribute != null)
                        {
                            string rtcpConnectionAddress = sdpMediaDescription.RtcpAttribute.ConnectionAddress;
                            int rtcpPort = sdpMediaDescription.RtcpAttribute.Port;
                            if (connectionAddress != rtcpConnectionAddress || port != rtcpPort)
                            {
                                var foundation = VALMEBEX.BelneLio.Ice.Candidate.GenerateLocalCandidateFoundation(CandidateType.Unknown, rtcpConnectionAddress, null, ProtocolType.Unknown);
                                SecondaryRemoteCandidateFromMLine = new VALMEBEX.BelneLio.Ice.Candidate(null, foundation, ProtocolType.Udp, rtcpConnectionAddress, rtcpPort, CandidateType.Unknown, LogContext);
                            }
                        }
                        else
                        {
                            // Without an rtcp attribute the RTCP port is derived from the RTP
                            // port. Port 9 stays 9, ports 1024 to 65534 map to port+1 (5004 gives
                            // 5005), and port 0 gives 0. Anything else throws, which includes
                            // 65535, where +1 would leave the 16-bit range, and the well-known
                            // ports 1 to 1023 other than 9.
                            int rtcpPort = 0;
                            if (port == 9)
                            {
                                rtcpPort = 9;
                            }
                            else if ((port > 1023) && (port < 65535))
                            {
                                rtcpPort = port + 1;
                            }
                            else if (port != 0)
                            {
                                throw new Exception("SDP description contains invalid port assignment for the default primary (RTP) candidate. Cannot identify the port for the default candidate for the secondary (RTCP) component.");
                            }
                            var foundation = VALMEBEX.BelneLio.Ice.Candidate.GenerateLocalCandidateFoundation(CandidateType.Unknown, connectionAddress, null, ProtocolType.Unknown);
                            SecondaryRemoteCandidateFromMLine = new VALMEBEX.BelneLio.Ice.Candidate(null, foundation, ProtocolType.Udp, connectionAddress, rtcpPort, CandidateType.Unknown, LogContext);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                return new Error(ErrorCode.IncompatibleIceSetup, e);
            }

            // fingerprint attribute
            FingerprintAttribute sdpFingerprintAttribute = sdpMediaDescription.FingerprintAttribute;
            if (sdpFingerprintAttribute == null)
            {
                sdpFingerprintAttribute = sdpMessage.GetSessionLevelFingerprintAttribute();
            }

            // setup attribute
            SetupAttribute sdpSetupAttribute = sdpMediaDescription.SetupAttribute;
            if (sdpSetupAttribute == null)
            {
                sdpSetupAttribute = sdpMessage.GetSessionLevelSetupAttribute();
            }

            // crypto attributes
            CryptoAttribute[] sdpCryptoAttributes = sdpMediaDescription.CryptoAttributes;
            if (sdpCryptoAttributes == null)
            {
                sdpCryptoAttributes = sdpMessage.GetSessionLevelCryptoAttributes();
            }

            // Any fingerprint or non-empty crypto list means the section is treated as encrypted.
            // A plain profile is rewritten to its secure counterpart: for data the DTLS/SCTP
            // protocol, for RTP AVPF to SAVPF and AVP to SAVP. Other unencrypted RTP profiles are
            // left unchanged.
            if ((sdpFingerprintAttribute != null) || ((sdpCryptoAttributes != null) && (sdpCryptoAttributes.Length != 0)))
            {
                string sdpProtocol = sdpMediaDescription.Media.TransportProtocol;
                if (requirements.StreamType == StreamType.Application)
                {
                    if (!VALMEBEX.BelneLio.Sdp.Sctp.Media.SupportsEncryption(sdpProtocol))
                    {
                        sdpMediaDescription.Media.TransportProtocol = VALMEBEX.BelneLio.Sdp.Sctp.Media.DtlsSctpTransportProtocol;
                    }
                }
                else if (!VALMEBEX.BelneLio.Sdp.Rtp.Media.SupportsEncryption(sdpProtocol))
                {
                    if (sdpMediaDescription.Media.TransportProtocol == VALMEBEX.BelneLio.Sdp.Rtp.Media.RtpAvpfTransportProtocol)
                    {
                        sdpMediaDescription.Media.TransportProtocol = VALMEBEX.BelneLio.Sdp.Rtp.Media.RtpSavpfTransportProtocol;
                    }
                    else if (sdpMediaDescription.Media.TransportProtocol == VALMEBEX.BelneLio.Sdp.Rtp.Media.RtpAvpTransportProtocol)
                    {
                        sdpMediaDescription.Media.TransportProtocol = VALMEBEX.BelneLio.Sdp.Rtp.Media.RtpSavpTransportProtocol;
                    }
                }
            }

            // Renegotiation stops after the steps above. Encryption, DTLS role, ICE role, crypto
            // attributes and ICE parameters keep their values from the first negotiation.
            if (!isRenegotiation)
            {
                // encryption
                string sdpProtocol = sdpMediaDescription.Media.TransportProtocol;
                // Because of the rewrite above, a section with a fingerprint or crypto lines
                // already reports as encrypted here.
                bool sdpEncrypted = requirements.StreamType == StreamType.Application ?
                    VALMEBEX.BelneLio.Sdp.Sctp.Media.SupportsEncryption(sdpProtocol) : VALMEBEX.BelneLio.Sdp.Rtp.Media.SupportsEncryption(sdpProtocol);
                // The policy is checked against remote sections only. Negotiated falls back to no
                // encryption by clearing DTLS and setting the Null mode. Required returns a
                // StreamEncryptionMismatch error when the remote profile is unencrypted.
                if (!isLocalDescription && requirements.EncryptionPolicy != EncryptionPolicy.Disabled)
                {
                    if (requirements.EncryptionPolicy == EncryptionPolicy.Negotiated)
                    {
                        if (!sdpEncrypted)
                        {
                            Log.Debug(LogContext, string.Format("Remote peer does not support encryption for stream {0}. Disabling encryption support locally.", requirements.StreamId));
                            UseDtls = false;
                            this.EncryptionMode = EncryptionMode.Null;
                        }
                    }
                    else if (requirements.EncryptionPolicy == EncryptionPolicy.Required)
                    {
                        if (!sdpEncrypted)
                        {
                            Log.Debug(LogContext, string.Format("Remote peer does not support encryption for stream {0}. Local policy is set to Require. Cannot proceed.", requirements.StreamId));
                            return new Error(ErrorCode.StreamEncryptionMismatch, new Exception(string.Format("Remote peer does not support encryption for stream {0}. Local policy is set to Require.Cannot proceed.", requirements.StreamId)));
                        }
                    }
                }

                // DTLS stays on only if a fingerprint was found. An answering endpoint whose own
                // local description dropped it gets a LocalDescriptionError, because the answer
                // would switch off DTLS after the offer agreed to it.
                bool usingDtlsBeforeVerification = UseDtls;
                UseDtls = (sdpFingerprintAttribute != null) && UseDtls;

                if ((UseDtls != usingDtlsBeforeVerification) && !isOffer && isLocalDescription)
                {
                    return new Error(ErrorCode.LocalDescriptionError,
                        new Exception("The endpoint in answering mode attempted to modify encryption algorithm in the local session description."));
                }

                // ICE
                if (isOffer)
                {
                    if (isLocalDescription)
                    {
                        IceRole = IceRole.Controlling;
                    }
                    else
                    {
                        IceRole = IceRole.Controlled;
                    }
                }

                // A local section's crypto lines become the local set as they stand, possibly
                // null. The setup value is then checked against the offer and answer rules: an
                // offer must use actpass, and an answer must use active or passive. An answer also
                // may not pick the value that matches the role already stored for the remote side.
                if (isLocalDescription)
                {
                    _LocalCryptoAttributes = sdpCryptoAttributes;
                    if (sdpSetupAttribute != null)
                    {
                        if (isOffer && (sdpSetupAttribute.Setup != Setup.ActPass))
                        {
                            return new Error(ErrorCode.LocalDescriptionError,
                                new Exception("The endpoint that is the offerer MUST use the setup attribute value of setup:actpass"));
                        }
                        else if (!isOffer && (sdpSetupAttribute.Setup == Setup.ActPass))
                        {
                            return new Error(ErrorCode.LocalDescriptionError,
                                new Exception("The endpoint that is the answerer MUST use either a setup attribute value of setup:active or setup:passive"));
                        }
                        else if (!isOffer &&
                            ((sdpSetupAttribute.Setup == Setup.Passive && RemoteDtlsParameters.Role == DtlsRole.Server) ||
                            (sdpSetupAttribute.Setup == Setup.Active && RemoteDtlsParameters.Role == DtlsRole.Client)))
                        {
                            return new Error(ErrorCode.LocalDescriptionError,
                                new Exception("The endpoint that is the answerer attempted to modify local Dtls role that has already been negotiated with the offerer"));
                        }
                    }
                }
                else
                {
                    // For a remote section the local set is generated only if none exists yet, so
                    // crypto lines written by CreateSdpMediaDescription are kept.
                    _RemoteCryptoAttributes = sdpCryptoAttributes;
                    if (_RemoteCryptoAttributes == null)
                    {
                        _RemoteCryptoAttributes = new CryptoAttribute[0];
                    }
                    if (_LocalCryptoAttributes == null)
                    {
                        _LocalCryptoAttributes = GenerateCryptoAttributes(requirements.EncryptionModes);
                    }
                    // Each remote crypto suite maps to an encryption mode in remote order, and
                    // suites not listed add nothing. Duplicates are kept, so two identical suites
                    // give the same mode twice.
                    var commonEncryptionModes = new List<EncryptionMode>();
                    foreach (var sdpCryptoAttribute in _RemoteCryptoAttributes)
                    {
                        if (sdpCryptoAttribute.CryptoSuite == CryptoSuite.AesCM128HmacSha180)
                        {
                            commonEncryptionModes.Add(EncryptionMode.Aes128Strong);
                        }
                        else if (sdpCryptoAttribute.CryptoSuite == CryptoSuite.AesCm128HmacSha132)
                        {
                            commonEncryptionModes.Add(EncryptionMode.Aes128Weak);
                        }
                        else if (sdpCryptoAttribute.CryptoSuite == CryptoSuite.NullHmacSha180)
                        {
                            commonEncryptionModes.Add(EncryptionMode.NullStrong);
                        }
                        else if (sdpCryptoAttribute.CryptoSuite == CryptoSuite.NullHmacSha132)
                        {
                            commonEncryptionModes.Add(EncryptionMode.NullWeak);
                        }
                        foreach (var localCryptoAttribute in _LocalCryptoAttributes)
                        {
                            if (ReferenceEquals(sdpCryptoAttribute, localCryptoAttribute))
                            {
                                localCryptoAttribute.Tag = sdpCryptoAttribute.Tag;
                            }
                        }
                    }
                    // The remote setup value gives the role the remote side asked for: active
                    // means it is the client, passive means it is the server. Actpass or a missing
                    // attribute leaves Auto.
                    var negotiatedDtlsRole = DtlsRole.Auto;
                    if (sdpSetupAttribute != null)
                    {
                        if (sdpSetupAttribute.Setup == Setup.Active)
                        {
                            negotiatedDtlsRole = DtlsRole.Client;
                        }
                        else if (sdpSetupAttribute.Setup == Setup.Passive)
                        {
                            negotiatedDtlsRole = DtlsRole.Server;
                        }
                    }
                    var encryptionModes = new List<EncryptionMode>();
                    if (requirements.EncryptionPolicy != EncryptionPolicy.Disabled)
                    {
                        // With DTLS, the local parameters negotiate the final role from the remote
                        // request, and a single remote fingerprint from the fingerprint attribute
                        // is stored with that role. Without DTLS and with no crypto lines, Null is
                        // the only candidate mode.
                        if (UseDtls)
                        {
                            negotiatedDtlsRole = requirements.DtlsParameters.Negotiate(negotiatedDtlsRole);
                            DtlsFingerprint[] remoteDtlsFingerprints = { new DtlsFingerprint(sdpFingerprintAttribute.HashFunction, sdpFingerprintAttribute.Fingerprint) };
                            RemoteDtlsParameters = new DtlsParameters(negotiatedDtlsRole, remoteDtlsFingerprints);
                        }
                        else if (commonEncryptionModes.Count == 0)
                        {
                            commonEncryptionModes.Add(EncryptionMode.Null);
                        }
                        // Keeps each candidate mode that also appears in the local requirements,
                        // in remote order. For example, remote suites 32-bit then 80-bit AES with
                        // local modes [Aes128Strong] give [Aes128Strong]. If nothing survives, or
                        // the policy is Disabled, the list becomes [Null].
                        foreach (var commonEncryptionMode in commonEncryptionModes)
                        {
                            foreach (var requirementsEncryptionMode in requirements.EncryptionModes)
                            {
                                if (commonEncryptionMode == requirementsEncryptionMode)
                                {
                                    encryptionModes.Add(commonEncryptionMode);
                                    break;
                                }
                            }
                        }
                    }
                    if (encryptionModes.Count == 0)
                    {
                        encryptionModes.Add(EncryptionMode.Null);
                    }
                    // DTLS takes precedence over SDES and fixes the mode to Aes128Strong.
                    // Otherwise the first agreed mode is used.
                    this.EncryptionMode = UseDtls ? EncryptionMode.Aes128Strong : encryptionModes[0];
                }

                // A missing ufrag becomes an empty string while a missing password stays null.
                // Both are stored as local or remote ICE parameters depending on which description
                // is being processed.
                string remoteIceUsernameFragment = string.Empty;
                string remoteIcePassword = null;
                if (iceUfragAttribute != null)
                {
                    remoteIceUsernameFragment = iceUfragAttribute.Ufrag;
                }
                if (icePasswordAttribute != null)
                {
                    remoteIcePassword = icePasswordAttribute.Password;
                }
                if (isLocalDescription)
                {
                    LocalIceParameters = new IceParameters(remoteIceUsernameFragment, remoteIcePassword);
                }
                else
                {
                    RemoteIceParameters = new IceParameters(remoteIceUsernameFragment, remoteIcePassword);
                }
            }
            return null;
        }

        /// <summary>
        /// A bundled section does not keep transport state of its own, so ICE, fallback candidates,
        /// crypto attributes and ICE parameters are all cleared. UseDtls, UseSdes, EncryptionMode
        /// and IceRole are left as they were. It always succeeds.
        /// </summary>
        private Error ProcessSdpMediaDescriptionsForBundledMediaSections()
        {
            EnableIceForInternalTransports = false;
            PrimaryRemoteCandidateFromMLine = null;
            SecondaryRemoteCandidateFromMLine = null;
            _RemoteCryptoAttributes = null;
            _LocalCryptoAttributes = null;
            LocalIceParameters = null;
            RemoteIceParameters = null;
            return null;
        }

        /// <summary>
        /// Entry point for one section of a local or remote description, chosen by index. It
        /// returns null on success, a StreamDisabled error for rejected sections, or the error from
        /// the bundled or non-bundled step. The base class call stores the requirements before any
        /// state here is reset from them.
        /// </summary>
        public override Error ProcessSdpMediaDescription(MediaDescriptionRequirementsBase mediaRequirements, VALMEBEX.BelneLio.Sdp.Message sdpMessage, int index, bool isLocalDescription, bool isRenegotiation, bool isOffer)
        {
            MediaDescriptionRequirements requirements = (MediaDescriptionRequirements)mediaRequirements;
            MediaDescription sdpMediaDescription = sdpMessage.MediaDescriptions[(index)];
            // A section counts as rejected when its port is 0 and it is not bundle-only, or when
            // the requirements already mark it disabled. A port-0 section that is inactive at
            // session or media level is not rejected and is processed further. A rejection also
            // marks the requirements disabled, which later calls see.
            if ((sdpMediaDescription.Media.TransportPort == 0 && !sdpMediaDescription.BundleOnly) || requirements.Disabled)
            {
                StreamDirection sessionLevelDirection = sdpMessage.GetSessionLevelDirection();
                StreamDirection mediaLevelDirection = sdpMediaDescription.StreamDirection;
                if (requirements.Disabled || (sessionLevelDirection != StreamDirection.Inactive && mediaLevelDirection != StreamDirection.Inactive))
                {
                    requirements.Disabled = true;
                    return new Error(ErrorCode.StreamDisabled, new Exception(string.Format("{0} peer rejected session offer.", isLocalDescription ? "Local" : "Remote")));
                }
            }

            // store the requirements
            base.ProcessSdpMediaDescription(mediaRequirements, sdpMessage, index, isLocalDescription, isRenegotiation, isOffer);
            // Each call restarts from the requirement flags and local ICE parameters, so values
            // narrowed by an earlier call do not carry over.
            UseDtls = requirements.UseDtls;
            UseSdes = requirements.UseSdes;
            LocalIceParameters = requirements.LocalIceParameters;

            // ICE username and password are at the media or session levels
            UfragAttribute iceUfragAttribute = sdpMediaDescription.IceUfragAttribute;
            if (iceUfragAttribute == null)
            {
                iceUfragAttribute = sdpMessage.GetSessionLevelIceUfragAttribute();
            }
            PasswordAttribute icePasswordAttribute = sdpMediaDescription.IcePasswordAttribute;
            if (icePasswordAttribute == null)
            {
                icePasswordAttribute = sdpMessage.GetSessionLevelIcePasswordAttribute();
            }

            // A bundle-only section is bundled unless the bundle policy is disabled. Otherwise the
            // bundle groups are searched for this section's mid, and the first mid of a group is
            // the primary transport, which stays unbundled. A later mid is bundled under
            // MaxBundle, and under MaxCompatibility for every case except processing our own
            // offer. For example, with group [audio, video] and MaxCompatibility, video in a local
            // offer stays separate, while in a remote offer it is bundled.
            Bundled = sdpMediaDescription.BundleOnly && requirements.BundlePolicy != BundlePolicy.Disabled;
            var foundPrimary = false;
            if (!Bundled && sdpMessage.BundleGroups != null)
            {
                for (int i = 0; i < sdpMessage.BundleGroups.Length && !Bundled && !foundPrimary; i++)
                {
                    string[] mids = sdpMessage.BundleGroups[i].Mids;
                    for (int j = 0; j < mids.Length && !Bundled && !foundPrimary; j++)
                    {
                        var mediaStreamIdentifierAttribute = sdpMediaDescription.GetMediaStreamIdentifierAttribute();
                        if (mids[j] == mediaStreamIdentifierAttribute.IdentificationTag)
                        {
                            // found the media type in the bundle
                            if (j == 0)
                            {
                                // found the primary transport
                                foundPrimary = true;
                            }
                            else
                            {
                                // found a secondary transport, should we bundle it with the primary?
                                Bundled = requirements.BundlePolicy == BundlePolicy.MaxBundle ||
                                    (requirements.BundlePolicy == BundlePolicy.MaxCompatibility && !(isOffer && isLocalDescription));
                            }
                        }
                    }
                }
            }
            if (Bundled)
            {
                return ProcessSdpMediaDescriptionsForBundledMediaSections();
            }
            return ProcessSdpMediaDescriptionsForNonBundledMediaSections(
                isLocalDescription,
                sdpMessage,
                sdpMediaDescription,
                requirements,
                iceUfragAttribute,
                icePasswordAttribute,
                isRenegotiation,
                isOffer
                );
        }
        #endregion

        /// <summary>
        /// Generates one crypto attribute for each AES or null-cipher SRTP mode in the given order
        /// and skips all others, including Null. Tags are numbered from 1 among the attributes
        /// actually added, so [Null, Aes128Strong, Aes128Weak] yields tags 1 and 2. Each attribute
        /// gets a fresh random key, and a salt cut to the 14 bytes that the AES-CM-128 suites use.
        /// A null array is not handled before the loop.
        /// </summary>
        internal static CryptoAttribute[] GenerateCryptoAttributes(EncryptionMode[] encryptionModes)
        {
            var cryptoAttributes = new List<CryptoAttribute>();
            foreach (var encryptionMode in encryptionModes)
            {
                if (encryptionMode == EncryptionMode.Aes128Strong ||
                    encryptionMode == EncryptionMode.Aes128Weak ||
                    encryptionMode == EncryptionMode.NullStrong ||
                    encryptionMode == EncryptionMode.NullWeak)
                {
                    byte[] key = BitAssistant.GetHexBytes(Utility.GenerateId());
                    byte[] salt = BitAssistant.SubArray(BitAssistant.GetHexBytes(Utility.GenerateId()), 0, 14);
                    string cryptoSuite = CryptoSuite.GetCryptoSuite(encryptionMode);
                    cryptoAttributes.Add(new CryptoAttribute(cryptoAttributes.Count + 1, cryptoSuite).SetKeySalt(key, salt));
                }
            }
            return cryptoAttributes.ToArray();
        }
    }
}
