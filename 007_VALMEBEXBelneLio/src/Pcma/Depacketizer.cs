namespace VALMEBEX.BelneLio.Pcma
{
    /// <summary>
    /// The PCMA (G.711a) depacketizer.
    /// </summary>
    public class Depacketizer : BasicAudioDepacketizer
    {
        /// <summary>
        /// The label.
        /// </summary>
        public override string Label { get { return "PCMA (G.711a) Depacketizer"; } }

        /// <summary>
        /// Creates a new instance of a PCMA depacketizer.
        /// </summary>
        public Depacketizer()
            : this(G711.Format.DefaultConfig)
        {
        }

        /// <summary>
        /// Creates a new instance of a PCMA depacketizer.
        /// </summary>
        /// <param name="config">The config.</param>
        public Depacketizer(AudioConfig config)
            : base(new Format(config))
        {
        }

        /// <summary>
        /// Creates a new instance of a PCMA depacketizer.
        /// </summary>
        /// <param name="input">The input.</param>
        public Depacketizer(IAudioOutput input)
            : this(input.Config)
        {
            AddInput(input);
        }
    }
}
