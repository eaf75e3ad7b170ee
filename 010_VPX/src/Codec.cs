/*
 * Codec identifiers, with Vp8 and Vp9 set explicitly to one and two.
 */
namespace VALMEBEX.BelneLio.Vpx
{
	public enum Codec
	{
		Vp8 = 1,
		Vp9 = 2
	}
}
