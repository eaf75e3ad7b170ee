using System;

namespace VALMEBEX.BelneLio {
	/// <summary>
	/// Represents a configuration for a screen media source.
	/// </summary>
	public class ScreenConfig : MediaConfig<ScreenConfig> {
		Rectangle _Region;
		double _FrameRate;

		/// <summary>
		/// Gets or sets the region.
		/// </summary>
		public Rectangle Region {
			get { return _Region; }
			set {
				if (value == null) {
					throw new Exception("Region cannot be null.");
				}
				_Region = value;
			}
		}

		/// <summary>
		/// Gets or sets the origin (0, 0).
		/// </summary>
		public Point Origin {
			get { return Region.Origin; }
			set { Region.Origin = value; }
		}

		/// <summary>
		/// Gets the x coordinate of the origin.
		/// </summary>
		public int X {
			get { return Origin.X; }
		}

		/// <summary>
		/// Gets the y coordinate of the origin.
		/// </summary>
		public int Y {
			get { return Origin.Y; }
		}

		/// <summary>
		/// Gets or sets the size.
		/// </summary>
		public Size Size {
			get { return Region.Size; }
			set { Region.Size = value; }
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
		/// Initializes a new instance of the ScreenConfig class.
		/// </summary>
		/// <param name="x">The origin x-coordinate.</param>
		/// <param name="y">The origin y-coordinate.</param>
		/// <param name="width">The width.</param>
		/// <param name="height">The height.</param>
		/// <param name="frameRate">The frame rate.</param>
		public ScreenConfig(int x, int y, int width, int height, double frameRate)
			: this(new Point(x, y), new Size(width, height), frameRate) {
		}

		/// <summary>
		/// Initializes a new instance of the ScreenConfig class.
		/// </summary>
		/// <param name="x">The x.</param>
		/// <param name="y">The y.</param>
		/// <param name="width">The width.</param>
		/// <param name="height">The height.</param>
		/// <param name="frameRate">The frame rate.</param>
		/// <param name="clockRate">The RTP clock rate.</param>
		public ScreenConfig(int x, int y, int width, int height, double frameRate, int clockRate)
			: this(new Point(x, y), new Size(width, height), frameRate, clockRate) {
		}

		/// <summary>
		/// Initializes a new instance of the ScreenConfig class.
		/// </summary>
		/// <param name="origin">The origin.</param>
		/// <param name="size">The size.</param>
		/// <param name="frameRate">The frame rate.</param>
		public ScreenConfig(Point origin, Size size, double frameRate) 
			: this(new Rectangle(origin, size), frameRate) {
		}

		/// <summary>
		/// Initializes a new instance of the ScreenConfig class.
		/// </summary>
		/// <param name="origin">The origin.</param>
		/// <param name="size">The size.</param>
		/// <param name="frameRate">The frame rate.</param>
		/// <param name="clockRate">The RTP clock rate.</param>
		public ScreenConfig(Point origin, Size size, double frameRate, int clockRate)
			: this(new Rectangle(origin, size), frameRate, clockRate) {
		}

		/// <summary>
		/// Initializes a new instance of the ScreenConfig class.
		/// </summary>
		/// <param name="region">The region.</param>
		/// <param name="frameRate">The frame rate.</param>
		public ScreenConfig(Rectangle region, double frameRate)
			: this(region, frameRate, 90000) {
		}

		/// <summary>
		/// Initializes a new instance of the ScreenConfig class.
		/// </summary>
		/// <param name="region">The region.</param>
		/// <param name="frameRate">The frame rate.</param>
		/// <param name="clockRate">The RTP clock rate.</param>
		public ScreenConfig(Rectangle region, double frameRate, int clockRate)
			: base(clockRate) {
			this.Region = region;
			this.FrameRate = frameRate;
		}

		/// <summary>
		/// Returns a <see cref="System.String" /> that represents this instance.
		/// </summary>
		/// <returns>A <see cref="System.String" /> that represents this instance.</returns>
		public override string ToString() {
			return string.Format("Clock Rate: {0}, X: {1}, Y: {2} Width: {3}, Height: {4}, Frame Rate: {5}", 
				this.ClockRate.ToString(), this.X.ToString(), this.Y.ToString(), 
				this.Width.ToString(), this.Height.ToString(), this.FrameRate.ToString());
		}

		/// <summary>
		/// Determines whether this instance can be equated to another configuration.
		/// </summary>
		/// <param name="config">The configuration.</param>
		/// <returns></returns>
		public override bool IsEquivalent(ScreenConfig config) {
			if (!base.IsEquivalent(config)) {
				return false;
			}
			return
				this.X == config.X
				&&
				this.Y == config.Y
				&&
				this.Width == config.Width
				&&
				this.Height == config.Height
				&&
				this.FrameRate == config.FrameRate;
		}
	}
}
