using System;

namespace VALMEBEX.BelneLio.Stun.Turn
{
	/// <summary>
	/// An UnsupportedTransportProtocolError exception.
	/// </summary>
	public class UnsupportedTransportProtocolError : Error
	{
		/// <summary>
		/// Constructs the object as is.
		/// Indicates that the server responded with Code = 442, Unsupported Transport Protocol.
		/// </summary>
		public UnsupportedTransportProtocolError()
			: this(null)
		{
		}

		/// <summary>
		/// Constructs the object as is with the specified message.
		/// Indicates that the server responded with Code = 442, Unsupported Transport Protocol.
		/// </summary>
		/// <param name="message">The message to use instead of the default message.</param>
		public UnsupportedTransportProtocolError(String message)
			: base(ErrorCode.StunTurnUnsupportedTransportProtocol, message)
		{
		}

		/// <summary>
		/// Returns a string that contains a formatted version of this exception.
		/// </summary>
		/// <returns>A formatted string.</returns>
		public override String GetDescription()
		{
			// The result is the code, one space, then the trimmed message.
			var message = Code.ToString();
			// A null message is replaced by the default text and written back to Message, so every
			// later call sees the default rather than null.
			if (Message == null)
			{
				Message = "Server responded with 442 Unsupported Transport Protocol.";
			}
			message = message + " " + Message.Trim();
			return message;
		}
	}
}
