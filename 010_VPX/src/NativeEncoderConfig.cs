/*
 * Holds the libvpx encoder settings as public mutable fields, with real-time defaults, and makes
 * independent copies of them. DeepCopy first copies every field with MemberwiseClone. It then
 * replaces each of the six array fields with its own clone, so a copy and the original can be
 * changed separately.
 */
namespace VALMEBEX.BelneLio.Vpx
{
    /// <summary>
    /// The libvpx encoder settings (the fields of vpx_codec_enc_cfg and the CPU speed control),
    /// with defaults for real-time communication.
    /// </summary>
    public class NativeEncoderConfig
    {
        // layer limits of vpx_encoder.h
        internal const int MaxSpatialLayers = 5;
        internal const int MaxTemporalLayers = 5;
        internal const int MaxTemporalPeriodicity = 16;
        internal const int MaxLayers = 12;

        public int BitDepth = 8;
        public int InputBitDepth = 8;
        public int LagInFrames = 0;
        public int Threads = 1;
        public int DropFrameThreshold = 0;
        public int ResizeAllowed = 0;
        public int ScaledWidth = 0;
        public int ScaledHeight = 0;
        public int ResizeUpThreshold = 60;
        public int ResizeDownThreshold = 30;
        public int MinQuantizer = 2;
        public int MaxQuantizer = 56;
        public int UndershootPercentage = 100;
        public int OvershootPercentage = 15;
        public int Profile = 0;
        public int ErrorResilient = 0;
        public int TimebaseNumerator = 1;
        public int TimebaseDenominator = 90000;
        public int Usage = 0;
        public int EndUsage = 1;                    // VPX_CBR
        public int BufferSize = 1000;               // ms
        public int BufferInitialSize = 500;         // ms
        public int BufferOptimalSize = 600;         // ms
        public int Cpu = -6;
        public int KeyframeMode = 1;                // VPX_KF_AUTO
        public int KeyframeMinDistance = 0;
        public int KeyframeMaxDistance = 3000;
        public int SpatialLayers = 1;
        /// <summary>
        /// Each layer array starts at its limit's length, filled with zeros. A caller may replace
        /// it with another array or with null, and DeepCopy keeps either as it is.
        /// </summary>
        public int[] SpatialEnableAutoAltRef = new int[MaxSpatialLayers];
        public int[] SpatialTargetBitrate = new int[MaxSpatialLayers];
        public int TemporalLayers = 1;
        public int TemporalLayerMode = 0;
        public int TemporalPeriodicity = 0;
        public int[] TemporalTargetBitrate = new int[MaxTemporalLayers];
        public int[] TemporalRateDecimator = new int[MaxTemporalLayers];
        public int[] TemporalPattern = new int[MaxTemporalPeriodicity];
        public int[] LayerTargetBitrate = new int[MaxLayers];

        public NativeEncoderConfig DeepCopy()
        {
            // MemberwiseClone copies the int fields by value, but the copy's array fields still
            // point at the original's arrays. Without the steps below, setting a bitrate in the
            // copy would change the original too.
            var copy = (NativeEncoderConfig)MemberwiseClone();
            copy.SpatialEnableAutoAltRef = Copy(SpatialEnableAutoAltRef);
            copy.SpatialTargetBitrate = Copy(SpatialTargetBitrate);
            copy.TemporalTargetBitrate = Copy(TemporalTargetBitrate);
            copy.TemporalRateDecimator = Copy(TemporalRateDecimator);
            copy.TemporalPattern = Copy(TemporalPattern);
            copy.LayerTargetBitrate = Copy(LayerTargetBitrate);
            return copy;
        }

        private static int[] Copy(int[] values)
        {
            // A null array stays null. For an int array, Clone gives a new array of the same
            // length with every element copied, so no elements are shared.
            return values == null ? null : (int[])values.Clone();
        }
    }
}
