namespace VALMEBEX.BelneLio
{
    /// <summary>
    /// Synchronizes audio output with other audio outputs.
    /// </summary>
    public class AudioSynchronizer : AudioPipe, ISynchronizer
    {
        /// <summary>
        /// Every public property below reads or writes this queue, so the synchronizer keeps no
        /// timing state of its own.
        /// </summary>
        private readonly AudioSynchronizeQueue _Queue;

        public override string Label
        {
            get
            {
                return "Audio Synchronizer";
            }
        }

        /// <summary>
        /// The maximum delay, in frame intervals, that is acceptable for pushing out data during synchronization before 
        /// throwing an error. Should be approximately three times the maximum jitter.
        /// </summary>
        public int MaxDelay
        {
            get { return _Queue.MaxDelay; }
            set { _Queue.MaxDelay = value; }
        }

        /// <summary>
        /// The maximum number of bytes that can backup during synchronization before throwing an error.
        /// </summary>
        public long MaxData
        {
            get { return _Queue.MaxData; }
            set { _Queue.MaxData = value; }
        }

        /// <summary>
        /// Gets the count of items in the queue.
        /// </summary>
        public int QueueCount
        {
            get { return _Queue.Count; }
        }

        /// <summary>
        /// The system timestamp for the head of the queue.
        /// </summary>
        public long HeadSystemTimestamp
        {
            get { return _Queue.HeadSystemTimestamp; }
        }

        /// <summary>
        /// Whether the synchronizer has been activated or not.
        /// </summary>
        public bool Active
        {
            get { return _Queue.Active; }
        }

        /// <summary>
        /// Whether the synchronizer is the master synchronizer or not.
        /// </summary>
        public bool Master
        {
            get { return _Queue.Master; }
        }

        /// <summary>
        /// The slave synchronizers.
        /// </summary>
        public ISynchronizer[] Slaves
        {
            get { return _Queue.Slaves; }
        }

        /// <summary>
        /// The system timestamp of the master's latest synchronized frame.
        /// </summary>
        public long MasterSystemTimestamp
        {
            get { return _Queue.MasterSystemTimestamp; }
            set { _Queue.MasterSystemTimestamp = value; }
        }

        /// <summary>
        /// Input and output formats are each given their own Clone() of the argument rather than
        /// the caller's instance.
        /// </summary>
        public AudioSynchronizer(AudioFormat format)
            : base(format.Clone(), format.Clone())
        {
            // Frames go downstream through the RaiseFrame callback handed to the queue, not from
            // DoProcessFrame, so the queue decides when each frame goes out.
            _Queue = new AudioSynchronizeQueue(RaiseFrame);
        }

        public void Activate(bool master, ISynchronizer[] slaves)
        {
            _Queue.Activate(master, slaves);
        }

        protected override void DoProcessFrame(AudioFrame frame, AudioBuffer inputBuffer)
        {
            // The pipeline delay is computed from this buffer's format on every frame, so the
            // queue gets it with each frame rather than a value fixed at construction.
            _Queue.ProcessFrame(frame, GetPipelineSystemDelay(inputBuffer.Format));
        }

        protected override void DoDestroy()
        {
            // Break out of a blocking point in the processing by destroying the queue.
            _Queue.Destroy();
        }
    }
}
