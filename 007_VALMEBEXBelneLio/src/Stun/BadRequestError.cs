/*
 * Represents the STUN 400 Bad Request error, whose description is the code's string form followed
 * by the message, or by a fixed text when no message was given.
 */
using System;

namespace VALMEBEX.BelneLio.Stun
{
	// https://tools.ietf.org/html/rfc5389#section-15.6

	/// <summary>
	/// Code 400, Bad Request: the request was malformed.
	/// </summary>
	public class BadRequestError : Error
	{
		public BadRequestError()
			: this(null)
		{
		}

		public BadRequestError(string message)
			: base(ErrorCode.StunBadRequest, message)
		{
		}

		public override string GetDescription()
		{
			var message = Code.ToString();
			if (Message == null)
			{
				// The fallback is written back into Message, so later reads of Message return it
				// as well.
				Message = "Server responded with 400 Bad Request.";
			}
			return message + " " + Message.Trim();
		}
	}
}
