namespace VALMEBEX.BelneLio.H264
{
	/// <summary>
	/// These are profile_idc values, the first byte of a profile-level-id. ProfileLevelId.ToString
	/// casts them to byte, so any new value must stay below 256.
	/// </summary>
	public class ProfileIdc
	{
		/// <summary>
		/// Gets the baseline.
		/// </summary>
		public static int Baseline
		{
			get { return 66; }
		}

		/// <summary>
		/// Gets the main.
		/// </summary>
		public static int Main
		{
			get { return 77; }
		}

		/// <summary>
		/// Gets the scalable baseline.
		/// </summary>
		public static int ScalableBaseline
		{
			get { return 83; }
		}

		/// <summary>
		/// Gets the scalable high.
		/// </summary>
		public static int ScalableHigh
		{
			get { return 86; }
		}

		/// <summary>
		/// Gets the extended.
		/// </summary>
		public static int Extended
		{
			get { return 88; }
		}

		/// <summary>
		/// Gets the high.
		/// </summary>
		public static int High
		{
			get { return 100; }
		}

		/// <summary>
		/// Gets the high10.
		/// </summary>
		public static int High10
		{
			get { return 110; }
		}

		/// <summary>
		/// Gets the high422.
		/// </summary>
		public static int High422
		{
			get { return 122; }
		}

		/// <summary>
		/// Gets the high444.
		/// </summary>
		public static int High444
		{
			get { return 144; }
		}

		/// <summary>
		/// Gets the cavlc444.
		/// </summary>
		public static int Cavlc444
		{
			get { return 244; }
		}
	}
}
