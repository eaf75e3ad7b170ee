namespace VALMEBEX.BelneLio
{
	/// <summary>
	/// The result of comparing a first item to a second.
	/// </summary>
	public enum CompareResult
	{
		/// <summary>
		/// The first item sorts before the second.
		/// </summary>
		Negative = -1,
		/// <summary>
		/// The items sort equally.
		/// </summary>
		Equal = 0,
		/// <summary>
		/// The first item sorts after the second.
		/// </summary>
		Positive = 1
	}
}
