using System;

namespace VALMEBEX.BelneLio.Stun.Turn
{
	/// <summary>
	/// A MobilityForbiddenError exception.
	/// </summary>
	public class MobilityForbiddenError : Error
	{
		/// <summary>
		/// Constructs the object as is.
		/// Indicates that the server responded with Code = 405, Mobility Forbidden.
		/// </summary>
		public MobilityForbiddenError()
			: this(null)
		{
		}

		/// <summary>
		/// Constructs the object as is with the specified message.
		/// Indicates that the server responded with Code = 405, Mobility Forbidden.
		/// </summary>
		/// <param name="message">The message to use instead of the default message.</param>
		public MobilityForbiddenError(String message)
			: base(ErrorCode.StunTurnMobilityForbidden, message)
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
			// A null message becomes the default and is stored in Message, so later calls return
			// the same text.
			if (Message == null)
			{
				Message = "Server responded with 405 Mobility Forbidden.";
			}
			message = message + " " + Message.Trim();
			// The fixed sentence is appended even when a custom message was supplied.
			return message + " " + "The request was valid but cannot be performed due to administrative or similar restrictions.";
		}
	}
}
