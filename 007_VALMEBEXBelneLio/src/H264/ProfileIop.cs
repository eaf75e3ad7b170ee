namespace VALMEBEX.BelneLio.H264
{
	public class ProfileIop
	{
		/// <summary>
		/// Gets and sets constraint set 0.
		/// </summary>
		public bool ConstraintSet0
		{
			get { return DataBuffer.Read1(0, 0); }
			set { DataBuffer.Write1(value, 0, 0); }
		}

		/// <summary>
		/// Gets and sets constraint set 1.
		/// </summary>
		public bool ConstraintSet1
		{
			get { return DataBuffer.Read1(0, 1); }
			set { DataBuffer.Write1(value, 0, 1); }
		}

		/// <summary>
		/// Gets and sets constraint set 2.
		/// </summary>
		public bool ConstraintSet2
		{
			get { return DataBuffer.Read1(0, 2); }
			set { DataBuffer.Write1(value, 0, 2); }
		}

		public DataBuffer DataBuffer { get; private set; }

		/// <summary>
		/// Wraps a single byte. The flags below read and write that byte in place, so changes show
		/// up in ProfileLevelId.ToString.
		/// </summary>
		public ProfileIop(byte profileIop)
		{
			DataBuffer = VALMEBEX.BelneLio.DataBuffer.Wrap(new byte[] { profileIop });
		}
	}
}
