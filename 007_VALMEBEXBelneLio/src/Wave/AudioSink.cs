/*
 * Feeds audio frames into a WAVE AudioRecorder at Path. The first frame processed while the sink
 * is enabled opens a recorder and sets BaseTimestamp, and later frames are written through that
 * recorder. Disabling or destroying the sink closes the recorder and resets the timestamps to -1.
 * Opening, writing and closing all happen under _Locker, and the next enabled frame after a close
 * opens a new recorder.
 */
namespace VALMEBEX.BelneLio.Wave
{
	public class AudioSink : BelneLio.AudioSink
	{
		private static ILog _Log = Log.GetLogger(typeof(AudioSink));

		private AudioRecorder _Recorder;

		public event Action0 OnFileOpen;
		public event Action0 OnFileClose;

		public AudioSink(string path, AudioFormat format)
			: base(format)
		{
			Initialize(path);
		}

		public AudioSink(string path, IAudioOutput input)
			: this(path, input.OutputFormat)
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
				return "WAVE Audio Sink";
			}
		}
		
		private readonly object _Locker = new object();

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

					// If Open leaves the recorder unopened, the recorder is kept and each later
					// frame only logs this warning; no reopen is attempted.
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

		private void OpenRecorder(AudioFrame frame)
		{
			// The recorder uses the sink's InputFormat, so its codec check runs here on the first
			// frame.
			_Recorder = new AudioRecorder(Path, InputFormat);
			_Recorder.Open();
			LastFilePath = _Recorder.OpenPath;
			BaseTimestamp = frame.Timestamp;
			LastTimestamp = frame.Timestamp;

			// OnFileOpen and OnFileClose run while _Locker is held, because every caller of
			// OpenRecorder and CloseRecorder holds it.
			if (OnFileOpen != null)
			{
				OnFileOpen();
			}
		}

		private void CloseRecorder()
		{
			_Recorder.Close();
			_Recorder = null;

			if (OnFileClose != null)
			{
				OnFileClose();
			}

			// -1 marks that no file is open; LastFilePath still holds the path of the closed file.
			BaseTimestamp = -1;
			LastTimestamp = -1;
		}
	}
}
