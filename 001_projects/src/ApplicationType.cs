/*
 * Closed set of application-mode choices, each a fixed singleton whose integer
 * EncoderConfig.Application copies into the native encoder config.
 */
namespace VALMEBEX.BelneLio.Opus
{
    public sealed class ApplicationType
    {
        public int Value { get; private set; }

        private ApplicationType() { }

        private ApplicationType(int value)
        {
            Value = value;
        }

        /// <summary>
        /// Voip is what a new EncoderConfig starts with. The constructors are private, so these
        /// three are the only instances.
        /// </summary>
        private static readonly ApplicationType _Voip = new ApplicationType(2048);
        private static readonly ApplicationType _Audio = new ApplicationType(2049);
        private static readonly ApplicationType _RestrictedLowDelay = new ApplicationType(2051);

        public static ApplicationType Voip { get { return _Voip; } }
        public static ApplicationType Audio { get { return _Audio; } }
        public static ApplicationType RestrictedLowDelay { get { return _RestrictedLowDelay; } }
    }
}
