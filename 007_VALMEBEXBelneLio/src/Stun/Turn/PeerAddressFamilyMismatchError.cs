using System;

namespace VALMEBEX.BelneLio.Stun.Turn
{
	/// <summary>
	/// A PeerAddressFamilyMismatchError exception.
	/// </summary>
	public class PeerAddressFamilyMismatchError : Error
	{
		/// <summary>
		/// Constructs the object as is.
		/// Indicates that the server responded with Code = 443, Peer Address Family Mismatch.
		/// </summary>
		public PeerAddressFamilyMismatchError()
			: this(null)
		{
		}

		/// <summary>
		/// Constructs the object as is with the specified message.
		/// Indicates that the server responded with Code = 443, Peer Address Family Mismatch.
		/// </summary>
		/// <param name="message">The message to use instead of the default message.</param>
		public PeerAddressFamilyMismatchError(String message)
			: base(ErrorCode.StunTurnPeerAddressFamilyMismatch, message)
		{
		}

		/// <summary>
		/// Returns a string that contains a formatted version of this exception.
		/// </summary>
		/// <returns>A formatted string.</returns>
		public override String GetDescription()
		{
			// The result is the code, a single space, then the message with leading and trailing
			// whitespace trimmed.
			var message = Code.ToString();
			// With no message, the default text is assigned to Message itself, so it holds for
			// later reads as well.
			if (Message == null)
			{
				Message = "Server responded with 443 Peer Address Family Mismatch.";
			}
			message = message + " " + Message.Trim();
			return message;
		}
	}
}
