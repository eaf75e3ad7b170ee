using System;

namespace VALMEBEX.BelneLio.Stun.Turn
{
	/// <summary>
	/// An AllocationMismatch exception.
	/// </summary>
	public class AllocationMismatchError : Error
	{
		/// <summary>
		/// Constructs the object as is.
		/// Indicates that the server responded with Code = 437, Allocation Mismatch.
		/// </summary>
		public AllocationMismatchError()
			: this(null)
		{
		}

		/// <summary>
		/// Constructs the object as is with the specified message.
		/// Indicates that the server responded with Code = 437, Allocation Mismatch.
		/// </summary>
		/// <param name="message">The message to use instead of the default message.</param>
		public AllocationMismatchError(String message)
			: base(ErrorCode.StunTurnAllocationMismatch, message)
		{
		}

		/// <summary>
		/// Returns a string that contains a formatted version of this exception.
		/// </summary>
		/// <returns>A formatted string.</returns>
		public override String GetDescription()
		{
			// The result is the code, a single space, then the message with surrounding whitespace
			// trimmed.
			var message = Code.ToString();
			// A null message is replaced by the default and stored back in Message, so the default
			// persists for later calls.
			if (Message == null)
			{
				Message = "Server responded with 437 Allocation Mismatch.";
			}
			message = message + " " + Message.Trim();
			return message;
		}
	}
}
