namespace VALMEBEX.BelneLio
{
	/// <summary>
	/// A basic implementation of <see cref="AudioPacketizer"/>.
	/// </summary>
	public class BasicAudioPacketizer : AudioPacketizer
	{
		/// <summary>
		/// Gets the string that identifies this element.
		/// </summary>
		/// <value>
		/// The label.
		/// </value>
		public override string Label
		{
			get { return "Basic Audio Packetizer"; }
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="BasicAudioPacketizer"/> class.
		/// </summary>
		/// <param name="format">The format.</param>
		public BasicAudioPacketizer(AudioFormat format) : base(format)
		{
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="BasicAudioPacketizer"/> class.
		/// </summary>
		/// <param name="inputFormat">The input format.</param>
		/// <param name="outputFormat">The output format.</param>
		public BasicAudioPacketizer(AudioFormat inputFormat, AudioFormat outputFormat)
			: base(inputFormat, outputFormat)
		{
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="BasicAudioPacketizer"/> class.
		/// </summary>
		/// <param name="input">The input.</param>
		public BasicAudioPacketizer(IAudioOutput input)
			: base(input)
		{
		}

		/// <summary>
		/// Does the process frame.
		/// </summary>
		/// <param name="frame">The frame.</param>
		/// <param name="inputBuffer">The input buffer.</param>
		protected override void DoProcessFrame(AudioFrame frame, AudioBuffer inputBuffer)
		{
			var inputBuffers = inputBuffer.DataBuffers;
			// The header array has one slot per data buffer, so headers line up with DataBuffers
			// by index; its entries are not filled in here. Format is built from the input format,
			// then overwritten with OutputFormat.
			var packetizedBuffer = new PacketizedAudioBuffer(inputBuffers, inputBuffer.Format, new RtpPacketHeader[inputBuffers.Length]) { Format = OutputFormat };
			// Add the buffer before raising so the raised frame carries it.
			frame.AddBuffer(packetizedBuffer);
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
