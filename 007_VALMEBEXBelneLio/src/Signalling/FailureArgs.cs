/*
 * Failure result carrying an exception, with an error code and message parsed from exception
 * messages of the form code::text.
 */
using System;

namespace VALMEBEX.BelneLio.Signalling {
	internal abstract class FailureArgs : OutputArgs {
		public Exception Exception {
			get;
			set;
		}

		public int ErrorCode {
			get {
				return GetErrorCode(Exception);
			}
		}

		public string ErrorMessage {
			get {
				return GetErrorMessage(Exception);
			}
		}

		/// <summary>
		/// Returns -1 when there is no "::" or the part before it is not an integer; for example
		/// "404::Not found" gives 404. Parsing errors are swallowed.
		/// </summary>
		internal static int GetErrorCode(Exception exception) {
			var errorCode = -1;
			try {
				if (exception != null && !string.IsNullOrEmpty(exception.Message) && exception.Message.IndexOf("::", StringComparison.InvariantCulture) > -1) {
					if (!ParseAssistant.TryParseIntegerValue(Splitter.Split(exception.Message, "::")[0], out errorCode)) {
						errorCode = -1;
					}
				}
			} catch {
			}
			return errorCode;
		}

		/// <summary>
		/// Takes the second piece of the message split on "::", or the whole message when it has no
		/// "::". For example "404::Not found" gives "Not found". A missing or empty message gives
		/// null.
		/// </summary>
		internal static string GetErrorMessage(Exception exception) {
			string errorMessage = null;
			try {
				if (exception != null && !string.IsNullOrEmpty(exception.Message)) {
					if (exception.Message.IndexOf("::", StringComparison.InvariantCulture) > -1) {
						errorMessage = Splitter.Split(exception.Message, "::")[1];
					} else {
						errorMessage = exception.Message;
					}
				}
			} catch {
			}
			return errorMessage;
		}
	}
}
