using System;

namespace VALMEBEX.BelneLio
{
	/// <summary>
	/// Implements a Null audio source.
	/// </summary>
	public class NullAudioSource : AudioSource
	{
		/// <summary>
		/// Both bitrate flags start false and change only through UpdateCanPauseBitrate and
		/// UpdateCanChangeBitrate. -1 and null mean the input synchronization source and RTP stream
		/// ID are unset.
		/// </summary>
		private bool _CanPauseBitrate;
		private bool _CanChangeBitrate;
		private long _InputSynchronizationSource = -1;
		private string _InputRtpStreamId;

		/// <summary>
		/// Gets the source label.
		/// </summary>
		public override string Label
		{
			get
			{
				return string.Format("Null Audio Source ({0})", OutputFormat.FullName);
			}
		}

		/// <summary>
		/// Gets whether or not bitrate can be paused.
		/// </summary>
		protected override bool CanPauseBitrate
		{
			get
			{
				// The value is set from outside through UpdateCanPauseBitrate; no device is
				// queried.
				return _CanPauseBitrate;
			}
		}

		/// <summary>
		/// Gets whether or not bitrate can be changed.
		/// </summary>
		protected override bool CanChangeBitrate
		{
			get
			{
				// The value is set from outside through UpdateCanChangeBitrate.
				return _CanChangeBitrate;
			}
		}

		/// <summary>
		/// Update the min output bitrate.
		/// </summary>
		/// <param name="minOutputBitrate">The min output bitrate.</param>
		public virtual void UpdateMinOutputBitrate(int minOutputBitrate)
		{
			MinOutputBitrate = minOutputBitrate;
		}

		/// <summary>
		/// Update the max output bitrate.
		/// </summary>
		/// <param name="maxOutputBitrate">The max output bitrate.</param>
		public virtual void UpdateMaxOutputBitrate(int maxOutputBitrate)
		{
			MaxOutputBitrate = maxOutputBitrate;
		}

		/// <summary>
		/// Update the target output bitrate.
		/// </summary>
		/// <param name="targetOutputBitrate">The target output bitrate.</param>
		public virtual void UpdateTargetOutputBitrate(int targetOutputBitrate)
		{
			TargetOutputBitrate = targetOutputBitrate;
		}

		/// <summary>
		/// Update the min output encoding.
		/// </summary>
		/// <param name="minOutputEncoding">The min output encoding.</param>
		public virtual void UpdateMinOutputEncoding(EncodingInfo minOutputEncoding)
		{
			MinOutputEncoding = minOutputEncoding;
		}

		/// <summary>
		/// Update the max output encoding.
		/// </summary>
		/// <param name="maxOutputEncoding">The max output encoding.</param>
		public virtual void UpdateMaxOutputEncoding(EncodingInfo maxOutputEncoding)
		{
			MaxOutputEncoding = maxOutputEncoding;
		}

		/// <summary>
		/// Update the target output encoding.
		/// </summary>
		/// <param name="targetOutputEncoding">The target output encoding.</param>
		public virtual void UpdateTargetOutputEncoding(EncodingInfo targetOutputEncoding)
		{
			TargetOutputEncoding = targetOutputEncoding;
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
		/// Update whether or not the source is output synchronizable.
		/// </summary>
		/// <param name="outputSynchronizable">Whether or not the source is output synchronizable.</param>
		public virtual void UpdateOutputSynchronizable(bool outputSynchronizable)
		{
			OutputSynchronizable = outputSynchronizable;
		}

		/// <summary>
		/// Update whether or not bitrate can be paused.
		/// </summary>
		/// <param name="canPauseBitrate">Whether or not bitrate can be paused.</param>
		public void UpdateCanPauseBitrate(bool canPauseBitrate)
		{
			_CanPauseBitrate = canPauseBitrate;
		}

		/// <summary>
		/// Update whether or not bitrate can be changed.
		/// </summary>
		/// <param name="canChangeBitrate">Whether or not bitrate can be changed.</param>
		public void UpdateCanChangeBitrate(bool canChangeBitrate)
		{
			_CanChangeBitrate = canChangeBitrate;
		}

		/// <summary>
		/// Initializes the audio source.
		/// </summary>
		public NullAudioSource(AudioFormat outputFormat) : base(outputFormat)
		{
			// Every instance built through this constructor has timestamp reset turned off.
			DisableTimestampReset = true;
		}

		/// <summary>
		/// Processes an audio frame through the pipeline.
		/// </summary>
		/// <param name="frame">Frame to pass.</param>
		public virtual void ProcessFrame(AudioFrame frame)
		{
			// Frames are raised to the pipeline as given, with no processing in between.
			RaiseFrame(frame);
		}

		/// <summary>
		/// Processes a control frame response through the pipeline.
		/// </summary>
		/// <param name="controlFrameResponse">The control frame.</param>
		public virtual void ProcessControlFrameResponse(MediaControlFrame controlFrameResponse)
		{
			RaiseControlFrameResponse(controlFrameResponse);
		}

		/// <summary>
		/// Processes control frame responses through the pipeline.
		/// </summary>
		/// <param name="controlFrameResponses">The control frame responses.</param>
		public virtual void ProcessControlFrameResponses(MediaControlFrame[] controlFrameResponses)
		{
			RaiseControlFrameResponses(controlFrameResponses);
		}

		/// <summary>
		/// Generates and processes a PCM frame. Uses default constant milliseconds in the frame.
		/// </summary>
		public virtual void GenerateAndProcessPcmFrame()
		{
			// Uses the library-wide default frame length.
			GenerateAndProcessPcmFrame(Constants.DefaultMillisecondsPerAudioFrame);
		}

		/// <summary>
		/// Generates and processes a PCM frame.
		/// </summary>
		/// <param name="duration">Frame duration in milliseconds.</param>
		public virtual void GenerateAndProcessPcmFrame(int duration)
		{
			// The generated frame is PCM, so any other output format is rejected before anything
			// is generated.
			if (!OutputFormat.IsPcm)
			{
				throw new Exception("Cannot generate a PCM frame. Source output format is not PCM.");
			}

			// The frame is built from the source's Config and raised the same way as a frame
			// passed to ProcessFrame.
			ProcessFrame(AudioFrame.GeneratePcmFrame(duration, Config));
		}

		/// <summary>
		/// Starts processing.
		/// </summary>
		protected override Future<object> DoStart()
		{
			// There is no device to open or close, so start and stop complete at once.
			return PromiseBase<object>.ResolveNow();
		}

		/// <summary>
		/// Stops processing.
		/// </summary>
		protected override Future<object> DoStop()
		{
			return PromiseBase<object>.ResolveNow();
		}

		/// <summary>
		/// Called just before the instance is destroyed.
		/// </summary>
		protected override void DoDestroy()
		{
		}

		/// <summary>
		/// The RTP synchronization source.
		/// </summary>
		public virtual long InputSynchronizationSource
		{
			get
			{
				// Returns -1 until a value is assigned.
				return _InputSynchronizationSource;
			}
			set
			{
				_InputSynchronizationSource = value;
			}
		}

		/// <summary>
		/// The RTP stream ID.
		/// </summary>
		public virtual string InputRtpStreamId
		{
			get
			{
				// Returns null until a value is assigned.
				return _InputRtpStreamId;
			}
			set
			{
				_InputRtpStreamId = value;
			}
		}
	}
}
