/*
 * Carries settings for five header extensions: transport-wide CC, absolute sender time, SDES MID,
 * RTP stream id and repaired RTP stream id. Each extension has a policy and a direction, alongside
 * one overall stream direction. Every policy starts as Disabled and the overall direction starts
 * as Unset.
 */
namespace VALMEBEX.BelneLio.Rtp
{
    class HeaderExtensionRegistryArgs
    {
        private StreamDirection _streamDirection = StreamDirection.Unset;
        public StreamDirection StreamDirection { get { return _streamDirection; } set { _streamDirection = value; } }

        private MediaHeaderExtensionPolicy _TransportWideCCPolicy = MediaHeaderExtensionPolicy.Disabled;
        public MediaHeaderExtensionPolicy TransportWideCCPolicy { get { return _TransportWideCCPolicy; } set{ _TransportWideCCPolicy = value; } }
        /// <summary>
        /// The per-extension direction properties have no initializer, so they start at the enum's
        /// default value rather than at Unset.
        /// </summary>
        public StreamDirection TransportWideCCDirection { get; set; }

        private MediaHeaderExtensionPolicy _AbsoluteSenderTimePolicy = MediaHeaderExtensionPolicy.Disabled;
        public MediaHeaderExtensionPolicy AbsoluteSenderTimePolicy { get { return _AbsoluteSenderTimePolicy; } set { _AbsoluteSenderTimePolicy = value; } }
        public StreamDirection AbsoluteSenderTimeDirection { get; set; }

        private MediaHeaderExtensionPolicy _SdesMidPolicy = MediaHeaderExtensionPolicy.Disabled;
        public MediaHeaderExtensionPolicy SdesMidPolicy { get { return _SdesMidPolicy; } set { _SdesMidPolicy = value; } }
        public StreamDirection SdesMidDirection { get; set; }

        private MediaHeaderExtensionPolicy _SdesRtpStreamIdPolicy = MediaHeaderExtensionPolicy.Disabled;
        public MediaHeaderExtensionPolicy SdesRtpStreamIdPolicy { get { return _SdesRtpStreamIdPolicy; } set { _SdesRtpStreamIdPolicy = value; } }
        public StreamDirection SdesRtpStreamIdDirection { get; set; }


        private MediaHeaderExtensionPolicy _SdesRepairedRtpStreamIdPolicy = MediaHeaderExtensionPolicy.Disabled;
        public MediaHeaderExtensionPolicy SdesRepairedRtpStreamIdPolicy { get { return _SdesRepairedRtpStreamIdPolicy; } set { _SdesRepairedRtpStreamIdPolicy = value; } }
        public StreamDirection SdesRepairedRtpStreamIdDirection { get; set; }
    }
}
