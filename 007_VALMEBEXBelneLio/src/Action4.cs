namespace VALMEBEX.BelneLio
{
	/// <summary>
	/// A method that takes four parameters and returns nothing.
	/// </summary>
	public delegate void Action4<T1, T2, T3, T4>(T1 p1, T2 p2, T3 p3, T4 p4);
}
