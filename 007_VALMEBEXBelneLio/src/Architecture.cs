namespace VALMEBEX.BelneLio
{
	/// <summary>
	/// The processor architecture the process runs on.
	/// </summary>
	public enum Architecture
	{
		/// <summary>
		/// Values start at one, so a zero value matches no member.
		/// </summary>
		Unknown = 1,
		X86 = 2,
		X64 = 3,
		Arm = 4,
		Arm64 = 5
	}
}
