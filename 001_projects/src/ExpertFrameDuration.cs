/*
 * Closed set of frame-duration choices, each a fixed singleton whose integer
 * EncoderConfig.ExpertFrameDuration copies into the native encoder config. The constructors are
 * private, so these eight are the only instances.
 */
namespace VALMEBEX.BelneLio.Opus
{
    public sealed class ExpertFrameDuration
    {
        public int Value { get; private set; }

        private ExpertFrameDuration() { }

        private ExpertFrameDuration(int value)
        {
            Value = value;
        }

        /// <summary>
        /// Argument is the default chosen by the EncoderConfig constructor.
        /// </summary>
        private static readonly ExpertFrameDuration _Argument = new ExpertFrameDuration(5000);
        private static readonly ExpertFrameDuration _Size2_5ms = new ExpertFrameDuration(5001);
        private static readonly ExpertFrameDuration _Size5ms = new ExpertFrameDuration(5002);
        private static readonly ExpertFrameDuration _Size10ms = new ExpertFrameDuration(5003);
        private static readonly ExpertFrameDuration _Size20ms = new ExpertFrameDuration(5004);
        private static readonly ExpertFrameDuration _Size40ms = new ExpertFrameDuration(5005);
        private static readonly ExpertFrameDuration _Size60ms = new ExpertFrameDuration(5006);
        /// <summary>
        /// Values are passed through unchanged. Nothing here orders or validates them, so the gap
        /// before Variable's value has no effect in this code.
        /// </summary>
        private static readonly ExpertFrameDuration _Variable = new ExpertFrameDuration(5010);

        public static ExpertFrameDuration Argument { get { return _Argument; } }
        public static ExpertFrameDuration Size2_5ms { get { return _Size2_5ms; } }
        public static ExpertFrameDuration Size5ms { get { return _Size5ms; } }
        public static ExpertFrameDuration Size10ms { get { return _Size10ms; } }
        public static ExpertFrameDuration Size20ms { get { return _Size20ms; } }
        public static ExpertFrameDuration Size40ms { get { return _Size40ms; } }
        public static ExpertFrameDuration Size60ms { get { return _Size60ms; } }
        public static ExpertFrameDuration Variable { get { return _Variable; } }
    }
}
