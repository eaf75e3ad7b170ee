namespace VALMEBEX.BelneLio.Pcm
{
    /// <summary>
    /// The PCM packetizer.
    /// </summary>
    public class Packetizer : BasicAudioPacketizer
    {
        /// <summary>
        /// Creates a new instance of a PCM packetizer.
        /// </summary>
        /// <param name="config">The config.</param>
        public Packetizer(AudioConfig config)
            : base(new Format(config))
        {
        }

        /// <summary>
        /// Creates a new instance of a PCM packetizer.
        /// </summary>
        /// <param name="input">The input.</param>
        public Packetizer(IAudioOutput input)
            : this(input.Config)
        {
            AddInput(input);
        }
    }
}
