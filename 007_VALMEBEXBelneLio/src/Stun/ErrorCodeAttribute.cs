/*
 * Reads and writes the ERROR-CODE attribute value: two zero bytes, a byte holding the hundreds
 * digit as the class, a byte holding the remainder as the number, then the UTF-8 reason phrase.
 */
using System;

namespace VALMEBEX.BelneLio.Stun
{
	// https://tools.ietf.org/html/rfc5389#section-15.6

	/// <summary>
	/// The ERROR-CODE STUN attribute: a code from 300 to 699 and a reason phrase.
	/// </summary>
	public class ErrorCodeAttribute : Attribute
	{
		/// <summary>
		/// The error code (class * 100 + number).
		/// </summary>
		public int Code { get; set; }

		/// <summary>
		/// The reason phrase.
		/// </summary>
		public string Reason { get; set; }

		public override int TypeValue
		{
			get { return Attribute.ErrorCodeType; }
		}

		/// <summary>
		/// Used only by ReadValueFrom, so parsed attributes skip the 300 to 699 range check that
		/// the public constructor applies.
		/// </summary>
		private ErrorCodeAttribute()
		{
		}

		public ErrorCodeAttribute(int code, string reason)
		{
			if (code < 300 || code > 699)
			{
				throw new Exception("code must be between 300 and 699.");
			}
			Code = code;
			Reason = reason ?? string.Empty;
		}

		public static ErrorCodeAttribute ReadValueFrom(DataBuffer buffer, int offset, int length)
		{
			if (length < 4)
			{
				return null;
			}
			// Only the low three bits of the class byte count; class 4 and number 38 give code
			// 438.
			var errorClass = buffer.Read8(offset + 2) & 0x07;
			var number = buffer.Read8(offset + 3);
			// The reason is whatever follows the first four bytes, up to the given value length.
			var reason = Utf8.Decode(buffer.Data, buffer.Index + offset + 4, length - 4);
			return new ErrorCodeAttribute
			{
				Code = errorClass * 100 + number,
				Reason = reason
			};
		}

		protected override int GetValueLength()
		{
			return 4 + Utf8.GetByteCount(Reason ?? string.Empty);
		}

		protected override void WriteValueTo(DataBuffer buffer, int offset)
		{
			buffer.Write16(0, offset);
			// Splits the code back into class and number, for example 438 into 4 and 38; a null
			// reason is written as empty.
			buffer.Write8(Code / 100, offset + 2);
			buffer.Write8(Code % 100, offset + 3);
			buffer.WriteBytes(Utf8.Encode(Reason ?? string.Empty), offset + 4);
		}

		public override string ToString()
		{
			return string.Format("ERROR-CODE {0} {1}", Code.ToString(), Reason);
		}
	}
}
