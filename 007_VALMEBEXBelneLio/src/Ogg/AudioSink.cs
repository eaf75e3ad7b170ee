namespace VALMEBEX.BelneLio.Ogg
{
    /// <summary>
    /// The Ogg audio sink.
    /// </summary>
    public class AudioSink : VALMEBEX.BelneLio.AudioSink
    {
        /// <summary>
        /// Gets the path of the sink.
        /// </summary>
        public string Path { get; private set; }

        private AudioRecorder _Recorder;

        /// <summary>
        /// The label.
        /// </summary>
        public override string Label { get { return "Ogg Audio Sink"; } }

        /// <summary>
        /// Occurs when an output file is opened.
        /// </summary>
        public event Action0 OnFileOpen;

        /// <summary>
        /// Occurs when an output file is closed.
        /// </summary>
        public event Action0 OnFileClose;

        /// <summary>
        /// Gets the path to the file that is open, or null if no file is open.
        /// </summary>
        public string OpenFilePath
        {
            get
            {
                var recorder = _Recorder;
                if (recorder == null)
                {
                    return null;
                }
                return recorder.OpenPath;
            }
        }

        /// <summary>
        /// Gets the path to the last file that was opened.
        /// </summary>
        public string LastFilePath { get;  private set; }

        /// <summary>
        /// Gets the base timestamp.
        /// </summary>
        public long BaseTimestamp { get; private set; }

        /// <summary>
        /// Gets the last written timestamp.
        /// </summary>
        public long LastTimestamp { get; private set; }

        private readonly object _Locker = new object();

        /// <summary>
        /// Creates a new instance of an Ogg audio sink.
        /// </summary>
        /// <param name="path">The local path for the file to record to.</param>
        /// <param name="format">The input format of the sink.</param>
        public AudioSink(string path, AudioFormat format)
            : base(format)
        {
            Initialize(path);
        }

        /// <summary>
        /// Creates a new instance of an Ogg audio sink.
        /// </summary>
        /// <param name="path">The local path for the file to record to.</param>
        /// <param name="input">The audio output that provides audio samples.</param>
        public AudioSink(string path, IAudioOutput input)
            : this(path, input.OutputFormat)
        {
            AddInput(input);
        }

        private void Initialize(string path)
        {
            Path = path;

            OnDisabledChange += AudioSinkOnDisabledChange;
        }

        private void AudioSinkOnDisabledChange()
        {
            if (Disabled)
            {
                lock (_Locker)
                {
                    if (_Recorder != null)
                    {
                        CloseRecorder();
                    }
                }
            }
        }

        /// <summary>
        /// Processed the specified frame.
        /// </summary>
        /// <param name="frame">The frame.</param>
        /// <param name="inputBuffer">The input buffer.</param>
        protected override void DoProcessFrame(AudioFrame frame, AudioBuffer inputBuffer)
        {
            lock (_Locker)
            {
                if (!Disabled)
                {
                    if (_Recorder == null)
                    {
                        OpenRecorder(frame);
                    }

                    if (_Recorder.Opened)
                    {
                        if (_Recorder.Write(inputBuffer, frame.Timestamp))
                        {
                            LastTimestamp = frame.Timestamp;
                        }
                    }
                    else
                    {
                        _Log.Warn("Cannot record. Recorder is not ready.");
                    }
                }
            }
        }

        /// <summary>
        /// Destroys this instance.
        /// </summary>
        protected override void DoDestroy()
        {
            lock (_Locker)
            {
                if (_Recorder != null)
                {
                    CloseRecorder();
                }
            }

            OnDisabledChange -= AudioSinkOnDisabledChange;
        }

        private void OpenRecorder(AudioFrame frame)
        {
            _Recorder = new AudioRecorder(Path, InputFormat);
            _Recorder.Open();

            LastFilePath = _Recorder.OpenPath;
            BaseTimestamp = frame.Timestamp;
            LastTimestamp = frame.Timestamp;

            var onFileOpen = OnFileOpen;
            if (onFileOpen != null)
            {
                onFileOpen();
            }
        }

        private void CloseRecorder()
        {
            _Recorder.Close();
            _Recorder = null;

            var onFileClose = OnFileClose;
            if (onFileClose != null)
            {
                onFileClose();
            }

            BaseTimestamp = -1;
            LastTimestamp = -1;
        }

        private static ILog _Log = Log.GetLogger(typeof(AudioSink));
    }
}
