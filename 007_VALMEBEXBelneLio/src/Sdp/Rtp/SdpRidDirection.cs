/*
 * Holds the two direction tokens, "send" and "recv", as static strings.
 */
namespace VALMEBEX.BelneLio.Sdp.Rtp {
	public class RidDirection {
		public static string Send { get { return "send"; } }

		public static string Receive { get { return "recv"; } }

		public RidDirection () {
		}
	}
}
