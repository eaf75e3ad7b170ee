/*
 * Holds libopus encoder settings as raw integers. SetEncoderConfig sends them to opus_encoder_ctl
 * in a fixed order, and Native's constructor reads Application from a fresh instance when creating
 * the encoder.
 */
namespace VALMEBEX.BelneLio.Opus
{
    /// <summary>
    /// The libopus encoder settings, as passed to opus_encoder_ctl.
    /// </summary>
    public class NativeEncoderConfig
    {
        public int Application = 2048;              // OPUS_APPLICATION_VOIP
        public int ForceChannels = OpusAuto.Value;
        public int MaxBandwidth = 1105;             // OPUS_BANDWIDTH_FULLBAND
        public int Bandwidth = 1105;                // OPUS_BANDWIDTH_FULLBAND
        public int Dtx = 0;
        public int Complexity = 10;
        public int ForwardErrorCorrection = 0;
        public int PacketLossPercent = 0;
        public int IsVbr = 1;
        public int UseConstrainedVBR = 1;
        public int Signal = 3001;                   // OPUS_SIGNAL_VOICE
        public int ExpertFrameDuration = 5000;      // OPUS_FRAMESIZE_ARG
        public int IsPredictionDisabled = 0;

        /// <summary>
        /// MemberwiseClone yields an independent copy because every field is an int.
        /// </summary>
        public NativeEncoderConfig DeepCopy()
        {
            return (NativeEncoderConfig)MemberwiseClone();
        }
    }
}
