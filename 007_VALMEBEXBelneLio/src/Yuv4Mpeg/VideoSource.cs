/*
 * Plays a YUV4MPEG2 file as a looping I420 video source. DoStart opens the file, checks its
 * signature, parses the stream header's parameters and starts a timer at the header's frame rate.
 * On each tick, RaiseFrame reads one frame header and its raw bytes, stamps the frame with a
 * timestamp that advances by a fixed step, and raises it. At end of file OnEnded fires and reading
 * resumes at the first frame. DoStop stops the timer and closes the file on a dispatched thread.
 */
using System;

namespace VALMEBEX.BelneLio.Yuv4Mpeg
{
	public class VideoSource : BelneLio.VideoSource
	{
		private static ILog _log = Log.GetLogger(typeof(VideoSource));

		private FileStream _File;
		private FileAssistant _FileStream;
		private ManagedTimer _Timer;
		private int _HeaderWidth;
		private int _HeaderHeight;
		private double _HeaderFrameRate;
		private string _HeaderInterlacing;
		private double _HeaderPixelAspectRatio;
		private string _HeaderColourSpace;
		private string _HeaderComment;
		/// <summary>
		/// File position just past the stream header, where playback rewinds after the last frame.
		/// </summary>
		private long _FileStreamFrameStart;
		private int _TimestampStep;
		/// <summary>
		/// -1 until the first frame, which gets 0; each later frame adds _TimestampStep.
		/// </summary>
		private long _Timestamp = -1;

		public VideoSource(string path)
			: base(VideoFormat.I420)
		{
			Path = path;
		}

		public string Path { get; private set; }
		public event Action0 OnEnded;

		public override string Label
		{
			get
			{
				return $"YUV4MPEG Video Source";
			}
		}

		protected override Future<object> DoStart()
		{
			Promise<object> promise = new Promise<object>();

			try
			{
				// Any failure from here on, including a malformed header, rejects the returned
				// promise instead of throwing to the caller.
				_File = new FileStream(Path);
				_File.Open(FileStreamAccess.Read);
				_FileStream = new FileAssistant(_File);

				// Bytes are compared one at a time, and the || chain stops at the first mismatch.
				var expectedHeader = new byte[] { 89, 85, 86, 52, 77, 80, 69, 71, 50 };
				if (_FileStream.Read8() != expectedHeader[0] || _FileStream.Read8() != expectedHeader[1] || _FileStream.Read8() != expectedHeader[2] || _FileStream.Read8() != expectedHeader[3]
					|| _FileStream.Read8() != expectedHeader[4] || _FileStream.Read8() != expectedHeader[5] || _FileStream.Read8() != expectedHeader[6] || _FileStream.Read8() != expectedHeader[7]
					|| _FileStream.Read8() != expectedHeader[8])
				{
					throw new Exception("Invalid file signature.");
				}

				// specification: http://wiki.multimedia.cx/index.php?title=YUV4MPEG2
				int b = _FileStream.Read8();
				// The signature must be followed by a space, which starts the parameters, or by a
				// newline, which ends the header with no parameters and skips the loop below.
				switch (b)
				{
					case 0x0A:
					case 0x20:
						// ok
						break;
					default:
						throw new Exception("Malformed file header.");
				}

				// read the header
				while (b != 0x0A)
				{
					// Each pass reads a parameter letter and its value. ReadParameter returns the
					// value's terminator in b, so a newline ends the loop.
					b = _FileStream.Read8();
					if (b == 'W')
					{
						int value;
						if (!ParseAssistant.TryParseIntegerValue(ReadParameter(out b), out value))
						{
							throw new Exception("Invalid file header width.");
						}
						_HeaderWidth = value;
					}
					else if (b == 'H')
					{
						int value;
						if (!ParseAssistant.TryParseIntegerValue(ReadParameter(out b), out value))
						{
							throw new Exception("Invalid file header height.");
						}
						_HeaderHeight = value;
					}
					else if (b == 'F')
					{
						// The frame rate is a ratio; for example, F30000:1001 gives about 29.97.
						string parameter = ReadParameter(out b);
						var values = parameter.Split(':');
						if (values.Length != 2)
						{
							throw new Exception("Invalid file header frame rate.");
						}
						int x = 0;
						int y = 0;
						if(!ParseAssistant.TryParseIntegerValue(values[0], out x) || !ParseAssistant.TryParseIntegerValue(values[1], out y))
						{
							throw new Exception("Invalid file header frame rate.");
						}
						_HeaderFrameRate = x / (double)y;
					}
					else if (b == 'I')
					{
						_HeaderInterlacing = ReadParameter(out b);
					}
					else if (b == 'A')
					{
						string parameter = ReadParameter(out b);
						var values = parameter.Split(':');
						if (values.Length != 2)
						{
							throw new Exception("Invalid file header pixel aspect ratio.");
						}
						int x = 0;
						int y = 0;
						if (!ParseAssistant.TryParseIntegerValue(values[0], out x) || !ParseAssistant.TryParseIntegerValue(values[1], out y))
						{
							throw new Exception("Invalid file header pixel aspect ratio.");
						}
						_HeaderPixelAspectRatio = x / (double)y;
					}
					else if (b == 'C')
					{
						_HeaderColourSpace = ReadParameter(out b);
					}
					else if (b == 'X')
					{
						_HeaderComment = ReadParameter(out b);
					}
					else
					{
						// Unknown parameters are logged and skipped, but their value is still
						// consumed so parsing stays aligned.
						var unknownHeader = Utf8.Decode(new byte[] { (byte)b });
						var unknownParam = ReadParameter(out b);
						_log.Warn($"Ignoring file header parameter {unknownHeader}{unknownParam}");
					}
				}

				// get the file pointer where the frames begin
				_FileStreamFrameStart = _File.Position;

				// calculate some values
				int intervalMs = ManagedTimer.PerSecondInterval(_HeaderFrameRate);
				// Converts the timer interval to clock ticks; for example, a 90000 clock and a 33
				// ms interval give a step of 2970. The step comes from the whole-millisecond
				// interval, not the exact frame rate.
				_TimestampStep = (OutputFormat.ClockRate * intervalMs) / 1000;

				// start the timer
				var timer = _Timer = new ManagedTimer(intervalMs, RaiseFrame);
				// The timer drives playback by calling RaiseFrame every interval.
				timer.Start();

				promise.Resolve(null);
			}
			catch (Exception ex)
			{
				promise.Reject(ex);
			}

			return promise;
		}

		private void RaiseFrame()
		{
			// frames raised before Start completes are dropped: wait for it
			if (State == MediaSourceState.Starting)
			{
				return;
			}

			// specification: http://wiki.multimedia.cx/index.php?title=YUV4MPEG2

			var expectedFrameHeader = new byte[] { 70, 82, 65, 77, 69 };
			if (_FileStream.Read8() != expectedFrameHeader[0] || _FileStream.Read8() != expectedFrameHeader[1] || _FileStream.Read8() != expectedFrameHeader[2] 
				|| _FileStream.Read8() != expectedFrameHeader[3] || _FileStream.Read8() != expectedFrameHeader[4])
			{
				throw new Exception("Invalid frame signature.");
			}

			int b = _FileStream.Read8();
			switch(b)
			{
				case 0x0A:
				case 0x20:
					// ok
					break;
				default:
					throw new Exception("Malformed frame header.");
			}

			// read the optional header info
			// everything else, except FRAME we ignore because it should be the same for each frame and we output I420
			int width = _HeaderWidth;
			// A frame-level W or H overrides the header's size for this frame only.
			int height = _HeaderHeight;

			while (b != 0x0A)
			{
				b = _FileStream.Read8();
				if (b == 'W')
				{
					int value;
					if (!ParseAssistant.TryParseIntegerValue(ReadParameter(out b), out value))
					{
						throw new Exception("Invalid frame header width.");
					}
					width = value;
				}
				else if (b == 'H')
				{
					int value;
					if (!ParseAssistant.TryParseIntegerValue(ReadParameter(out b), out value))
					{
						throw new Exception("Invalid frame header height.");
					}
					height = value;
				}
				else
				{
					// unknown or unwanted header
					var unknownHeader = Utf8.Decode(new byte[] { (byte)b });
					var unknownParam = ReadParameter(out b);
					_log.Warn($"Ignoring frame header parameter {unknownHeader}{unknownParam}");
				}
			}

			// Rejects a missing or non-positive size, such as a file with no W or H in either the
			// stream header or the frame header.
			if (width <= 0 || height <= 0)
			{
				throw new Exception("Invalid frame dimensions.");
			}
			// I420 stores a full-size luma plane and two quarter-size chroma planes, 1.5 bytes per
			// pixel; for example, 640x480 gives 460800. The long cast keeps the product from
			// overflowing int.
			long frameSize = (width * (long)height * 3) / 2;
			// The frame must fit in an int for Read and in the bytes left in the file; otherwise
			// this throws instead of reading a short frame.
			if (frameSize > int.MaxValue || frameSize > _File.Length - _File.Position)
			{
				throw new Exception("Invalid frame dimensions.");
			}

			if (_Timestamp == -1)
			{
				_Timestamp = 0;
			}
			else
			{
				_Timestamp = _Timestamp + _TimestampStep;
			}
			var data = DataBuffer.Wrap(_FileStream.Read((int)frameSize));
			#pragma warning disable 618
			var outputVideoFrame = new VideoFrame(new VideoBuffer(width, height, data, OutputFormat))
			#pragma warning restore 618
			{
				Timestamp = _Timestamp
			};
			RaiseFrame(outputVideoFrame);

			// Playback loops: landing exactly on the end of the file after a frame raises OnEnded
			// and rewinds to _FileStreamFrameStart, while timestamps keep increasing across loops.
			if (_File.Position == _File.Length)
			{
				// we've ended

				// raise ended event
				if (OnEnded != null)
				{
					OnEnded();
				}

				// move our pointer back to the beginning of the frame data
				_File.Position = _FileStreamFrameStart;
			}
		}

		protected override Future<object> DoStop()
		{
			Promise<object> promise = new Promise<object>();

			try
			{
				DoStopAsync(promise);
			}
			catch (Exception ex)
			{
				promise.Reject(ex);
			}

			return promise;
		}

		private void DoStopAsync(Promise<object> promise)
		{
			// Stopping the timer and closing the file run on a dispatched thread, which resolves
			// or rejects the promise there, so DoStop can return before they finish.
			ManagedThread.Dispatch(() =>
			{
				try
				{
					if (_Timer != null)
					{
						_Timer.Stop();
						_Timer = null;
					}

					if (_File != null)
					{
						_File.Close();
						_File = null;
					}

					promise.Resolve(null);
				}
				catch (Exception ex)
				{
					promise.Reject(ex);
				}
			});
		}

		/// <summary>
		/// Collects bytes up to the next space or newline as the value, decoding each byte on its
		/// own. The terminator is returned in c so callers know whether the header line has ended.
		/// </summary>
		private string ReadParameter(out int c)
		{
			var param = string.Empty;
			c = _FileStream.Read8();
			while (c != 0x0A && c != 0x20)
			{
				param += Utf8.Decode(new byte[] { (byte)c });
				c = _FileStream.Read8();
			}
			return param;
		}
	}
}
