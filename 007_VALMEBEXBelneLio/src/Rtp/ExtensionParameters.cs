/*
 * Holds the negotiated direction for five RTP header extensions (absolute send time, the SDES MID
 * and stream ID values, and transport-wide congestion control) together with a header extension
 * registry. Each direction is a plain get/set pair over its own field, and the constructor gives
 * every instance its own registry.
 */
namespace VALMEBEX.BelneLio.Rtp
{
    class ExtensionParameters : IExtensionParameters
    {
        /// <summary>
        /// Each of the five fields starts as Unset and stays so until its setter stores another
        /// value.
        /// </summary>
        private StreamDirection _AbsoluteSenderTimeDirection = StreamDirection.Unset;
        private StreamDirection _SdesMidDirection = StreamDirection.Unset;
        private StreamDirection _SdesRtpStreamIdDirection = StreamDirection.Unset;
        private StreamDirection _SdesRepairedRtpStreamIdDirection = StreamDirection.Unset;
        private StreamDirection _TransportWideCCDirection = StreamDirection.Unset;

        /// <summary>
        /// The setters store any value unchecked, so a later assignment simply overwrites an
        /// earlier one.
        /// </summary>
        public StreamDirection AbsoluteSenderTimeDirection
        {
            get { return _AbsoluteSenderTimeDirection; }
            set { _AbsoluteSenderTimeDirection = value; }
        }

        public StreamDirection SdesMidDirection
        {
            get { return _SdesMidDirection; }
            set { _SdesMidDirection = value; }
        }

        public StreamDirection SdesRtpStreamIdDirection
        {
            get { return _SdesRtpStreamIdDirection; }
            set { _SdesRtpStreamIdDirection = value; }
        }

        public StreamDirection SdesRepairedRtpStreamIdDirection
        {
            get { return _SdesRepairedRtpStreamIdDirection; }
            set { _SdesRepairedRtpStreamIdDirection = value; }
        }

        public StreamDirection TransportWideCCDirection
        {
            get { return _TransportWideCCDirection; }
            set { _TransportWideCCDirection = value; }
        }

        /// <summary>
        /// Filled by the constructor, so it is non-null after construction unless a caller assigns
        /// null.
        /// </summary>
        public HeaderExtensionRegistry RtpHeaderExtensionRegistry { get; set; }

        public ExtensionParameters() {
            RtpHeaderExtensionRegistry = new HeaderExtensionRegistry();
        }
    }
}
