using System;

namespace VALMEBEX.BelneLio.Stun
{
	public class UsernameAttribute : Attribute
	{
		/// <summary>
		/// The username, defined as sequence of unicode characters of RFC5389 named PRECIS UsernameCaseMapped profile.
		/// </summary>
		public String Value
		{
			get { return _Value; }
			set
			{
				// The 512-byte cap counts UTF-8 bytes, not characters. Because the check sits in
				// the setter, the constructor and the parser both enforce it.
				if (Utf8.GetByteCount(value) > 512)
				{
					throw new Exception("value may not exceed 512 bytes in UTF-8 encoding.");
				}
				_Value = value;
			}
		}
		private String _Value;

		public override Int32 TypeValue
		{
			get { return Attribute.UsernameType; }
		}

		private UsernameAttribute()
		{
		}

		public UsernameAttribute(String value)
		{
			Value = value;
		}

		public static UsernameAttribute ReadValueFrom(DataBuffer buffer, Int32 offset, Int32 length)
		{
			// Whitespace is trimmed before the NUL loop runs, so "ab \0\0" ends as "ab ". A
			// decoded name over 512 bytes throws from the Value setter.
			var username = Utf8.Decode(buffer.Data, buffer.Index + offset, length).Trim();

			// Remove extra null chars that end up at the end of the string

			while (username.EndsWith("\0", StringComparison.Ordinal))
			{
				username = username.Substring(0, username.Length - 1);
			}
			return new UsernameAttribute
			{
				Value = username
			};
		}

		protected override Int32 GetValueLength()
		{
			return Utf8.GetByteCount(Value);
		}

		protected override void WriteValueTo(DataBuffer buffer, Int32 offset)
		{
			buffer.WriteBytes(Utf8.Encode(Value), offset);
		}

		/// <summary>
		/// Returns a string that represents this instance.
		/// </summary>
		/// <returns>
		/// A string that represents this instance.
		/// </returns>
		public override string ToString()
		{
			return String.Format("USERNAME {0}", Value);
		}
	}
}
