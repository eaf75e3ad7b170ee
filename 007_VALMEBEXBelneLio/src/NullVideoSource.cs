using System;

namespace VALMEBEX.BelneLio
{
	/// <summary>
	/// Implements a Null video source.
	/// </summary>
	public class NullVideoSource : VideoSource
	{
		/// <summary>
		/// Size.Empty is kept in a field, so MinSupportedSize returns the same instance on every
		/// read.
		/// </summary>
		private Size _Empty = Size.Empty;

		/// <summary>
		/// Null sizes and -1 frame rates mean unspecified. Config treats either one as not set and
		/// returns null.
		/// </summary>
		private Size _MinSize = null;
		private Size _MaxSize = null;
		private Size _TargetSize = null;
		private Size _Size = null;

		private double _MinFrameRate = -1;
		private double _MaxFrameRate = -1;
		private double _TargetFrameRate = -1;
		private double _FrameRate = -1;

		/// <summary>
		/// Both bitrate flags stay false until the matching Update method is called.
		/// </summary>
		private bool _CanPauseBitrate = false;
		private bool _CanChangeBitrate = false;

		private long _InputSynchronizationSource = -1;
		private string _InputRtpStreamId;

		/// <summary>
		/// The static minimum supported video size.
		/// </summary>
		public virtual Size MinSupportedSize
		{
			get
			{
				// Subclasses override the supported bounds, and every derived minimum, maximum,
				// target and actual value is combined with them on read.
				return _Empty;
			}
		}

		/// <summary>
		/// The static maximum supported video size.
		/// </summary>
		public virtual Size MaxSupportedSize
		{
			get
			{
				// Null means no static upper size bound is declared.
				return null;
			}
		}

		/// <summary>
		/// Gets or sets whether the output size will be constrained to the static minimum or maximum supported video size.
		/// </summary>
		public bool StaticOutputSize { get; set; }

		/// <summary>
		/// Gets the minimum output video size.
		/// </summary>
		public override Size MinOutputSize
		{
			get
			{
				// With StaticOutputSize on, the supported bound is reported and the configured
				// MinSize is ignored until the flag is cleared.
				if (StaticOutputSize)
				{
					return MinSupportedSize;
				}
				return MinSize;
			}
			protected set
			{
				// This writes MinSize even while StaticOutputSize is on, so the value takes effect
				// once the flag is cleared.
				MinSize = value;
			}
		}

		/// <summary>
		/// Gets the minimum video size.
		/// </summary>
		public virtual Size MinSize
		{
			get
			{
				// The stored minimum is combined with MinSupportedSize on each read, so a change
				// to the supported bound applies without resetting _MinSize.
				return ConstraintUtility.Max(_MinSize, MinSupportedSize);
			}
			set
			{
				_MinSize = value;
			}
		}

		/// <summary>
		/// Gets the maximum output video size.
		/// </summary>
		public override Size MaxOutputSize
		{
			get
			{
				if (StaticOutputSize)
				{
					return MaxSupportedSize;
				}
				return MaxSize;
			}
			protected set
			{
				MaxSize = value;
			}
		}

		/// <summary>
		/// Gets the maximum video size.
		/// </summary>
		public virtual Size MaxSize
		{
			get
			{
				// The stored maximum is combined with MaxSupportedSize on each read, in the same
				// way as MinSize.
				return ConstraintUtility.Min(_MaxSize, MaxSupportedSize);
			}
			set
			{
				_MaxSize = value;
			}
		}

		/// <summary>
		/// Gets the target output video size.
		/// </summary>
		public override Size TargetOutputSize
		{
			get
			{
				return TargetSize;
			}
			protected set
			{
				TargetSize = value;
			}
		}

		/// <summary>
		/// Gets the target video size.
		/// </summary>
		public virtual Size TargetSize
		{
			get
			{
				// The target is clamped against the output bounds, so it follows StaticOutputSize
				// as well as MinSize and MaxSize.
				return ConstraintUtility.ClampMin(_TargetSize, MinOutputSize, MaxOutputSize);
			}
			set
			{
				_TargetSize = value;
			}
		}

		/// <summary>
		/// Gets the video size.
		/// </summary>
		public virtual Size Size
		{
			get
			{
				// This falls back to the raw stored target, not the clamped TargetSize, and is
				// limited only by the supported bounds, not by MinOutputSize or MaxOutputSize.
				return ConstraintUtility.ClampMin(_Size ?? _TargetSize, MinSupportedSize, MaxSupportedSize);
			}
			protected set
			{
				_Size = value;
			}
		}

		/// <summary>
		/// The static minimum supported video frame rate.
		/// </summary>
		public virtual double MinSupportedFrameRate
		{
			get
			{
				// This is the frame-rate counterpart of the size bounds: 0 is the lowest supported
				// rate, and -1 declares no static maximum.
				return 0;
			}
		}

		/// <summary>
		/// The static maximum supported video frame rate.
		/// </summary>
		public virtual double MaxSupportedFrameRate
		{
			get
			{
				return -1;
			}
		}

		/// <summary>
		/// Gets or sets whether the output frame rate will be constrained to the static minimum or maximum supported video frame rate.
		/// </summary>
		public bool StaticOutputFrameRate { get; set; }

		/// <summary>
		/// Gets the minimum output video frame rate.
		/// </summary>
		public override double MinOutputFrameRate
		{
			get
			{
				// As with sizes, the static flag swaps in the supported bound in place of the
				// configured one.
				if (StaticOutputFrameRate)
				{
					return MinSupportedFrameRate;
				}
				return MinFrameRate;
			}
			protected set
			{
				MinFrameRate = value;
			}
		}

		/// <summary>
		/// Gets the minimum video frame rate.
		/// </summary>
		public virtual double MinFrameRate
		{
			get
			{
				return ConstraintUtility.Max(_MinFrameRate, MinSupportedFrameRate);
			}
			set
			{
				_MinFrameRate = value;
			}
		}

		/// <summary>
		/// Gets the maximum output video frame rate.
		/// </summary>
		public override double MaxOutputFrameRate
		{
			get
			{
				if (StaticOutputFrameRate)
				{
					return MaxSupportedFrameRate;
				}
				return MaxFrameRate;
			}
			protected set
			{
				MaxFrameRate = value;
			}
		}

		/// <summary>
		/// Gets the maximum video frame rate.
		/// </summary>
		public virtual double MaxFrameRate
		{
			get
			{
				return ConstraintUtility.Min(_MaxFrameRate, MaxSupportedFrameRate);
			}
			set
			{
				_MaxFrameRate = value;
			}
		}

		/// <summary>
		/// Gets the target output video frame rate.
		/// </summary>
		public override double TargetOutputFrameRate
		{
			get
			{
				return TargetFrameRate;
			}
			protected set
			{
				TargetFrameRate = value;
			}
		}

		/// <summary>
		/// Gets the target video frame rate.
		/// </summary>
		public virtual double TargetFrameRate
		{
			get
			{
				// The target follows StaticOutputFrameRate through MinOutputFrameRate and
				// MaxOutputFrameRate.
				return ConstraintUtility.ClampMin(_TargetFrameRate, MinOutputFrameRate, MaxOutputFrameRate);
			}
			protected set
			{
				_TargetFrameRate = value;
			}
		}

		/// <summary>
		/// Gets the video frame rate.
		/// </summary>
		public virtual double FrameRate
		{
			get
			{
				// Mirrors Size: the set frame rate comes first, then the stored target, and only
				// the supported rates limit the result.
				return ConstraintUtility.ClampMin(ConstraintUtility.Coalesce(_FrameRate, _TargetFrameRate), MinSupportedFrameRate, MaxSupportedFrameRate);
			}
			protected set
			{
				_FrameRate = value;
			}
		}

		/// <summary>
		/// Sets the preferred configuration of video size and frame rate. Setting the configuration to null will set default preferences.
		/// </summary>
		public VideoConfig TargetConfig
		{
			get
			{
				// A new VideoConfig is built on every read from the clamped target values.
				return new VideoConfig(TargetSize, TargetFrameRate);
			}
			set
			{
				if (value == null)
				{
					// Null restores the unspecified state for the maximum and the target only; the
					// minimum size and frame rate keep their values.
					MaxSize = null;
					TargetSize = null;
					MaxFrameRate = -1;
					TargetFrameRate = -1;
				}
				else
				{
					// The config becomes both the target and the ceiling. For example, 640x480 at
					// 30 fps stores 640x480 as the maximum and target size and 30 as the maximum
					// and target frame rate.
					MaxSize = value.Size;
					TargetSize = value.Size;
					MaxFrameRate = value.FrameRate;
					TargetFrameRate = value.FrameRate;
				}
			}
		}

		/// <summary>
		/// Gets the configuration of video size and frame rate. Returns null if either of those values have not been specified.
		/// </summary>
		public VideoConfig Config
		{
			get
			{
				// Size and FrameRate are derived values, so a config appears once a target is set,
				// even if they were never assigned directly.
				if (this.Size == null || FrameRate == -1)
				{
					return null;
				}

				return new VideoConfig(this.Size, FrameRate);
			}
			protected set
			{
				if (value == null)
				{
					// Clearing resets both actual values to unspecified, after which Size and
					// FrameRate fall back to the stored targets.
					this.Size = null;
					FrameRate = -1;
				}
				else
				{
					this.Size = value.Size;
					FrameRate = value.FrameRate;
				}
			}
		}

		/// <summary>
		/// Gets the source label.
		/// </summary>
		public override string Label
		{
			get
			{
				return string.Format("Null Video Source ({0})", OutputFormat.FullName);
			}
		}

		/// <summary>
		/// Gets whether or not bitrate can be paused.
		/// </summary>
		protected override bool CanPauseBitrate
		{
			get
			{
				// The value is set from outside through UpdateCanPauseBitrate.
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
		/// Update the min output scale.
		/// </summary>
		/// <param name="minOutputScale">The min output scale.</param>
		public virtual void UpdateMinOutputScale(double minOutputScale)
		{
			MinOutputScale = minOutputScale;
		}

		/// <summary>
		/// Update the max output scale.
		/// </summary>
		/// <param name="maxOutputScale">The max output scale.</param>
		public virtual void UpdateMaxOutputScale(double maxOutputScale)
		{
			MaxOutputScale = maxOutputScale;
		}

		/// <summary>
		/// Update the target output scale.
		/// </summary>
		/// <param name="targetOutputScale">The target output scale.</param>
		public virtual void UpdateTargetOutputScale(double targetOutputScale)
		{
			TargetOutputScale = targetOutputScale;
		}

		/// <summary>
		/// Update the min output frame rate.
		/// </summary>
		/// <param name="minOutputFrameRate">The min output frame rate.</param>
		public virtual void UpdateMinOutputFrameRate(double minOutputFrameRate)
		{
			MinOutputFrameRate = minOutputFrameRate;
		}

		/// <summary>
		/// Update the max output frame rate.
		/// </summary>
		/// <param name="maxOutputFrameRate">The max output frame rate.</param>
		public virtual void UpdateMaxOutputFrameRate(double maxOutputFrameRate)
		{
			MaxOutputFrameRate = maxOutputFrameRate;
		}

		/// <summary>
		/// Update the target output frame rate.
		/// </summary>
		/// <param name="targetOutputFrameRate">The target output frame rate.</param>
		public virtual void UpdateTargetOutputFrameRate(double targetOutputFrameRate)
		{
			TargetOutputFrameRate = targetOutputFrameRate;
		}

		/// <summary>
		/// Update the min output size.
		/// </summary>
		/// <param name="minOutputSize">The min output size.</param>
		public virtual void UpdateMinOutputSize(Size minOutputSize)
		{
			// The output bound Update methods route to MinSize, MaxSize and TargetSize, so
			// supported-bound combination and clamping apply to these values on read.
			MinOutputSize = minOutputSize;
		}

		/// <summary>
		/// Update the max output size.
		/// </summary>
		/// <param name="maxOutputSize">The max output size.</param>
		public virtual void UpdateMaxOutputSize(Size maxOutputSize)
		{
			MaxOutputSize = maxOutputSize;
		}

		/// <summary>
		/// Update the target output size.
		/// </summary>
		/// <param name="targetOutputSize">The target output size.</param>
		public virtual void UpdateTargetOutputSize(Size targetOutputSize)
		{
			TargetOutputSize = targetOutputSize;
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
		/// Update the video type.
		/// </summary>
		/// <param name="videoType">The video type.</param>
		public void UpdateVideoType(VideoType videoType)
		{
			this.VideoType = videoType;
		}

		/// <summary>
		/// Initializes the video source.
		/// </summary>
		public NullVideoSource(VideoFormat outputFormat) : base(outputFormat)
		{
		}

		/// <summary>
		/// Initializes the video source.
		/// </summary>
		/// <param name="outputFormat">The output format.</param>
		/// <param name="config">Optional target config.</param>
		public NullVideoSource(VideoFormat outputFormat, VideoConfig config) : base(outputFormat)
		{
			// A null config takes the reset branch of TargetConfig, leaving the maximum and target
			// unspecified.
			TargetConfig = config;
		}

		/// <summary>
		/// Processes a video frame through the wrapped source.
		/// </summary>
		/// <param name="frame">Frame to pass.</param>
		public virtual void ProcessFrame(VideoFrame frame)
		{
			RaiseFrame(frame);
		}

		/// <summary>
		/// Processes a control frame response through the wrapped source.
		/// </summary>
		/// <param name="controlFrameResponse">The control frame.</param>
		public virtual void ProcessControlFrameResponse(MediaControlFrame controlFrameResponse)
		{
			RaiseControlFrameResponse(controlFrameResponse);
		}

		/// <summary>
		/// Processes control frame responses through the wrapped source.
		/// </summary>
		/// <param name="controlFrameResponses">The control frame responses.</param>
		public virtual void ProcessControlFrameResponses(MediaControlFrame[] controlFrameResponses)
		{
			RaiseControlFrameResponses(controlFrameResponses);
		}

		/// <summary>
		/// Generates and processes a raw image. Uses the configuration and output format.
		/// </summary>
		public virtual void GenerateAndProcessRawFrame()
		{
			// Only uncompressed output can be filled from a generated image.
			if (OutputFormat.IsCompressed)
			{
				throw new Exception("Cannot generate a raw frame. Output format is compressed.");
			}
			// Config stays null until both a size and a frame rate resolve, e.g. after
			// TargetConfig is set.
			if (Config == null)
			{
				throw new Exception("Cannot generate a raw frame. Config has not been set.");
			}

			// Width and height come from Config, and the pixel format from the output format name.
			ProcessFrame(VideoFrame.GenerateFrame(Config.Width, Config.Height, OutputFormat.Name));
		}

		/// <summary>
		/// Starts processing.
		/// </summary>
		protected override Future<object> DoStart()
		{
			// There is no capture device, so start and stop complete at once.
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
				return _InputRtpStreamId;
			}
			set
			{
				_InputRtpStreamId = value;
			}
		}
	}
}
