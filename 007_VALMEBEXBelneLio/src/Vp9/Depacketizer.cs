/*
 * Reassembles VP9 video from RTP packets for the generic VideoDepacketizer. Each packet becomes a
 * Fragment that strips the VP9 payload descriptor, and Utility.IsKeyFrame recognises keyframes
 * from the frame bytes. IsGapAllowed is not overridden here, so gap handling stays with the base
 * class.
 */
namespace VALMEBEX.BelneLio.Vp9
{
	public class Depacketizer : VideoDepacketizer<Fragment>
	{
		public bool SequenceNumberingViolated { get; private set; }

		public Depacketizer()
			: base(new Format())
		{}

		public Depacketizer(IVideoOutput input)
			: this()
		{
			AddInput(input);
		}

		protected override Fragment DoCreateFragment(RtpPacketHeader header, DataBuffer dataBuffer)
		{
			return new Fragment(header, dataBuffer);
		}

		protected override bool IsKeyFrame(DataBuffer inputBuffer)
		{
			return Utility.IsKeyFrame(inputBuffer);
		}

		public override string Label
		{
			get
			{
				return "VP9 Depacketizer";
			}
		}

		protected override void DoDestroy()
		{
		}
	}
}
