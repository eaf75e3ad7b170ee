/*
 * Closed set of signal-type choices, each a singleton whose integer EncoderConfig.Signal copies
 * into the native config. Auto reuses the shared OpusAuto sentinel, and Voice is EncoderConfig's
 * default.
 */
namespace VALMEBEX.BelneLio.Opus
{
    public sealed class Signal
    {
        public int Value { get; private set; }

        private Signal() { }

        private Signal(int value)
        {
            Value = value;
        }

        private static readonly Signal _Auto = new Signal(OpusAuto.Value);
        private static readonly Signal _Voice = new Signal(3001);
        private static readonly Signal _Music = new Signal(3002);

        public static Signal Auto { get { return _Auto; } }
        public static Signal Voice { get { return _Voice; } }
        public static Signal Music { get { return _Music; } }
    }
}
