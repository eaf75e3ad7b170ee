/*
 * Creates HttpTransfer instances through a replaceable static function, installing the default
 * when none is set; a null result from a custom function also falls back to HttpClientTransfer.
 */
namespace VALMEBEX.BelneLio {

	public class HttpTransferFactory {

		public static Function0<HttpTransfer> CreateHttpTransfer { get; set; }

		public static HttpTransfer GetHttpTransfer() {
			if (CreateHttpTransfer == null) {
				CreateHttpTransfer = DefaultCreateHttpTransfer;
			}
			var createHttpTransfer = CreateHttpTransfer;
			var transfer = createHttpTransfer();
			if (transfer == null) {
				transfer = DefaultCreateHttpTransfer();
			}
			return transfer;
		}

		internal static HttpTransfer DefaultCreateHttpTransfer() {
			return new HttpClientTransfer();
		}
	}
}
