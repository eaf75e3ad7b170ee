namespace VALMEBEX.BelneLio.Pcmu
{
    /// <summary>
    /// The PCMU (G.711u) packetizer.
    /// </summary>
    public class Packetizer : BasicAudioPacketizer
    {
        /// <summary>
        /// The label.
        /// </summary>
        public override string Label { get { return "PCMU (G.711u) Packetizer"; } }

        /// <summary>
        /// Creates a new instance of a PCMU packetizer.
        /// </summary>
        public Packetizer()
            : this(G711.Format.DefaultConfig)
        {
        }

        /// <summary>
        /// Creates a new instance of a PCMU packetizer.
        /// </summary>
        /// <param name="config">The config.</param>
        public Packetizer(AudioConfig config)
            : base(new Format(config))
        {
        }

        /// <summary>
        /// Creates a new instance of a PCMU packetizer.
        /// </summary>
        /// <param name="input">The input.</param>
        public Packetizer(IAudioOutput input)
            : this(input.Config)
        {
            AddInput(input);
        }
    }
}
