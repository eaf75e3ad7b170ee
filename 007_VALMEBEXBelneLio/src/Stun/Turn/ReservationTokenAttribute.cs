using System;

namespace VALMEBEX.BelneLio.Stun.Turn
{
	/// <summary>
	/// A ReservationToken STUN attribute.
	/// </summary>
	public class ReservationTokenAttribute : Attribute
	{
		/// <summary>
		/// Token holder.
		/// </summary>
		public DataBuffer Token { get; set; }

		public override Int32 TypeValue { get { return Attribute.ReservationTokenType; } }

		/// <summary>
		/// Constructs the attribute with the specified token.
		/// </summary>
		/// <param name="token">The token, which must be 8-bytes.</param>
		/// <exception cref="Exception">Thrown if the token is not 8-bytes.</exception>
		public ReservationTokenAttribute(DataBuffer token)
		{
			// Both the constructor and ReadValueFrom pass through this check, keeping Token at the
			// 8 bytes GetValueLength reports. A null token fails at token.Length.
			if (token.Length != 8)
			{
				throw new Exception("token must be 8 bytes.");
			}
			Token = token;
		}

		/// <summary>
		/// Always takes the 8 bytes at offset, since no length is passed in.
		/// </summary>
		public static ReservationTokenAttribute ReadValueFrom(DataBuffer buffer, Int32 offset)
		{
			return new ReservationTokenAttribute(buffer.Subset(offset, 8));
		}

		protected override Int32 GetValueLength()
		{
			return 8;
		}

		protected override void WriteValueTo(DataBuffer buffer, Int32 offset)
		{
			buffer.Write(Token, offset);
		}

		/// <summary>
		/// Returns a string that represents this instance.
		/// </summary>
		/// <returns>
		/// A string that represents this instance.
		/// </returns>
		public override string ToString()
		{ 
			return String.Format("RESERVATION-TOKEN {0}", Token.ToHexString());
		}
	}
}
