namespace VALMEBEX.BelneLio.Pcmu
{
    /// <summary>
    /// The PCMU (G.711u) decoder.
    /// </summary>
    public class Decoder : AudioDecoder
    {
        /// <summary>
        /// Gets the label of the decoder.
        /// </summary>
        public override string Label { get { return "PCMU (G.711u) Decoder"; } }


        private static IDataBufferPool _DataBufferPool = DataBufferPool.GetTracer(typeof(Decoder));

        /// <summary>
        /// Creates a new instance of a PCMU decoder.
        /// </summary>
        public Decoder()
            : this(new Format().Config)
        {
        }

        /// <summary>
        /// Creates a new instance of a PCMU decoder from the specificed config.
        /// </summary>
        /// <param name="config">The config.</param>
        public Decoder(AudioConfig config)
            : base(new Format(config), new Pcm.Format(config))
        {
        }

        /// <summary>
        /// Creates a new instance of a PCMU decoder.
        /// </summary>
        /// <param name="input">The input.</param>
        public Decoder(IAudioOutput input)
            : this(input.Config)
        {
            AddInput(input);
        }

        /// <summary>
        /// Process the specified frame.
        /// </summary>
        /// <param name="frame">The frame.</param>
        /// <param name="inputBuffer">The input buffer.</param>
        protected override void DoProcessFrame(AudioFrame frame, AudioBuffer inputBuffer)
        {
            AudioBuffer outputBuffer = null;
            try
            {
                outputBuffer = Decode(inputBuffer);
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

        private AudioBuffer Decode(AudioBuffer inputBuffer)
        {
            var inputDataBuffer = inputBuffer.DataBuffer;

            // PCMU is exactly 1:2 compression.
            var dataBuffer = _DataBufferPool.Take(inputDataBuffer.Length * 2, OutputFormat.LittleEndian);
            var outputByteCount = 0;
            var inputByteCount = 0;

            while (outputByteCount < inputDataBuffer.Length)
            {
                dataBuffer.Write16(Codec.Decompress(inputDataBuffer.Read8(outputByteCount)), inputByteCount);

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
