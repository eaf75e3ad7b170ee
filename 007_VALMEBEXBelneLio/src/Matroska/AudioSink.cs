/*
 * Feeds incoming audio frames into a Matroska AudioRecorder, which is opened on the first frame
 * processed while the sink is enabled. All recorder access happens under one lock. DoProcessFrame
 * opens the recorder and writes to it, while disabling or destroying the sink closes it and resets
 * both timestamps to -1. A frame processed after the sink is enabled again opens a new recorder.
 */
namespace VALMEBEX.BelneLio.Matroska
{
    public class AudioSink : VALMEBEX.BelneLio.AudioSink
    {
        private AudioRecorder _Recorder;

        public string Path { get; private set; }

        public override string Label { get { return "Matroska Audio Sink"; } }

        public event Action0 OnFileOpen;

        public event Action0 OnFileClose;

        public string OpenFilePath
        {
            get
            {
                return _Recorder == null ? null : _Recorder.OpenPath;
            }
        }

        public string LastFilePath { get; private set; }

        /// <summary>
        /// Timestamp of the frame that opened the current recorder, or -1 after closing.
        /// </summary>
        public long BaseTimestamp { get; private set; }

        /// <summary>
        /// Timestamp of the last frame the recorder kept, or -1 after closing.
        /// </summary>
        public long LastTimestamp { get; private set; }

        private readonly object _Locker = new object();

        public AudioSink(string path)
        {
            Initialize(path);
        }

        public AudioSink(string path, AudioFormat format)
            : base(format)
        {
            Initialize(path);
        }

        public AudioSink(string path, IAudioOutput input) : this(path, input.OutputFormat)
        {
            AddInput(input);
        }

        private void Initialize(string path)
        {
            Path = path;
            // Subscribes so that setting the sink to disabled closes any open recorder.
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

        protected override void DoProcessFrame(AudioFrame frame, AudioBuffer inputBuffer)
        {
            lock (_Locker)
            {
                if (!Disabled)
                {
                    // process the audio
                    if (_Recorder == null)
                    {
                        OpenRecorder(frame);
                    }
                    // LastTimestamp moves forward only when Write reports that the frame was kept.
                    // If the recorder did not open, the frame is skipped with a warning.
                    if (_Recorder.Opened)
                    {
                        if (_Recorder.Write(inputBuffer, frame.Timestamp))
                        {
                            LastTimestamp = frame.Timestamp;
                        }
                    }
                    else
                    {
                        _Log.Warn(LogContext, "Cannot record. Recorder is not ready.");
                    }
                }
            }
        }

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

        /// <summary>
        /// Creates and opens a recorder with the sink's path and input format, and records the file
        /// path and starting timestamps. It then raises OnFileOpen; handlers run while the lock is
        /// held.
        /// </summary>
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

        /// <summary>
        /// Clears the recorder field before raising OnFileClose, so a handler reads OpenFilePath as
        /// null.
        /// </summary>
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
