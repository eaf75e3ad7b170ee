using System.Collections.Generic;

namespace VALMEBEX.BelneLio {
	/// <summary>
	/// Represents a collection of IceServer objects.
	/// </summary>
	public class IceServerCollection : Collection<IceServer, IceServerCollection> {
		protected override IceServer[] ArrayFromList(List<IceServer> list) {
			return list.ToArray();
		}

		override protected IceServerCollection CreateCollection() {
			// Returns a new, empty collection of the same type.
			return new IceServerCollection();
		}
	}
}
