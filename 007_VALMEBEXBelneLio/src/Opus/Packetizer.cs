namespace VALMEBEX.BelneLio.Opus
{
    /// <summary>
    /// An Opus to packet packetizer that facilitates creating RTP packets.
    /// </summary>
    public class Packetizer : BasicAudioPacketizer
    {
        /// <summary>
        /// The label.
        /// </summary>
        public override string Label { get { return "Opus Packetizer"; } }

        /// <summary>
        /// Creates a new instance of an Opus packetizer.
        /// </summary>
        public Packetizer()
            : this(Format.DefaultConfig)
        {
        }

        /// <summary>
        /// Creates a new instance of an Opus packetizer from the specified configuation (clock rate and audio channel number).
        /// </summary>
        /// <param name="config">The configuration, i.e., clock rate and channel number.</param>
        public Packetizer(AudioConfig config)
            : base(new Format(config), new Format(Format.DefaultClockRate, Format.DefaultChannelCount))
        {
        }

        /// <summary>
        /// Creates a new instance of an Opus packetizer from an audio output object recevied from an upstream component.
        /// </summary>
        /// <param name="input">The input.</param>
        public Packetizer(IAudioOutput input)
            : this(input.Config)
        {
            AddInput(input);
        }
    }
}
