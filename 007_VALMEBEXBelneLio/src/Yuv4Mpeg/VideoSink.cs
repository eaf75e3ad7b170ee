/*
 * Feeds I420 video frames into a YUV4MPEG2 VideoRecorder at Path. The first frame processed while
 * the sink is enabled opens a recorder and sets BaseTimestamp, and later frames are written
 * through that recorder. Disabling or destroying the sink closes the recorder and resets the
 * timestamps to -1. Opening, writing and closing all happen under _Locker, and the next enabled
 * frame after a close opens a new file.
 */
namespace VALMEBEX.BelneLio.Yuv4Mpeg
{
	public class VideoSink : BelneLio.VideoSink
	{
		private static ILog _Log = Log.GetLogger(typeof(VideoSink));

		private VideoRecorder _Recorder;

		public event Action0 OnFileOpen;
		public event Action0 OnFileClose;

		public VideoSink(string path)
			: base(VideoFormat.I420)
		{
			Initialize(path);
		}

		public VideoSink(string path, IVideoOutput input)
			: this(path)
		{
			AddInput(input);
		}

		public string Path { get; private set; }
		public string OpenFilePath
		{
			get
			{
				// The field is copied first so a concurrent close cannot null it between the check
				// and the read; this getter takes no lock.
				var recorder = _Recorder;
				if (recorder != null)
				{
					return recorder.OpenPath;
				}
				return null;
			}
		}
		public string LastFilePath { get; private set; }
		public long BaseTimestamp { get; private set; }
		public long LastTimestamp { get; private set; }

		public override string Label
		{
			get
			{
				return "YUV4MPEG Video Sink";
			}
		}

		private readonly object _Locker = new object();

		private void Initialize(string path)
		{
			Path = path;

			OnDisabledChange += VideoSinkOnDisabledChange;
		}

		private void VideoSinkOnDisabledChange()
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

		protected override void DoProcessFrame(VideoFrame frame, VideoBuffer inputBuffer)
		{
			lock (_Locker)
			{
				if (!Disabled)
				{
					if (_Recorder == null)
					{
						OpenRecorder(frame);
					}

					// If Open leaves the recorder unopened, the recorder is kept and each later
					// frame only logs a warning.
					if (_Recorder.Opened)
					{
						if (_Recorder.Write(inputBuffer, frame.Timestamp))
						{
							LastTimestamp = frame.Timestamp;
						}
						else
						{
							// A rejected write asks upstream for a fresh picture through a
							// PliControlFrame; the recording continues.
							RaiseControlFrame(new PliControlFrame());
						}
					}
					else
					{
						_Log.Warn("Cannot record. Recorder is not ready.");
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

			OnDisabledChange -= VideoSinkOnDisabledChange;
		}

		private void OpenRecorder(VideoFrame frame)
		{
			_Recorder = new VideoRecorder(Path);
			_Recorder.Open();
			LastFilePath = _Recorder.OpenPath;
			BaseTimestamp = frame.Timestamp;
			LastTimestamp = frame.Timestamp;

			// The open and close events run while _Locker is held, because every caller of
			// OpenRecorder and CloseRecorder holds it.
			if (OnFileOpen != null)
			{
				OnFileOpen.Invoke();
			}
		}

		private void CloseRecorder()
		{
			_Recorder.Close();
			_Recorder = null;

			if (OnFileClose != null)
			{
				OnFileClose.Invoke();
			}

			// -1 marks that no file is open; LastFilePath still holds the path of the closed file.
			BaseTimestamp = -1;
			LastTimestamp = -1;
		}
	}
}
