/*
 * Generic delegate types for functions that take zero to ten parameters and return R, each named
 * by its parameter count.
 */
namespace VALMEBEX.BelneLio {

	/// <summary>
	/// Takes no arguments and only produces a value of type R.
	/// </summary>
	public delegate R Function0<R>();
	/// <summary>
	/// Function10 is declared ahead of Function1; declaration order in the file has no effect on
	/// use.
	/// </summary>
	public delegate R Function10<T1, T2, T3, T4, T5, T6, T7, T8, T9, T10, R>(T1 p1, T2 p2, T3 p3, T4 p4, T5 p5, T6 p6, T7 p7, T8 p8, T9 p9, T10 p10);
	/// <summary>
	/// The single parameter is named p, while the wider delegates number theirs from p1 upward.
	/// </summary>
	public delegate R Function1<T, R>(T p);
	public delegate R Function2<T1, T2, R>(T1 p1, T2 p2);
	public delegate R Function3<T1, T2, T3, R>(T1 p1, T2 p2, T3 p3);
	public delegate R Function4<T1, T2, T3, T4, R>(T1 p1, T2 p2, T3 p3, T4 p4);
	public delegate R Function5<T1, T2, T3, T4, T5, R>(T1 p1, T2 p2, T3 p3, T4 p4, T5 p5);
	public delegate R Function6<T1, T2, T3, T4, T5, T6, R>(T1 p1, T2 p2, T3 p3, T4 p4, T5 p5, T6 p6);
	public delegate R Function7<T1, T2, T3, T4, T5, T6, T7, R>(T1 p1, T2 p2, T3 p3, T4 p4, T5 p5, T6 p6, T7 p7);
	public delegate R Function8<T1, T2, T3, T4, T5, T6, T7, T8, R>(T1 p1, T2 p2, T3 p3, T4 p4, T5 p5, T6 p6, T7 p7, T8 p8);
	/// <summary>
	/// Each parameter type parameter T1 to T9 matches the position of its argument, with the result
	/// type R always last.
	/// </summary>
	public delegate R Function9<T1, T2, T3, T4, T5, T6, T7, T8, T9, R>(T1 p1, T2 p2, T3 p3, T4 p4, T5 p5, T6 p6, T7 p7, T8 p8, T9 p9);

}
