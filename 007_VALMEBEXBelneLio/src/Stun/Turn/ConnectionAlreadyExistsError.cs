using System;

namespace VALMEBEX.BelneLio.Stun.Turn
{
	/// <summary>
	/// A ConnectionAlreadyExists exception.
	/// </summary>
	public class ConnectionAlreadyExistsError : Error
	{
		/// <summary>
		/// Constructs the object as is.
		/// Indicates that the server responded with Code = 446, Connection Already Exists.
		/// </summary>
		public ConnectionAlreadyExistsError() : this(null)
		{
		}

		/// <summary>
		/// Constructs the object as is with the specified message.
		/// Indicates that the server responded with Code = 446, Connection Already Exists.
		/// </summary>
		/// <param name="message">The message to use instead of the default message.</param>
		public ConnectionAlreadyExistsError(String message)
			: base(ErrorCode.StunTurnConnectionAlreadyExists, message)
		{
		}

		/// <summary>
		/// Returns a string that contains a formatted version of this exception.
		/// </summary>
		/// <returns>A formatted string.</returns>
		public override String GetDescription()
		{
			// The result is the code, one space, then the message with outer whitespace removed.
			var message = Code.ToString();
			// A null message is replaced by the default text and kept in Message, so every later
			// call returns the same string.
			if (Message == null)
			{
				Message = "Server responded with 446 Connection Already Exists.";
			}
			message = message + " " + Message.Trim();
			return message;
		}
	}
}
