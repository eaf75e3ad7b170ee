/*
 * Makes the generated Android resource designer class available in this library's namespace
 * through an empty subclass.
 */
using _Microsoft.Android.Resource.Designer;

namespace VALMEBEX.BelneLio
{
	public class Resource : global::_Microsoft.Android.Resource.Designer.Resource
	{
        public Resource()
            : base()
        {
        }
	}
}
