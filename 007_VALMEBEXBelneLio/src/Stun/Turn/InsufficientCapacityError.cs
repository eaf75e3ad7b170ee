using System;

namespace VALMEBEX.BelneLio.Stun.Turn
{
	/// <summary>
	/// A InsufficientCapacity exception.
	/// </summary>
	public class InsufficientCapacityError : Error
	{
		/// <summary>
		/// Constructs the object as is.
		/// Indicates that the server responded with Code = 508, Insufficient Capacity.
		/// </summary>
		public InsufficientCapacityError()
			: this(null)
		{
		}

		/// <summary>
		/// Constructs the object as is with the specified message.
		/// Indicates that the server responded with Code = 508, Insufficient Capacity.
		/// </summary>
		/// <param name="message">The message to use instead of the default message.</param>
		public InsufficientCapacityError(String message)
			: base(ErrorCode.StunTurnInsufficientCapacity, message)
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
			// A null message is replaced by the default text and written back into Message, so the
			// default sticks for later calls.
			if (Message == null)
			{
				Message = "Server responded with 508 Insufficient Capacity.";
			}
			message = message + " " + Message.Trim();
			return message;
		}
	}
}
