using System;

namespace VALMEBEX.BelneLio.Stun.Turn
{
	/// <summary>
	/// A ForbiddenError exception.
	/// </summary>
	public class ForbiddenError : Error
	{
		/// <summary>
		/// Constructs the object as is.
		/// Indicates that the server responded with Code = 403 Forbidden.
		/// </summary>
		public ForbiddenError()
			: this(null)
		{
		}

		/// <summary>
		/// Constructs the object as is with the specified message.
		/// Indicates that the server responded with Code = 403 Forbidden.
		/// </summary>
		/// <param name="message">The message to use instead of the default message.</param>
		public ForbiddenError(String message)
			: base(ErrorCode.StunTurnForbidden, message)
		{
		}

		/// <summary>
		/// Returns a string that contains a formatted version of this exception.
		/// </summary>
		/// <returns>A formatted string.</returns>
		public override String GetDescription()
		{
			// The result is the code, the trimmed message, then a fixed explanatory sentence.
			var message = Code.ToString();
			// A null message is replaced by the default and stored in Message, so it persists.
			if (Message == null)
			{
				Message = "Server responded with 403 Forbidden.";
			}
			message = message + " " + Message.Trim();
			// The explanation is appended even when a custom message was supplied.
			return message + " " + "The request was valid but cannot be performed due to administrative or similar restrictions.";
		}
	}
}
