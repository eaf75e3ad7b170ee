namespace VALMEBEX.BelneLio.H265
{
	/// <summary>
	/// The H.265 video format.
	/// </summary>
	public class Format : VideoFormat
	{
		/// <summary>
		/// Gets the minimum bitrate (kbps).
		/// </summary>
		public override int MinBitrate
		{
			get
			{
				return 100;
			}
		}

		/// <summary>
		/// Gets the maximum bitrate (kbps).
		/// </summary>
		public override int MaxBitrate
		{
			get
			{
				// Bitrates are in kbps: 100 kbps up to 100 Mbps.
				return 100000;
			}
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="Format"/> class (90 kHz clock).
		/// </summary>
		public Format()
			: base(VideoFormat.H265Name)
		{ }

		/// <summary>
		/// Initializes a new instance of the <see cref="Format"/> class.
		/// </summary>
		/// <param name="clockRate">The clock rate.</param>
		public Format(int clockRate)
			: base(VideoFormat.H265Name, clockRate)
		{ }

		/// <summary>
		/// Creates an instance for cloning.
		/// </summary>
		protected override VideoFormat CreateInstance()
		{
			// Uses the parameterless constructor, so the new instance starts with the default
			// clock rate.
			return new Format();
		}
	}
}
