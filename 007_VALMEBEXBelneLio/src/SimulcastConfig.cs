namespace VALMEBEX.BelneLio
{
	/// <summary>
	/// Simulcast settings of a local media for one media type: whether simulcast is on, how many encodings to send and
	/// the bitrate of the first (largest) one. The subclasses derive the encoding configs from these.
	/// </summary>
	public abstract class SimulcastConfig
	{
		private int _EncodingCount;
		private int _PreferredBitrate;

		/// <summary>
		/// Gets or sets whether simulcast is off (one encoding with default settings is sent). Off unless turned on.
		/// </summary>
		public bool Disabled { get; set; }

		/// <summary>
		/// Gets or sets the number of encodings to send when simulcast is on (at least 1).
		/// </summary>
		public int EncodingCount
		{
			get { return _EncodingCount; }
			set { _EncodingCount = MathAssistant.Max(1, value); }
		}

		/// <summary>
		/// Gets or sets the bitrate in kbps of the first encoding; the others are derived from it.
		/// </summary>
		public int PreferredBitrate
		{
			get { return _PreferredBitrate; }
			set { _PreferredBitrate = MathAssistant.Max(0, value); }
		}

		protected SimulcastConfig(int encodingCount, int preferredBitrate)
		{
			// Simulcast starts off. The setters then clamp the arguments, so passing 0 and -5
			// gives an EncodingCount of 1 and a PreferredBitrate of 0.
			Disabled = true;
			EncodingCount = encodingCount;
			PreferredBitrate = preferredBitrate;
		}
	}
}
