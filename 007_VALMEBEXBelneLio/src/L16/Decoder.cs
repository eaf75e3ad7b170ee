/*
 * Turns L16 audio into PCM. Each input buffer is held, tagged with the PCM output format's byte
 * order, and passed to a reframer whose OnFrame callback raises the resulting frames downstream.
 * DoDestroy unsubscribes that callback.
 */
namespace VALMEBEX.BelneLio.L16 {
    public class Decoder : AudioDecoder {
        SoundReframerContext SoundReframerContext {get; set;}

        public override string Label { get { return "PCM Uncompressed (L16) Decoder"; } }

        public Decoder() : this(new L16.Format().Config) {
        }

        public Decoder(AudioConfig config) : base(new L16.Format(config), new Pcm.Format(config)) {
            SoundReframerContext = new SoundReframerContext(-1, config);
            SoundReframerContext.OnFrame += SoundReframerContextOnFrame;
        }

        private void SoundReframerContextOnFrame(AudioFrame audioFrame) {
            RaiseFrame(audioFrame);
        }

        public Decoder(IAudioOutput input) : this(input.Config) {
            AddInput(input);
        }


        protected override void DoProcessFrame(AudioFrame frame, AudioBuffer inputBuffer) {
            // Keep here and Free in the finally block bracket the buffer's use, so the hold is
            // released even if reframing throws.
            var dataBuffer = inputBuffer.DataBuffer.Keep();
            try {
                dataBuffer.LittleEndian = OutputFormat.LittleEndian;
                var inputAudioBuffer = new AudioBuffer(dataBuffer, OutputFormat);
                SoundReframerContext.ProcessFrame(frame, inputAudioBuffer);
            } finally {
                dataBuffer.Free();
            }
        }

        protected override void DoDestroy() {
            SoundReframerContext.OnFrame -= SoundReframerContextOnFrame;
        }
    }
}
