/*
 * Fallback domain key and name; ClientBase sends domain headers only for values that differ from
 * these.
 */
namespace VALMEBEX.BelneLio.Signalling {
	internal class Defaults {

		private static readonly string _DomainKey = "11111111-1111-1111-1111-111111111111";
		public static string DomainKey {
			get {
				return _DomainKey;
			}
		}

		private static readonly string _DomainName = "localhost";
		public static string DomainName {
			get {
				return _DomainName;
			}
		}
	}
}
