/*
 * Closed set of temporal layering modes, following the same pattern as the other mode classes. The
 * private constructors allow only the four static instances, with Value 0 to 3 in declaration
 * order. EncoderConfig.TemporalLayerMode writes that Value to the native config.
 */
namespace VALMEBEX.BelneLio.Vpx
{
    public sealed class TemporalLayerMode
    {
        private static readonly TemporalLayerMode _NoLayering = new TemporalLayerMode(0);
        private static readonly TemporalLayerMode _Bypass = new TemporalLayerMode(1);
        private static readonly TemporalLayerMode _Mode0101 = new TemporalLayerMode(2);
        private static readonly TemporalLayerMode _Mode0212 = new TemporalLayerMode(3);
        
        public int Value { get; private set; }

        private TemporalLayerMode()
        {
        }

        private TemporalLayerMode(int value)
        {
            Value = value;
        }

        public static TemporalLayerMode NoLayering
        {
            get => _NoLayering;
        }

        public static TemporalLayerMode Bypass
        {
            get => _Bypass;
        }

        public static TemporalLayerMode Mode0101
        {
            get => _Mode0101;
        }

        public static TemporalLayerMode Mode0212
        {
            get => _Mode0212;
        }
    }
}
