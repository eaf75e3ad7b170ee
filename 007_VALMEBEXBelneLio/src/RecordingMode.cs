/*
 * Fixed recording mode strings, exposed as read-only static properties so that each getter returns
 * the same literal on every call.
 */
namespace VALMEBEX.BelneLio {
	/// <summary>
	/// Recording mode values.
	/// </summary>
	public static class RecordingMode {
		public static string AudioVideo {
			get { return "AudioVideo"; }
		}

		public static string AudioOnly {
			get { return "AudioOnly"; }
		}

		public static string VideoOnly {
			get { return "VideoOnly"; }
		}
	}
}
