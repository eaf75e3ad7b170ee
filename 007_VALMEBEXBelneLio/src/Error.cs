/*
 * Pairs an error code with an optional message and an exception, turns them into text, and
 * round-trips the code and message through JSON. The exception is never serialized. The string
 * constructor and FromJson both build a new one from the message, or from the code name when the
 * message is null.
 */
using System;
using System.Collections.Generic;

namespace VALMEBEX.BelneLio
{
	/// <summary>
	/// An error raised by the SDK: an <see cref="ErrorCode"/> with a message and the exception behind it.
	/// </summary>
	public class Error
	{
		public ErrorCode Code { get; protected set; }

		public string Message { get; protected set; }

		public Exception Exception { get; protected set; }

		private Error()
		{
		}

		public Error(ErrorCode code, Exception exception)
		{
			Code = code;
			Exception = exception;
			// When the exception is null, the message also stays null.
			Message = exception == null ? null : exception.Message;
		}

		public Error(ErrorCode code, string message)
		{
			Code = code;
			Message = message;
			Exception = new Exception(message ?? code.ToString());
		}

		/// <summary>
		/// A readable description: the code followed by the message.
		/// </summary>
		public virtual string GetDescription()
		{
			var description = Code.ToString();
			if (!string.IsNullOrEmpty(Message))
			{
				// The check runs before trimming, so a message of "  lost  " gives the code name,
				// a space and "lost". A message of only spaces leaves a trailing space.
				description = description + " " + Message.Trim();
			}
			return description;
		}

		public override string ToString()
		{
			return GetDescription();
		}

		public static string ToJson(Error error)
		{
			return JsonSerializer.SerializeObject(error, delegate(Error obj, Dictionary<string, string> jsonObject)
			{
				// The code is written as its integer value, and FromJson casts it back from that
				// number. A null message is left out entirely.
				jsonObject["code"] = JsonSerializer.SerializeInteger((int)obj.Code);
				if (obj.Message != null)
				{
					jsonObject["message"] = JsonSerializer.SerializeString(obj.Message);
				}
			});
		}

		public static Error FromJson(string errorJson)
		{
			// Unknown keys are ignored. A missing or non-integer code leaves Code at the enum's
			// zero value.
			var error = JsonSerializer.DeserializeObject(errorJson, () => new Error(), delegate(Error obj, string key, string valueJson)
			{
				switch (key)
				{
					case "code":
						var code = JsonSerializer.DeserializeInteger(valueJson);
						if (code.HasValue)
						{
							obj.Code = (ErrorCode)code.Value;
						}
						break;
					case "message":
						obj.Message = JsonSerializer.DeserializeString(valueJson);
						break;
				}
			});
			// If deserialization yields no object, null is returned without building an exception.
			if (error != null)
			{
				error.Exception = new Exception(error.Message ?? error.Code.ToString());
			}
			return error;
		}
	}
}
