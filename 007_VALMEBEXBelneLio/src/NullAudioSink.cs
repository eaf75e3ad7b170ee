using System;

namespace VALMEBEX.BelneLio
{
	/// <summary>
	/// Implements a Null audio sink.
	/// </summary>
	public class NullAudioSink : AudioSink
	{
		/// <summary>
		/// The frame count and the pending ProcessedFrames promise are read and changed under
		/// _FrameCountLock. -1 and null in the output fields mean unset, and the getters then fall
		/// back to the input values.
		/// </summary>
		private long _FrameCount = 0;
		private object _FrameCountLock = new object();
		private Promise<object> _ProcessedFramesPromise = null;
		private long _ProcessedFramesPromiseResolveCount = 0;
		private long _OutputSynchronizationSource = -1;
		private string _OutputRtpStreamId;

		/// <summary>
		/// Gets the sink label.
		/// </summary>
		public override string Label
		{
			get
			{
				return string.Format("Null Audio Sink ({0})", InputFormat.FullName);
			}
		}

		/// <summary>
		/// Update the min input bitrate.
		/// </summary>
		/// <param name="minInputBitrate">The min input bitrate.</param>
		public virtual void UpdateMinInputBitrate(int minInputBitrate)
		{
			MinInputBitrate = minInputBitrate;
		}

		/// <summary>
		/// Update the max input bitrate.
		/// </summary>
		/// <param name="maxInputBitrate">The max input bitrate.</param>
		public virtual void UpdateMaxInputBitrate(int maxInputBitrate)
		{
			MaxInputBitrate = maxInputBitrate;
		}

		/// <summary>
		/// Update the min input encoding.
		/// </summary>
		/// <param name="minInputEncoding">The min input encoding.</param>
		public virtual void UpdateMinInputEncoding(EncodingInfo minInputEncoding)
		{
			MinInputEncoding = minInputEncoding;
		}

		/// <summary>
		/// Update the max input encoding.
		/// </summary>
		/// <param name="maxInputEncoding">The max input encoding.</param>
		public virtual void UpdateMaxInputEncoding(EncodingInfo maxInputEncoding)
		{
			MaxInputEncoding = maxInputEncoding;
		}

		/// <summary>
		/// Update the system delay.
		/// </summary>
		/// <param name="systemDelay">The system delay.</param>
		public virtual void UpdateSystemDelay(long systemDelay)
		{
			SystemDelay = systemDelay;
		}

		/// <summary>
		/// Returns the number of frames processed.
		/// </summary>
		public long FrameCount
		{
			get
			{
				return _FrameCount;
			}
		}

		/// <summary>
		/// Initializes the audio sink.
		/// </summary>
		public NullAudioSink()
		{
		}

		/// <summary>
		/// Initializes the audio sink.
		/// </summary>
		public NullAudioSink(AudioFormat inputFormat) : base(inputFormat)
		{
		}

		/// <summary>
		/// Processes a control frame through the wrapped sink.
		/// </summary>
		/// <param name="controlFrame">Frame to pass.</param>
		public virtual void ProcessControlFrame(MediaControlFrame controlFrame)
		{
			RaiseControlFrame(controlFrame);
		}

		/// <summary>
		/// Processes control frames through the wrapped sink.
		/// </summary>
		/// <param name="controlFrames">The control frames.</param>
		public virtual void ProcessControlFrames(MediaControlFrame[] controlFrames)
		{
			RaiseControlFrames(controlFrames);
		}

		/// <summary>
		/// Called when a frame has been processed and should increment the frame count.
		/// </summary>
		protected override void DoProcessFrame(AudioFrame frame, AudioBuffer inputBuffer)
		{
			lock (_FrameCountLock)
			{
				// Counting and the promise check share one lock, so a promise registered by
				// ProcessedFrames cannot miss the frame that reaches its count.
				_FrameCount++;

				DoProcessFrameWrapper(_ProcessedFramesPromise);
			}
		}

		private void DoProcessFrameWrapper(Promise<object> promise)
		{
			if (promise != null && _FrameCount >= _ProcessedFramesPromiseResolveCount)
			{
				// The caller holds _FrameCountLock. The field is cleared first so the promise
				// resolves only once, and the resolution is dispatched instead of running inside
				// the lock.
				_ProcessedFramesPromise = null;
				ManagedThread.Dispatch(() => promise.Resolve(null));
			}
		}

		/// <summary>
		/// Called just before the instance is destroyed.
		/// </summary>
		protected override void DoDestroy()
		{
		}

		/// <summary>
		/// A future that is resolved when it has processed the requested number of frames. 
		/// </summary>
		/// <param name="count">The number of frames to wait for.</param>
		/// <returns></returns>
		public Future<object> ProcessedFrames(long count)
		{
			var promise = new Promise<object>();
			try
			{
				Promise<object> existingPromise;

				lock (_FrameCountLock)
				{
					// Only one promise waits at a time; a newer call rejects the older one.
					existingPromise = _ProcessedFramesPromise;
					if (existingPromise != null)
					{
						_ProcessedFramesPromise = null;
						existingPromise.Reject(new Exception("Another call to ProcessedFrames has superceded this one."));
					}

					// A count already reached, including zero or a negative count, resolves at
					// once. For example, with 5 frames counted, ProcessedFrames(8) stays pending
					// and resolves on the eighth frame.
					if (_FrameCount >= count)
					{
						promise.Resolve(null);
					}
					else
					{
						_ProcessedFramesPromiseResolveCount = count;
						_ProcessedFramesPromise = promise;
					}
				}
			}
			catch (Exception ex)
			{
				// Any failure is reported through the returned promise instead of being thrown to
				// the caller.
				promise.Reject(ex);
			}
			return promise;
		}

		/// <summary>
		/// The RTP synchronization source.
		/// </summary>
		public long OutputSynchronizationSource
		{
			get
			{
				// -1 means no output source was set, so the input value is used instead.
				if (_OutputSynchronizationSource != -1)
				{
					return _OutputSynchronizationSource;
				}
				return InputSynchronizationSource;
			}
			set
			{
				_OutputSynchronizationSource = value;
			}
		}

		/// <summary>
		/// The RTP stream ID.
		/// </summary>
		public string OutputRtpStreamId
		{
			get
			{
				if (_OutputRtpStreamId != null)
				{
					return _OutputRtpStreamId;
				}
				return InputRtpStreamId;
			}
			set
			{
				_OutputRtpStreamId = value;
			}
		}
	}
}
