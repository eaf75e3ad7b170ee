/*
 * Optional per-call request settings; the nullable ones tell "not set" apart from an explicit
 * value.
 */
namespace VALMEBEX.BelneLio.Signalling {
	internal abstract class InputArgs : Extensible {

		public string RequestUrl {
			get;
			set;
		}

		public int? RequestTimeout {
			get;
			set;
		}

		public int? RequestMaxRetries {
			get;
			set;
		}

		public bool? Synchronous {
			get;
			set;
		}
	}
}
