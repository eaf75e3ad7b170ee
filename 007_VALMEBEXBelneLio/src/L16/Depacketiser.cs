/*
 * Depacketizer for L16 audio built on the basic audio depacketizer; it defaults to 48 kHz stereo
 * and can be wired to an input.
 */
namespace VALMEBEX.BelneLio.L16 {
    public class Depacketizer : BasicAudioDepacketizer {
        public Depacketizer() : this(Format.DefaultConfig) {
        }

        public Depacketizer(AudioConfig config) : base(new Format(config)) {
        }

        public Depacketizer(IAudioOutput input) : this(input.Config) {
            AddInput(input);
        }
    }
}
