namespace VALMEBEX.BelneLio.Pcm
{
    /// <summary>
    /// The PCM depacketizer.
    /// </summary>
    public class Depacketizer : BasicAudioDepacketizer
    {
        /// <summary>
        /// Creates a new instance of a PCM depacketizer.
        /// </summary>
        /// <param name="config">The config.</param>
        public Depacketizer(AudioConfig config)
            : base(new Format(config))
        {
        }

        /// <summary>
        /// Creates a new instance of a PCM depacketizer.
        /// </summary>
        /// <param name="input">The input.</param>
        public Depacketizer(IAudioOutput input)
            : this(input.Config)
        {
            AddInput(input);
        }
    }
}
