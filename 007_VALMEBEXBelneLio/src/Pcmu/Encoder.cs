namespace VALMEBEX.BelneLio.Pcmu
{
    /// <summary>
    /// The PCMU (G.711u) encoder.
    /// </summary>
    public class Encoder : AudioEncoder
    {
        /// <summary>
        /// Gets the label of the encoder.
        /// </summary>
        public override string Label { get { return "PCMU (G.711u) Encoder"; } }

        private static IDataBufferPool _DataBufferPool = DataBufferPool.GetTracer(typeof(Encoder));

        /// <summary>
        /// Creates a new instance of a PCMU encoder.
        /// </summary>
        public Encoder()
            : this(new Format().Config)
        {
        }

        /// <summary>
        /// Creates a new instance of a PCMU encoder.
        /// </summary>
        /// <param name="config">The config.</param>
        public Encoder(AudioConfig config)
            : base(new Pcm.Format(config), new Format(config))
        {
            TargetBitrate = OutputFormat.MaxBitrate;
            Bitrate = OutputFormat.MaxBitrate;
        }

        /// <summary>
        /// Creates a new instance of a PCMU encoder.
        /// </summary>
        /// <param name="input">The input.</param>
        public Encoder(IAudioOutput input)
            : this(input.Config)
        {
            AddInput(input);
        }

        /// <summary>
        /// Processes the specified input frame.
        /// </summary>
        /// <param name="frame">The frame.</param>
        /// <param name="inputBuffer">The input buffer.</param>
        protected override void DoProcessFrame(AudioFrame frame, AudioBuffer inputBuffer)
        {
            AudioBuffer outputBuffer = null;
            try
            {
                outputBuffer = Encode(inputBuffer);
                if (outputBuffer != null)
                {
                    frame.AddBuffer(outputBuffer);
                    RaiseFrame(frame);
                }
            }
            finally
            {
                if (outputBuffer != null)
                {
                    outputBuffer.Free();
                }
            }
        }

        private AudioBuffer Encode(AudioBuffer inputBuffer)
        {
            var inputDataBuffer = inputBuffer.DataBuffer;

            // PCMU is exactly 1:2 compression.
            var dataBuffer = _DataBufferPool.Take(inputDataBuffer.Length / 2, OutputFormat.LittleEndian);
            var outputByteCount = 0;
            var inputByteCount = 0;

            while (outputByteCount < dataBuffer.Length)
            {
                dataBuffer.Write8(Codec.Compress(inputDataBuffer.Read16(inputByteCount)), outputByteCount);

                outputByteCount++;
                inputByteCount += 2;
            }

            return new AudioBuffer(dataBuffer, OutputFormat);
        }

        /// <summary>
        /// Destroys this instance.
        /// </summary>
        protected override void DoDestroy()
        {
        }
    }
}
