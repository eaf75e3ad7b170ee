/*
 * Names two mask kinds, Random and Bursty, numbered from one, so the default zero matches neither.
 */
namespace VALMEBEX.BelneLio {

	public enum FecMaskType {
		Random = 1,
		Bursty = 2
	}

}
