/*
 * Delegates returning nothing that take zero to three typed parameters.
 */
namespace VALMEBEX.BelneLio {

	public delegate void Action0();
	public delegate void Action1<T>(T p);
	public delegate void Action2<T1, T2>(T1 p1, T2 p2);
	public delegate void Action3<T1, T2, T3>(T1 p1, T2 p2, T3 p3);

}
