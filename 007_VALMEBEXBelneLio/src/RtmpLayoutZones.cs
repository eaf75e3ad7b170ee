/*
 * Names of layout zones, given as fixed lowercase hyphenated strings through read-only static
 * properties. Callers can use these instead of retyping the literals, so that the text they
 * compare or send matches exactly.
 */
namespace VALMEBEX.BelneLio
{
	public static class RtmpLayoutZones
	{
		public static string PromotedFloat
		{
			get { return "promoted-float"; }
		}

		public static string FullSingle
		{
			get { return "full-single"; }
		}

		public static string Full
		{
			get { return "full"; }
		}

		public static string PromotedLeftSingle
		{
			get { return "promoted-left-single"; }
		}

		public static string PromotedLeft
		{
			get { return "promoted-left"; }
		}

		public static string PromotedTop
		{
			get { return "promoted-top"; }
		}

		public static string PromotedBottom
		{
			get { return "promoted-bottom"; }
		}

		public static string PromotedRight
		{
			get { return "promoted-right"; }
		}
	}
}
