using System;

namespace VALMEBEX.BelneLio.Stun.Ice
{
	/// <summary>
	/// A RoleConflictError exception.
	/// </summary>
	public class RoleConflictError : Error
	{
		/// <summary>
		/// Constructs the object as is.
		/// Indicates that the server responded with Code = 487, Role Conflict.
		/// </summary>
		/// <param name="iceControlled">The IceControlled attribute the server supplied with this error.</param>
		/// <param name="iceControlling">The IceControlling attribute the server supplied with this error.</param>
		public RoleConflictError(ControlledAttribute iceControlled, ControllingAttribute iceControlling)
			: this(null, iceControlled, iceControlling)
		{
		}

		/// <summary>
		/// Constructs the object as is with the specified message.
		/// Indicates that the server responded with Code = 487, Role Conflict.
		/// </summary>
		/// <param name="message">The message to use instead of the default message.</param>
		/// <param name="iceControlled">The IceControlled attribute the server supplied with this error.</param>
		/// <param name="iceControlling">The IceControlling attribute the server supplied with this error.</param>
		public RoleConflictError(String message, ControlledAttribute iceControlled, ControllingAttribute iceControlling)
			: base(ErrorCode.StunIceRoleConflict, message)
		{
			IceControlled = iceControlled;
			IceControlling = iceControlling;
		}

		/// <summary>
		/// The IceControlled attribute the server supplied with this error.
		/// </summary>
		public ControlledAttribute IceControlled { get; private set; }

		/// <summary>
		/// The IceControlling attribute the server supplied with this error.
		/// </summary>
		public ControllingAttribute IceControlling { get; private set; }

		/// <summary>
		/// Returns a string that contains a formatted version of this exception.
		/// </summary>
		/// <returns>A formatted string.</returns>
		public override String GetDescription()
		{
			// The result is the code, then the trimmed message, then any tie-breakers the server
			// sent, each separated by a single space.
			var message = Code.ToString();
			// With no message, the default text is assigned to Message itself, so it also holds
			// for later reads and calls.
			if (Message == null)
			{
				Message = "Server responded with 487 Role Conflict.";
			}
			message = message + " " + Message.Trim();
			// Either attribute may be null, because the constructors pass them through unchecked.
			// The controlling value is appended before the controlled one.
			if (IceControlling != null)
			{
				message += String.Format(" Ice Controlling attribute: {0}", IceControlling.Value.ToString());
			}
			if (IceControlled != null)
			{
				message += String.Format(" Ice Controlled attribute: {0}", IceControlled.Value.ToString());
			}
			return message;
		}
	}
}
