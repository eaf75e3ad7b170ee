using System;

namespace VALMEBEX.BelneLio {

	public static class HttpWebRequestTransfer {

		/// <summary>
		/// Gets the code of this platform, sent with each request (query "src").
		/// </summary>
		public static string GetPlatformCode() {
			// For example, PlatformID.Win32NT gives "cs-win32nt".
			return "cs-" + Environment.OSVersion.Platform.ToString().ToLower();
		}
	}
}
