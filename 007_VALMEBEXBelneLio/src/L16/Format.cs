/*
 * Describes L16 audio with a fixed bitrate in kbps: clock rate times channels times 2 bytes per
 * sample times 8 bits, divided by 1000, so the minimum and maximum bitrate are equal. With the
 * default 48000 Hz stereo config that is 48000*2*2*8/1000 = 1536.
 */
namespace VALMEBEX.BelneLio.L16 {
    public class Format : AudioFormat {
        const int _BitsPerByte = 8;
        const int _BitsPerKilobit = 1000;

        public static int DefaultClockRate { get { return 48000; } }

        public static int DefaultChannelCount { get { return 2; } }

        public static AudioConfig DefaultConfig { get { return new AudioConfig(Format.DefaultClockRate, Format.DefaultChannelCount); } }

        public override int MinBitrate { get { return FixedBitrate; } }

        public override int MaxBitrate { get { return FixedBitrate; } }

        int FixedBitrate { get { return Config.ClockRate * Config.ChannelCount * 2 * _BitsPerByte / _BitsPerKilobit; } }

        public Format() : this(DefaultConfig) {
        }

        public Format(AudioConfig config) : this(config.ClockRate, config.ChannelCount) {
        }

        public Format(int clockRate, int channelCount) : base(AudioFormat.L16Name, clockRate, channelCount) {
            IsFixedBitrate = true;
        }
    }
}
