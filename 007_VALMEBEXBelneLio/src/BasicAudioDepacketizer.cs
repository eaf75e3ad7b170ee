namespace VALMEBEX.BelneLio
{
	/// <summary>
	/// A basic implementation of <see cref="AudioDepacketizer"/>.
	/// </summary>
	public class BasicAudioDepacketizer : AudioDepacketizer
	{
		/// <summary>
		/// Gets the string that identifies this element.
		/// </summary>
		/// <value>
		/// The label.
		/// </value>
		public override string Label
		{
			get { return "Basic Audio Depacketizer"; }
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="BasicAudioDepacketizer"/> class.
		/// </summary>
		/// <param name="format">The format.</param>
		public BasicAudioDepacketizer(AudioFormat format) : base(format)
		{
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="BasicAudioDepacketizer"/> class.
		/// </summary>
		/// <param name="inputFormat">The input format.</param>
		/// <param name="outputFormat">The output format.</param>
		public BasicAudioDepacketizer(AudioFormat inputFormat, AudioFormat outputFormat) : base(inputFormat, outputFormat)
		{
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="BasicAudioDepacketizer"/> class.
		/// </summary>
		/// <param name="input">The input.</param>
		public BasicAudioDepacketizer(IAudioOutput input) : base(input)
		{
		}

		/// <summary>
		/// Does the process frame.
		/// </summary>
		/// <param name="frame">The frame.</param>
		/// <param name="inputBuffer">The input buffer.</param>
		protected override void DoProcessFrame(AudioFrame frame, AudioBuffer inputBuffer)
		{
			// The clone's DataBuffers is set to the same array the input holds, so the payload
			// passes through untouched and only the format changes to OutputFormat.
			var depacketizedBuffer = inputBuffer.Clone();
			depacketizedBuffer.DataBuffers = inputBuffer.DataBuffers;
			depacketizedBuffer.Format = OutputFormat;
			// The buffer is added to the frame before RaiseFrame so downstream elements see it in
			// the raised frame.
			frame.AddBuffer(depacketizedBuffer);
			RaiseFrame(frame);
		}

		/// <summary>
		/// Does the destroy.
		/// </summary>
		protected override void DoDestroy()
		{
		}

	}
}
