namespace VALMEBEX.BelneLio
{
	/// <summary>
	/// The settings of one audio encoding a local media sends (one per simulcast layer).
	/// </summary>
	public class AudioEncodingConfig
	{
		/// <summary>
		/// Gets or sets the target bitrate in kbps, or -1 to leave it to the encoder.
		/// </summary>
		public int Bitrate { get; set; }

		public AudioEncodingConfig()
		{
			// -1 means no target is set and the encoder chooses.
			Bitrate = -1;
		}
	}
}
