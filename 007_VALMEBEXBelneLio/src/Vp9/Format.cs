/*
 * Describes the VP9 video format by name, with an optional clock rate, and reports fixed bitrate
 * bounds of 100 and 100000. CreateInstance builds copies through the parameterless constructor.
 */
namespace VALMEBEX.BelneLio.Vp9
{
	public class Format : VideoFormat
	{
		public Format()
			: base(VideoFormat.Vp9Name)
		{ }

		public Format(int clockRate)
			: base(VideoFormat.Vp9Name, clockRate)
		{ }

		protected override VideoFormat CreateInstance()
		{
			return new Format();
		}

		public override int MinBitrate
		{
			get
			{
				return 100;
			}
		}
		public override int MaxBitrate
		{
			get
			{
				return 100000;
			}
		}
	}
}
