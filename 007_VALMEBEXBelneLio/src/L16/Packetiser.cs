/*
 * Packetizer for L16 audio built on the basic audio packetizer; it defaults to 48 kHz stereo and
 * can be wired to an input.
 */
namespace VALMEBEX.BelneLio.L16 {
    public class Packetizer : BasicAudioPacketizer {
        public Packetizer() : this(Format.DefaultConfig) {
        }

        public Packetizer(AudioConfig config) : base(new Format(config)) {
        }

        public Packetizer(IAudioOutput input) : this(input.Config) {
            AddInput(input);
        }
    }
}
