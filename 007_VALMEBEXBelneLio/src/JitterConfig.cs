namespace VALMEBEX.BelneLio
{
	/// <summary>
	/// Represents a jitter buffer configuration.
	/// </summary>

	public class JitterConfig
	{
		/// <summary>
		/// Gets or sets whether to disable buffering.
		/// </summary>

		public bool DisableBuffering { get; set; }

		/// <summary>
		/// Defaults to 100 and is never negative.
		/// </summary>
		private int _BufferLength = 100;

		/// <summary>
		/// Gets or sets the buffer length.
		/// </summary>
		public int BufferLength
		{
			get
			{
				return _BufferLength;
			}
			set
			{
				// Negative lengths are clamped, e.g. -5 becomes 0.
				_BufferLength = MathAssistant.Max(value, 0);
			}
		}
		

		/// <summary>
		/// Creates a new instance of [JitterConfig].
		/// </summary>
		public JitterConfig()
		{
		}

		/// <summary>
		/// Creates a new instance of [JitterConfig].
		/// </summary>
		/// <param name="bufferLength">The buffer length.</param>
		public JitterConfig(int bufferLength)
		{
			// Goes through the setter so the same clamp applies.
			BufferLength = bufferLength;
		}
	}
}
