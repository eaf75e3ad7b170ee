using System;

namespace VALMEBEX.BelneLio.Stun.Turn
{
	/// <summary>
	/// An EvenPort STUN Attribute.
	/// </summary>
	public class EvenPortAttribute : Attribute
	{
		/// <summary>
		/// A value indicating whether to reserve the next higher Port number for a future call.
		/// </summary>
		public Boolean ReserveNextHigher { get; set; }

		public override Int32 TypeValue
		{
			get { return Attribute.EvenPortType; }
		}

		private EvenPortAttribute()
		{
		}

		/// <summary>
		/// Constructs the attribute with the specified reserveNextHigher flag.
		/// </summary>
		/// <param name="reserveNextHigher">
		/// A value indicating whether to reserve the next higher Port number for a future call. If true, the server will attempt to reserve
		/// an even port number, and then also reserve the next higher port number (to the one allocated).
		/// If false, the server will only attempt to reserve even port numbers (without reserving the next higher).
		/// </param>
		public EvenPortAttribute(Boolean reserveNextHigher)
		{
			ReserveNextHigher = reserveNextHigher;
		}

		/// <summary>
		/// Only the top bit (0x80) of the single value byte carries the flag, and the other seven
		/// bits are ignored, e.g. 0x81 reads as true and 0x7F as false.
		/// </summary>
		public static EvenPortAttribute ReadValueFrom(DataBuffer buffer, Int32 offset)
		{
			return new EvenPortAttribute
				{
					ReserveNextHigher = ((buffer.Read8(offset) & 0x80) == 0x80)
				};
		}

		protected override Int32 GetValueLength()
		{
			return 1;
		}

		/// <summary>
		/// Writes 0x80 for true and 0x00 otherwise, leaving the low bits zero.
		/// </summary>
		protected override void WriteValueTo(DataBuffer buffer, Int32 offset)
		{
			buffer.Write8(((ReserveNextHigher) ? 0x80 : 0x00), offset);
		}

		/// <summary>
		/// Returns a string that represents this instance.
		/// </summary>
		/// <returns>
		/// A string that represents this instance.
		/// </returns>
		public override string ToString()
		{
			// Yields "EVEN-PORT (reserve next higher)" or "EVEN-PORT (don't reserve next higher)".
			return String.Format("EVEN-PORT ({0}reserve next higher)",
				(ReserveNextHigher ? "" : "don't "));
		}
	}
}
