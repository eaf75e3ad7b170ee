/*
 * Defines the DTMF audio format: one channel, a clock rate that defaults to 8000 Hz, marked as
 * fixed-bitrate and injected.
 */
namespace VALMEBEX.BelneLio.Dtmf
{
    public class Format : AudioFormat
    {
        public static int DefaultClockRate
        {
            get { return 8000; }
        }

        public Format() : this(DefaultClockRate)
        {
        }

        public Format(int clockRate) : base(AudioFormat.DtmfName, clockRate, 1)
        {
            IsFixedBitrate = true;
            IsInjected = true;
        }
    }
}
