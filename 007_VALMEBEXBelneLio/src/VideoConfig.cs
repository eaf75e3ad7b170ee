using System;

namespace VALMEBEX.BelneLio {
	/// <summary>
	/// Represents a configuration for a video media source.
	/// </summary>
	public class VideoConfig : MediaConfig<VideoConfig> {
		Size _Size;
		double _FrameRate;

		/// <summary>
		/// Gets or sets the size.
		/// </summary>
		public Size Size {
			get { return _Size; }
			set {
				if (value == null) {
					throw new Exception("Size cannot be null.");
				}
				_Size = value;
			}
		}

		/// <summary>
		/// Gets the width.
		/// </summary>
		public int Width {
			get { return this.Size.Width; }
		}

		/// <summary>
		/// Gets the height.
		/// </summary>
		public int Height {
			get { return this.Size.Height; }
		}

		/// <summary>
		/// Gets or sets the frame rate.
		/// </summary>
		public double FrameRate {
			get { return _FrameRate; }
			set {
				if (value <= 0) {
					throw new Exception("Frame-rate must be greater than 0.");
				}
				_FrameRate = value;
			}
		}

		/// <summary>
		/// Initializes a new instance of the VideoConfig class.
		/// </summary>
		/// <param name="width">The width.</param>
		/// <param name="height">The height.</param>
		/// <param name="frameRate">The frame rate.</param>
		public VideoConfig(int width, int height, double frameRate) 
			: this(new Size(width, height), frameRate) {
		}

		/// <summary>
		/// Initializes a new instance of the VideoConfig class.
		/// </summary>
		/// <param name="width">The width.</param>
		/// <param name="height">The height.</param>
		/// <param name="frameRate">The frame rate.</param>
		/// <param name="clockRate">The RTP clock rate.</param>
		public VideoConfig(int width, int height, double frameRate, int clockRate)
			: this(new Size(width, height), frameRate, clockRate) {
		}

		/// <summary>
		/// Initializes a new instance of the VideoConfig class.
		/// </summary>
		/// <param name="size">The size.</param>
		/// <param name="frameRate">The frame rate.</param>
		public VideoConfig(Size size, double frameRate)
			: this(size, frameRate, 90000) {
		}

		/// <summary>
		/// Initializes a new instance of the VideoConfig class.
		/// </summary>
		/// <param name="size">The size.</param>
		/// <param name="frameRate">The frame rate.</param>
		/// <param name="clockRate">The RTP clock rate.</param>
		public VideoConfig(Size size, double frameRate, int clockRate)
			: base(clockRate) {
			this.Size = size;
			this.FrameRate = frameRate;
		}

		/// <summary>
		/// Returns a <see cref="System.String" /> that represents this instance.
		/// </summary>
		/// <returns>A <see cref="System.String" /> that represents this instance.</returns>
		public override string ToString() {
			return string.Format("Clock Rate: {0}, Width: {1}, Height: {2}, Frame Rate: {3}", 
				this.ClockRate.ToString(), this.Width.ToString(),
				this.Height.ToString(), this.FrameRate.ToString());
		}

		/// <summary>
		/// Determines whether this instance can be equated to another configuration.
		/// </summary>
		/// <param name="config">The configuration.</param>
		/// <returns></returns>
		public override bool IsEquivalent(VideoConfig config) {
			if (!base.IsEquivalent(config)) {
				return false;
			}
			return
				this.Width == config.Width
				&&
				this.Height == config.Height
				&&
				this.FrameRate == config.FrameRate;
		}

		/// <summary>
		/// Gets the frame duration.
		/// </summary>
		public double FrameDuration {
			get {
				var frameRate = this.FrameRate;
				if (frameRate <= 0) {
					return -1;
				}
				return 1000 / frameRate;
			}
		}
	}
}
