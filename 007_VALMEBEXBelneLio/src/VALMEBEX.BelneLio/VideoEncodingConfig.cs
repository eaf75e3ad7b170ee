namespace VALMEBEX.BelneLio
{
	/// <summary>
	/// The settings of one video encoding a local media sends (one per simulcast layer).
	/// </summary>
	public class VideoEncodingConfig
	{
		/// <summary>
		/// Gets or sets the target bitrate in kbps, or -1 to leave it to the encoder.
		/// </summary>
		public int Bitrate { get; set; }

		/// <summary>
		/// Gets or sets the frame rate in frames per second, or -1 for the source's rate.
		/// </summary>
		public double FrameRate { get; set; }

		/// <summary>
		/// Gets or sets the scale of the frame size relative to the source (1 = full size, 0.5 = half), or -1 for full size.
		/// </summary>
		public double Scale { get; set; }

		/// <summary>
		/// Gets or sets whether the encoding is switched off.
		/// </summary>
		public bool Deactivated { get; set; }

		public VideoEncodingConfig()
		{
			Bitrate = -1;
			FrameRate = -1;
			Scale = -1;
		}
	}
}
