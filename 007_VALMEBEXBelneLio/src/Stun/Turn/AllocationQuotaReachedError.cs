using System;

namespace VALMEBEX.BelneLio.Stun.Turn
{
	/// <summary>
	/// An AllocationQuotaReachedError exception.
	/// </summary>
	public class AllocationQuotaReachedError : Error
	{
		/// <summary>
		/// Constructs the object as is.
		/// Indicates that the server responded with Code = 486, Allocation Quota Reached.
		/// </summary>
		public AllocationQuotaReachedError()
			: this(null)
		{
		}

		/// <summary>
		/// Constructs the object as is with the specified message.
		/// Indicates that the server responded with Code = 486, Allocation Quota Reached.
		/// </summary>
		/// <param name="message">The message to use instead of the default message.</param>
		public AllocationQuotaReachedError(String message)
			: base(ErrorCode.StunTurnAllocationQuotaReached, message)
		{
		}

		/// <summary>
		/// Returns a string that contains a formatted version of this exception.
		/// </summary>
		/// <returns>A formatted string.</returns>
		public override String GetDescription()
		{
			// The result is the code followed by a space and the trimmed message, so leading or
			// trailing whitespace in a custom message is dropped.
			var message = Code.ToString();
			// When no message was given, the default is written into Message, so later reads see
			// it too.
			if (Message == null)
			{
				Message = "Server responded with 486 Allocation Quota Reached.";
			}
			message = message + " " + Message.Trim();
			return message;
		}
	}
}
