namespace VALMEBEX.BelneLio
{
	/// <summary>
	/// A class containing encoder configuration settings.
	/// </summary>
	public class RtcAudioTrackConfig
	{
		/// <summary>
		/// Gets or sets a value indicating whether Opus is disabled.
		/// </summary>
		/// <value>True if Opus should be disabled; otherwise, false.</value>
		public bool OpusDisabled
		{
			get;
			set;
		}

		/// <summary>
		/// Gets or sets a value indicating whether G722 is disabled.
		/// </summary>
		/// <value>True if G722 should be disabled; otherwise, false.</value>
		public bool G722Disabled
		{
			get;
			set;
		}

		/// <summary>
		/// Gets or sets a value indicating whether PCMU is disabled.
		/// </summary>
		/// <value>True if PCMU should be disabled; otherwise, false.</value>
		public bool PcmuDisabled
		{
			get;
			set;
		}

		/// <summary>
		/// Gets or sets a value indicating whether PCMA is disabled.
		/// </summary>
		/// <value>True if PCMA should be disabled; otherwise, false.</value>
		public bool PcmaDisabled
		{
			get;
			set;
		}

		/// <summary>
		/// Gets or sets a value indicating whether L16 is disabled.
		/// </summary>
		/// <value>True if L16 should be disabled; otherwise, false.</value>
		public bool L16Disabled
		{
			get;
			set;
		}

		/// <summary>
		/// The default value of <see cref="L16Disabled"/>.
		/// </summary>
		/// <value>True.</value>
		public static bool DefaultL16Disabled
		{
			get
			{
				return true;
			}
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="RtcAudioTrackConfig"/> class.
		/// </summary>
		public RtcAudioTrackConfig()
		{
			// Only L16 starts disabled; the other codec flags default to false, so those codecs
			// are enabled.
			L16Disabled = DefaultL16Disabled;
		}

	}
}
