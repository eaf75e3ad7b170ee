using System;

namespace VALMEBEX.BelneLio.Stun.Turn
{
	/// <summary>
	/// A RequestedAddressFamily STUN Attribute.
	/// </summary>
	public class RequestedAddressFamilyAttribute : Attribute
	{
		/// <summary>
		/// Gets the requested address family value.
		/// </summary>
		public Int32 AddressFamily { get; set; }

		public override Int32 TypeValue
		{
			get { return Attribute.RequestedAddressFamilyType; }
		}

		private RequestedAddressFamilyAttribute()
		{
		}

		/// <summary>
		/// Constructs with the specified address family.
		/// </summary>
		/// <param name="addressFamily">The address family</param>
		public RequestedAddressFamilyAttribute(Int32 addressFamily)
		{
			this.AddressFamily = addressFamily;
		}

		/// <summary>
		/// Reads only the first byte as the family. The three bytes after it are reserved and
		/// skipped.
		/// </summary>
		public static RequestedAddressFamilyAttribute ReadValueFrom(DataBuffer buffer, Int32 offset)
		{
			return new RequestedAddressFamilyAttribute
				{
					AddressFamily = buffer.Read8(offset)
				};
		}

		/// <summary>
		/// One family byte plus three reserved zero bytes gives 4.
		/// </summary>
		protected override Int32 GetValueLength()
		{
			return 4;
		}

		protected override void WriteValueTo(DataBuffer buffer, Int32 offset)
		{
			// The out offset moves past the family byte, so the 24-bit zero fill covers value
			// bytes 1 to 3.
			buffer.Write8(this.AddressFamily, offset, out offset);
			buffer.Write24(0, offset); /* RFFU - must be set to 0, not read, and ignored by receiver */
		}

		/// <summary>
		/// Returns a string that represents this instance.
		/// </summary>
		/// <returns>
		/// A string that represents this instance.
		/// </returns>
		public override String ToString()
		{
			return String.Format("REQUESTED-ADDRESS-FAMILY {0}", this.AddressFamily.ToString());
		}
	}
}
