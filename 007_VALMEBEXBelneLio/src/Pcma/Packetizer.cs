namespace VALMEBEX.BelneLio.Pcma
{
    /// <summary>
    /// The PCMA (G.711a) packetizer.
    /// </summary>
    public class Packetizer : BasicAudioPacketizer
    {
        /// <summary>
        /// The label.
        /// </summary>
        public override string Label { get { return "PCMA (G.711a) Packetizer"; } }

        /// <summary>
        /// Creates a new instance of a PCMA packetizer.
        /// </summary>
        public Packetizer()
            : this(G711.Format.DefaultConfig)
        {
        }

        /// <summary>
        /// Creates a new instance of a PCMA packetizer.
        /// </summary>
        /// <param name="config">The config.</param>
        public Packetizer(AudioConfig config)
            : base(new Format(config))
        {
        }

        /// <summary>
        /// Creates a new instance of a PCMA packetizer.
        /// </summary>
        /// <param name="input">The input.</param>
        public Packetizer(IAudioOutput input)
            : this(input.Config)
        {
            AddInput(input);
        }
    }
}
