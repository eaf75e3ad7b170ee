using System;

namespace VALMEBEX.BelneLio.Stun.Turn
{
	/// <summary>
	/// A WrongCredentialsError exception.
	/// </summary>
	public class WrongCredentialsError : Error
	{
		/// <summary>
		/// Constructs the object as is.
		/// Indicates that the server responded with Code = 441, Wrong Credentials.
		/// </summary>
		public WrongCredentialsError()
			: this(null)
		{
		}

		/// <summary>
		/// Constructs the object as is with the specified message.
		/// Indicates that the server responded with Code = 441, Wrong Credentials.
		/// </summary>
		/// <param name="message">The message to use instead of the default message.</param>
		public WrongCredentialsError(String message)
			: base(ErrorCode.StunTurnWrongCredentials, message)
		{
		}

		/// <summary>
		/// Returns a string that contains a formatted version of this exception.
		/// </summary>
		/// <returns>A formatted string.</returns>
		public override String GetDescription()
		{
			// The result is the code followed by a space and the trimmed message.
			var message = Code.ToString();
			// When no message was given, the default is stored in Message, so it persists across
			// calls.
			if (Message == null)
			{
				Message = "Server responded with 441 Wrong Credentials.";
			}
			message = message + " " + Message.Trim();
			return message;
		}
	}
}
