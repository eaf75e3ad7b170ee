/*
 * Derives from the Android resource designer class and adds nothing but a parameterless
 * constructor.
 */
namespace VALMEBEX.BelneLio.Opus {
	public class Resource : global::_Microsoft.Android.Resource.Designer.Resource {
		/// <summary>Resource Constructor</summary>
		public Resource() {
		}
	}
}
