using System;

namespace VALMEBEX.BelneLio.Stun.Turn
{
	/// <summary>
	/// An AddressFamilyNotSupportedError exception.
	/// </summary>
	public class AddressFamilyNotSupportedError : Error
	{
		/// <summary>
		/// Constructs the object as is.
		/// Indicates that the server responded with Code = 440, Address Family Not Supported.
		/// </summary>
		public AddressFamilyNotSupportedError()
			: this(null)
		{
		}

		/// <summary>
		/// Constructs the object as is with the specified message.
		/// Indicates that the server responded with Code = 440, Address Family Not Supported.
		/// </summary>
		/// <param name="message">The message to use instead of the default message.</param>
		public AddressFamilyNotSupportedError(String message)
			: base(ErrorCode.StunAddressFamilyNotSupported, message ?? "Server responded with 440 Address Family Not Supported.")
		{
		}

		/// <summary>
		/// Returns a string that contains a formatted version of this exception.
		/// </summary>
		/// <returns>A formatted string.</returns>
		public override String GetDescription()
		{
			// The result is the code's string form, a space, then the trimmed message.
			var message = Code.ToString();
			// The constructors never leave Message null, but it is settable; fall back to the
			// default text so Trim cannot throw.
			if (Message == null)
			{
				Message = "Server responded with 440 Address Family Not Supported.";
			}
			message = message + " " + Message.Trim();
			return message;
		}
	}
}
