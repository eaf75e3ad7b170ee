/*
 * Records incoming VP8 frames to an IVF file through VideoRecorder. The recorder is opened by the
 * first frame processed while the sink is enabled, and closed when the sink becomes disabled or is
 * destroyed. Opening, writing and closing all happen under _Locker, so a disable arriving during
 * frame processing waits for the write to finish. When a write returns false, a PLI control frame
 * is raised to ask the sender for a key frame. OnFileOpen and OnFileClose fire after each open and
 * close.
 */
namespace VALMEBEX.BelneLio.Ivf {
    public class VideoSink : VALMEBEX.BelneLio.VideoSink {

        private static ILog _Log = Log.GetLogger(typeof(VideoSink));

        public event Action0 OnFileOpen;
        public event Action0 OnFileClose;

        public override string Label {
            get {
                return "IVF Video Sink";
            }
        }

        public string Path { get; private set; }

        public string OpenFilePath {
            get {
                return _Recorder?.OpenPath;
            }
        }
        public string LastFilePath { get; private set; }
        public long BaseTimestamp { get; private set; }
        public long LastTimestamp { get; private set; }

        private VideoRecorder _Recorder;
        private readonly object _Locker = new object();

        public VideoSink(string path) : base(new Vp8.Format()) {
            Path = path;
            OnDisabledChange += VideoSinkOnDisabledChange;
        }

        public VideoSink(string path, IVideoOutput input) : this(path) {
            AddInput(input);
        }

        /// <summary>
        /// Only the change into the disabled state closes the file. After re-enabling, the next
        /// frame opens a fresh recorder.
        /// </summary>
        private void VideoSinkOnDisabledChange() {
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
                    // If Open did not succeed, the recorder stays assigned, so later frames only
                    // log this warning and never retry.
                    if (_Recorder.Opened) {
                        if (_Recorder.Write(inputBuffer, frame.Timestamp)) {
                            LastTimestamp = frame.Timestamp;
                        }
                        else {
                            RaiseControlFrame(new PliControlFrame());
                        }
                    }
                    else {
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

        private void OpenRecorder(VideoFrame frame) {
            _Recorder = new VideoRecorder(Path);
            _Recorder.Open();
            LastFilePath = _Recorder.OpenPath;
            // Both timestamps start at the first recorded frame and are reset to -1 when the
            // recorder closes.
            BaseTimestamp = frame.Timestamp;
            LastTimestamp = frame.Timestamp;

            OnFileOpen?.Invoke();
        }

        private void CloseRecorder() {
            _Recorder.Close();
            _Recorder = null;

            OnFileClose?.Invoke();
            BaseTimestamp = -1;
            LastTimestamp = -1;
        }

    }
}
