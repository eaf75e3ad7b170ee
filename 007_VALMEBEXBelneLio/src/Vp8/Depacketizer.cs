/*
 * Reassembles VP8 video from RTP packets by plugging VP8-specific pieces into the generic
 * VideoDepacketizer. A fragment is built from each packet's header and payload, Utility detects
 * keyframes from the frame bytes, and the fragment itself decides whether a sequence gap is
 * tolerated.
 */
namespace VALMEBEX.BelneLio.Vp8
{
	public class Depacketizer : VideoDepacketizer<Fragment>
	{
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

		protected override bool IsGapAllowed(Fragment fragment, Fragment lastFragment)
		{
			return fragment.IsGapAllowed(lastFragment);
		}

		public override string Label
		{
			get
			{
				return "VP8 Depacketizer";
			}
		}

		protected override void DoDestroy()
		{
		}
	}
}
