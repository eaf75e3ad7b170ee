/*
 * Completion result of a disconnect, carrying an exception that is set only internally.
 */
using System;

namespace VALMEBEX.BelneLio.Signalling {

	internal class DisconnectCompleteArgs : CompleteArgs {
		public Exception Exception {
			get;
			internal set;
		}
	}
}
