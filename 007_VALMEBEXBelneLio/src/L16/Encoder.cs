/*
 * Turns PCM into L16 frames no longer than PreferredFrameLength. Each input buffer is halved on a
 * stack until every piece fits, the pieces are queued in order, and each queued piece is raised as
 * its own frame. The first piece keeps the input frame's timestamp, and each later piece's
 * timestamp advances by the duration of the previous piece's data. The bitrate is pinned to the
 * format's fixed rate.
 */
namespace VALMEBEX.BelneLio.L16 {
    public class Encoder : AudioEncoder {
        internal int PreferredFrameLength { get; set; }

        ManagedConcurrentStack<DataBuffer> ReframeStack { get; set; }

        ManagedConcurrentQueue<DataBuffer> ReframeQueue { get; set; }

        public override string Label { get { return "PCM Uncompressed (L16) Encoder"; } }

        public Encoder() : this(new Format().Config) {
        }

        public Encoder(AudioConfig config) : base(new Pcm.Format(config), new L16.Format(config)) {
            PreferredFrameLength = 1000;

            ReframeStack = new ManagedConcurrentStack<DataBuffer>();
            ReframeQueue = new ManagedConcurrentQueue<DataBuffer>();

            TargetBitrate = OutputFormat.MaxBitrate;
            Bitrate = OutputFormat.MaxBitrate;
        }

        public Encoder(IAudioOutput input) : this(input.Config) {
            AddInput(input);
        }


        /// <summary>
        /// Split and Raise run before Free because the queued pieces are subsets of the held
        /// buffer.
        /// </summary>
        protected override void DoProcessFrame(AudioFrame frame, AudioBuffer inputBuffer) {
            var dataBuffer = inputBuffer.DataBuffer.Keep();
            try {
                Split(dataBuffer);
                Raise(frame);
            } finally {
                dataBuffer.Free();
            }
        }

        protected override void DoDestroy() {
        }


        /// <summary>
        /// The second half is pushed before the first so the first half pops next, which keeps the
        /// pieces queued in their original order. Example: 3840 bytes split into 1920 + 1920, each
        /// then into 960 + 960, giving four 960-byte pieces. An odd length such as 2001 gives 1000
        /// + 1001, and the 1001 piece is halved again into 500 + 501.
        /// </summary>
        void Split(DataBuffer dataBuffer) {
            ReframeStack.Push(dataBuffer);

            while (ReframeStack.TryPop(out dataBuffer)) {
                if (dataBuffer.Length > PreferredFrameLength) {
                    var halfLength = dataBuffer.Length / 2;
                    var dataBuffer1 = dataBuffer.Subset(0, halfLength);
                    var dataBuffer2 = dataBuffer.Subset(halfLength, dataBuffer.Length - halfLength);

                    dataBuffer1.LittleEndian = OutputFormat.LittleEndian;
                    dataBuffer2.LittleEndian = OutputFormat.LittleEndian;

                    ReframeStack.Push(dataBuffer2);
                    ReframeStack.Push(dataBuffer1);
                } else {
                    ReframeQueue.Enqueue(dataBuffer);
                }
            }
        }

        void Raise(AudioFrame originalFrame) {
            var timestamp = originalFrame.Timestamp;
            DataBuffer dataBuffer = null;
            while (ReframeQueue.TryDequeue(out dataBuffer)) {
                var outputAudioBuffer = new AudioBuffer(dataBuffer, OutputFormat);
                var outputAudioFrame = new AudioFrame(-1, outputAudioBuffer) { Timestamp = timestamp };

                RaiseFrame(outputAudioFrame);

                // Advances by the timestamp delta that SoundUtility derives from this piece's
                // length and the channel count.
                timestamp += SoundUtility.CalculateTimestampDeltaFromDataLength(dataBuffer.Length, Config.ChannelCount);
            }
        }
    }
}
