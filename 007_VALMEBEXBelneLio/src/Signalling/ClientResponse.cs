/*
 * Result of a client send, holding messages or an exception with its failure source. Message reads
 * the first of Messages, or null when the array is null or empty, and setting it replaces Messages
 * with a one-element array.
 */
using System;

namespace VALMEBEX.BelneLio.Signalling {

	internal class ClientResponse : Dynamic {

		public Message Message {
			get {
				return Messages == null || Messages.Length == 0 ? null : Messages[0];
			}
			set {
				Messages = new[] { value };
			}
		}

		public Message[] Messages {
			get;
			set;
		}

		public Exception Exception {
			get;
			set;
		}

		public string RedirectUrl {
			get;
			set;
		}

		public string StreamRedirectUrl {
			get;
			set;
		}

		public int ErrorCode {
			get {
				// Parsed from the exception message by FailureArgs, so -1 when there is no
				// exception.
				return FailureArgs.GetErrorCode(Exception);
			}
		}

		public string ErrorMessage {
			get {
				return FailureArgs.GetErrorMessage(Exception);
			}
		}

		public FailureSource FailureSource {
			get;
			set;
		}

		public ClientResponse() : base() {
			FailureSource = FailureSource.None;
		}
	}
}
