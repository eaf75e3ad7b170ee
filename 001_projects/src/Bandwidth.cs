/*
 * Closed set of bandwidth choices, each a fixed singleton whose integer EncoderConfig writes into
 * the native config's MaxBandwidth or Bandwidth field.
 */
namespace VALMEBEX.BelneLio.Opus
{
    public sealed class Bandwidth
    {
        public int Value { get; private set; }

        private Bandwidth() { }

        private Bandwidth(int value)
        {
            Value = value;
        }

        /// <summary>
        /// Auto takes the shared OpusAuto sentinel, the same value EncoderConfig.Auto returns and
        /// Signal.Auto uses.
        /// </summary>
        private static readonly Bandwidth _Auto = new Bandwidth(OpusAuto.Value);
        private static readonly Bandwidth _NarrowBand = new Bandwidth(1101);
        private static readonly Bandwidth _MediumBand = new Bandwidth(1102);
        private static readonly Bandwidth _WideBand = new Bandwidth(1103);
        private static readonly Bandwidth _SuperWideBand = new Bandwidth(1104);
        /// <summary>
        /// FullBand is the default for both MaxBandwidth and Bandwidth in a new EncoderConfig. The
        /// constructors are private, so these six are the only instances.
        /// </summary>
        private static readonly Bandwidth _FullBand = new Bandwidth(1105);

        public static Bandwidth Auto { get { return _Auto; } }
        public static Bandwidth NarrowBand { get { return _NarrowBand; } }
        public static Bandwidth MediumBand { get { return _MediumBand; } }
        public static Bandwidth WideBand { get { return _WideBand; } }
        public static Bandwidth SuperWideBand { get { return _SuperWideBand; } }
        public static Bandwidth FullBand { get { return _FullBand; } }
    }
}
