using System;

namespace VALMEBEX.BelneLio.Stun.Turn
{
	/// <summary>
	/// A ConnectionTimeoutOrFailureError exception.
	/// </summary>
	public class ConnectionTimeoutOrFailureError : Error
	{
		/// <summary>
		/// Constructs the object as is.
		/// Indicates that the server responded with Code = 447, Connection Timeout or Failure.
		/// </summary>
		public ConnectionTimeoutOrFailureError()
			: this(null)
		{
		}

		/// <summary>
		/// Constructs the object as is with the specified message.
		/// Indicates that the server responded with Code = 447, Connection Timeout or Failure.
		/// </summary>
		/// <param name="message">The message to use instead of the default message.</param>
		public ConnectionTimeoutOrFailureError(String message)
			: base(ErrorCode.StunTurnConnectionTimeoutOrFailure, message)
		{
		}

		/// <summary>
		/// Returns a string that contains a formatted version of this exception.
		/// </summary>
		/// <returns>A formatted string.</returns>
		public override String GetDescription()
		{
			// The result is the code, a space and the trimmed message, e.g. a message of " late "
			// ends the result with "late".
			var message = Code.ToString();
			// A null message gets the default text, stored back into Message so it persists.
			if (Message == null)
			{
				Message = "Server responded with 447 Connection Timeout or Failure.";
			}
			message = message + " " + Message.Trim();
			return message;
		}
	}
}
