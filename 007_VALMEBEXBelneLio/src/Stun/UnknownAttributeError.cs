using System;
using System.Linq;

namespace VALMEBEX.BelneLio.Stun
{
	/// <summary>
	/// A UnknownAttributeError exception.
	/// </summary>
	public class UnknownAttributeError : Error
	{
		/// <summary>
		/// Constructs the object as is from a specified Unknown Attributes Attribute.
		/// Indicates that the server responded with Code = 420, Unknown Attribute.
		/// </summary>
		/// <param name="unknownAttributes">The UnknownAttributes Attribute the server supplied with this error.</param>
		public UnknownAttributeError(UnknownAttributesAttribute unknownAttributes) : this (null, unknownAttributes)
		{
		}

		/// <summary>
		/// Constructs the object as is with the specified message.
		/// Indicates that the server responded with Code = 420, Unknown Attribute.
		/// </summary>
		/// <param name="message">The message to use instead of the default message.</param>
		/// <param name="unknownAttributes">The UnknownAttributes Attribute the server supplied with this error.</param>
		public UnknownAttributeError(string message, UnknownAttributesAttribute unknownAttributes)
			: base(ErrorCode.StunUnknownAttribute, message)
		{
			UnknownAttributes = unknownAttributes;
		}

		/// <summary>
		/// The UnknownAttributes Attribute the server supplied with this error.
		/// </summary>
		public UnknownAttributesAttribute UnknownAttributes { get; private set; }

		/// <summary>
		/// Returns a string that contains a formatted version of this exception.
		/// </summary>
		/// <returns>A formatted string.</returns>
		public override string GetDescription()
		{
			var message = Code.ToString();
			// A null message becomes the default and is stored back in Message, so it persists.
			if (Message == null)
			{
				Message = "Server responded with 420 Unknown Attribute.";
			}
			message = message + " " + Message.Trim();
			// UnknownAttributes may be null from either constructor, and then no type list is
			// appended. When it is present, its Types array must be non-null.
			if (UnknownAttributes != null)
			{
				message += " . Unknow types:";
				// Each type is appended in decimal after a space, e.g. types 3 and 4 add " 3 4".
				// An empty array adds " None." instead.
				if (UnknownAttributes.Types.Length == 0)
				{
					message += " None.";
				}
				foreach (var type in UnknownAttributes.Types)
				{
					message = message + " " + type;
				}
			}
			return message;
		}
	}
}
