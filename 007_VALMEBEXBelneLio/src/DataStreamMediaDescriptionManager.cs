/*
 * Builds and reads the SCTP-over-DTLS application section of SDP for data streams, on top of the
 * base media description manager. Creation requires DTLS parameters and chooses the legacy or
 * current transport, format and port attribute from _legacySignallingFormat. It advertises
 * SendReceive and the requirements' maximum message size. Processing rejects any direction but
 * SendReceive and any section without DTLS, then stores the peer's SCTP port and maximum message
 * size. Legacy format is switched on only by a remote offer carrying a map attribute instead of a
 * port attribute, so a later description created here mirrors that layout.
 */
namespace VALMEBEX.BelneLio {
    using Sdp;
    using Sdp.Sctp;
    using System;

    internal class DataStreamMediaDescriptionManager : MediaDescriptionManager
    {
        /// <summary>
        /// False until a remote offer uses the map attribute, and nothing here sets it back to
        /// false.
        /// </summary>
        private bool _legacySignallingFormat;
        private int _sctpPort;
        /// <summary>
        /// Holds -1 when the peer gave no size on a legacy transport, and see
        /// ProcessSdpMediaDescription for the other defaults.
        /// </summary>
        private long _maxMessageSize;

        public bool LegacySignallingFormat { get => _legacySignallingFormat; }
        public int SctpPort { get => _sctpPort; set => _sctpPort = value; }
        public long MaxMessageSize { get => _maxMessageSize; }

        public override MediaDescription CreateSdpMediaDescription(MediaDescriptionRequirements requirements, Sdp.Message sdpMessage, bool isOffer, bool renegotiation)
        {
            var mediaDescription = base.CreateSdpMediaDescription(requirements, sdpMessage, isOffer, renegotiation);

            // This check runs only after the base class has built the description, so any failure
            // in the base call surfaces first.
            if (requirements.DtlsParameters == null)
            {
                throw new Exception("Dtls is mandatory for Data Streams, but local Dtls parameters were not set prior to signalling exchange.");
            }

            // media portion:
            DataStreamMediaDescriptionRequirements dataStreamRequirements = (DataStreamMediaDescriptionRequirements)requirements;

            // The advertised port comes from the requirements, not from the _sctpPort learned from
            // the peer.
            int sctpPort = dataStreamRequirements.SctpPort;
            var media = mediaDescription.Media;
            // Legacy layout uses the DTLS/SCTP transport, the port number as format and a map
            // attribute; the current layout uses UDP/DTLS/SCTP, the association usage as format
            // and a port attribute.
            media.TransportProtocol = _legacySignallingFormat ? Sdp.Sctp.Media.DtlsSctpTransportProtocol : Sdp.Sctp.Media.UdpDtlsSctpTransportProtocol;
            media.FormatDescription = _legacySignallingFormat ? sctpPort.ToString() : Sdp.Sctp.Media.WebRtcDatachannelAssociationUsage;
            media.MediaType = MediaType.Application;

            if (_legacySignallingFormat)
            {
                mediaDescription.AddMediaAttribute(new MapAttribute(sctpPort, Sdp.Sctp.Media.WebRtcDatachannelAssociationUsage, 256));
            }
            else
            {
                mediaDescription.AddMediaAttribute(new PortAttribute(sctpPort));
            }


            var directionAttribute = DirectionAttribute.GenerateDirectionAttribute(StreamDirection.SendReceive);
            mediaDescription.AddMediaAttribute(directionAttribute);

            var maxMessageSizeAttribute = new MaxMessageSizeAttribute(dataStreamRequirements.MaxMessageSize);
            mediaDescription.AddMediaAttribute(maxMessageSizeAttribute);
            return mediaDescription;
        }

        public override Error ProcessSdpMediaDescription(MediaDescriptionRequirementsBase mediaRequirements, Sdp.Message sdpMessage, int index, bool isLocalDescription, bool isRenegotiation, bool isOffer)
        {

            Error error = base.ProcessSdpMediaDescription(mediaRequirements, sdpMessage,
                index, isLocalDescription, isRenegotiation, isOffer);

            if (error != null)
            {
                return error;
            }

            var mediaDescription = sdpMessage.MediaDescriptions[index];

            var direction = mediaDescription.StreamDirection;
            // Direction falls back from media level to session level to SendReceive; for example,
            // an unset media direction with a session-level recvonly gives a mismatch error.
            if (direction == StreamDirection.Unset)
            {
                direction = sdpMessage.GetSessionLevelDirection();
            }
            if (direction == StreamDirection.Unset)
            {
                direction = StreamDirection.SendReceive;
            }
            if (direction != StreamDirection.SendReceive)
            {
                return new Error(ErrorCode.StreamDirectionMismatch, new Exception(string.Format("Data streams only support SendReceive direction; however, remote peer supplied {0} direction.", direction.ToString())));
            }

            // UseDtls is read from the base manager after its own processing of this section.
            if (!UseDtls)
            {
                return new Error(ErrorCode.StreamEncryptionMismatch, new Exception("Data streams must use Dtls encryption; however, the remote peer does not support it."));
            }

            // A port attribute wins over a map attribute, and with neither the previously stored
            // port is kept.
            int sctpPort = _sctpPort;
            long maxMessageSize = -1;
            var sctpPortAttribute = mediaDescription.SctpPortAttribute;
            var sctpMapAttribute = mediaDescription.SctpMapAttribute;

            if (sctpPortAttribute != null)
            {
                sctpPort = sctpPortAttribute.Port;
            }
            else if (sctpMapAttribute != null)
            {
                sctpPort = sctpMapAttribute.Port;
                // Only a remote offer turns legacy format on; local descriptions and remote
                // answers leave it unchanged.
                if (!isLocalDescription && isOffer)
                {
                    _legacySignallingFormat = true;
                }
            }
            _sctpPort = sctpPort;

            var maxAttribute = mediaDescription.SctpMaxMessageSizeAttribute;
            if (maxAttribute != null)
            {
                maxMessageSize = maxAttribute.MaxMessageSize;
            }
            // For UDP or TCP DTLS/SCTP transports, a missing size becomes 64000 and zero becomes
            // Sctp.Transport.Unset. Other transports keep -1 when the size is missing and 0 when
            // it is zero.
            if (mediaDescription.Media.TransportProtocol == Sdp.Sctp.Media.UdpDtlsSctpTransportProtocol || mediaDescription.Media.TransportProtocol == Sdp.Sctp.Media.TcpDtlsSctpTransportProtocol)
            {
                if (maxMessageSize == -1)
                {
                    maxMessageSize = 64000;
                }
                else if (maxMessageSize == 0)
                {
                    maxMessageSize = Sctp.Transport.Unset;
                }
            }
            _maxMessageSize = maxMessageSize;

            // Error is always null at this point, because a base error returned earlier.
            return error;
        }
    }
}
