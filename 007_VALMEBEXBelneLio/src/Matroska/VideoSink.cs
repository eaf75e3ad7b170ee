/*
 * Records incoming video frames to a Matroska file through a VideoRecorder, which is created and
 * opened on the first frame seen while the sink is enabled. Each written frame updates
 * LastTimestamp, and a frame the recorder refuses sends a PLI control frame upstream. Disabling or
 * destroying the sink closes the recorder, and the next enabled frame opens a new one and updates
 * LastFilePath. All recorder access is serialised on _Locker, and OnFileOpen and OnFileClose are
 * raised while that lock is held.
 */
namespace VALMEBEX.BelneLio.Matroska {
    public class VideoSink : VALMEBEX.BelneLio.VideoSink {
        public string Path { get; private set; }

        public override string Label { get { return "Matroska Video Sink"; } }

        public event Action0 OnFileOpen, OnFileClose;

        VideoRecorder _Recorder;
        readonly object _Locker = new object();

        public string OpenFilePath {
            get {
                // The field is read once into a local, so a concurrent close that nulls it cannot
                // slip in between the check and the read.
                var recorder = _Recorder;
                return recorder != null ? recorder.OpenPath : null;
            }
        }

        public string LastFilePath { get; private set; }

        public long BaseTimestamp { get; private set; }

        public long LastTimestamp { get; private set; }

        public VideoSink(string path) {
            Initialize(path);
        }

        public VideoSink(string path, VideoFormat format)
            : base(format) {
            Initialize(path);
        }

        public VideoSink(string path, IVideoOutput input)
            : this(path, input.OutputFormat) {
            AddInput(input);
        }

        void Initialize(string path) {
            Path = path;

            OnDisabledChange += VideoSinkOnDisabledChange;
        }

        void VideoSinkOnDisabledChange() {
            if (Disabled) {
                lock (_Locker) {
                    if (_Recorder != null) {
                        CloseRecorder();
                    }
                }
            }
        }

        protected override void DoProcessFrame(VideoFrame frame, VideoBuffer inputBuffer) {
            lock (_Locker) {
                if (!Disabled) {
                    if (_Recorder == null) {
                        OpenRecorder(frame);
                    }
                    // A recorder that failed to open stays assigned, so later frames keep logging
                    // this warning instead of reopening.
                    if (_Recorder.Opened) {
                        bool written = _Recorder.Write(inputBuffer, frame.Timestamp);
                        if (written) {
                            LastTimestamp = frame.Timestamp;
                        } else {
                            RaiseControlFrame(new PliControlFrame());
                        }
                    } else {
                        _Log.Warn("Cannot record. Recorder is not ready.");
                    }
                }
            }
        }

        protected override void DoDestroy() {
            lock (_Locker) {
                if (_Recorder != null) {
                    CloseRecorder();
                }
            }

            OnDisabledChange -= VideoSinkOnDisabledChange;
        }

        /// <summary>
        /// BaseTimestamp is the first recorded frame's timestamp. LastFilePath keeps the path after
        /// the recorder is closed, while OpenFilePath becomes null.
        /// </summary>
        void OpenRecorder(VideoFrame frame) {
            _Recorder = new VideoRecorder(Path, InputFormat);
            _Recorder.Open();
            LastFilePath = _Recorder.OpenPath;

            BaseTimestamp = frame.Timestamp;
            LastTimestamp = frame.Timestamp;

            if (OnFileOpen != null) {
                OnFileOpen();
            }
        }

        /// <summary>
        /// Both timestamps are reset to -1 only after OnFileClose runs, so its handlers still see
        /// the last values.
        /// </summary>
        void CloseRecorder() {
            _Recorder.Close();
            _Recorder = null;

            if (OnFileClose != null) {
                OnFileClose();
            }

            BaseTimestamp = -1;
            LastTimestamp = -1;
        }

        private static ILog _Log = BelneLio.Log.GetLogger(typeof(VideoSink));
    }
}
