/*
 * Carries a list of 16-bit attribute type codes packed two bytes each. ReadValueFrom parses them
 * from a buffer, and GetValueLength and WriteValueTo size and emit the same back-to-back layout.
 */
using System;

namespace VALMEBEX.BelneLio.Stun
{
	/// <summary>
	/// An UnknownAttributes STUN Attribute.
	/// </summary>
	public class UnknownAttributesAttribute : Attribute
	{
		/// <summary>
		/// An array of 16-bit types of the unknown attributes.
		/// </summary>
		public Int32[] Types { get; set; }

		public override Int32 TypeValue
		{
			get { return Attribute.UnknownAttributesType; }
		}
	
		public UnknownAttributesAttribute()
		{
		}
	
		public static UnknownAttributesAttribute ReadValueFrom(DataBuffer buffer, Int32 offset, Int32 length)
		{
			// Integer division drops an odd trailing byte, so a 6-byte value yields 3 types and a
			// 7-byte value also yields 3.
			Int32[] types = new Int32[length / 2];
			for (Int32 typeIndex = 0; typeIndex < types.Length; typeIndex++)
			{
				// The out parameter moves offset two bytes forward on each pass.
				types[typeIndex] = buffer.Read16(offset, out offset);
			}
			return new UnknownAttributesAttribute
				{
					Types = types
				};
		}
	
		protected override Int32 GetValueLength()
		{
			return Types.Length * 2;
		}
	
		protected override void WriteValueTo(DataBuffer buffer, Int32 offset)
		{
			foreach (Int32 type in Types)
			{
				buffer.Write16(type, offset, out offset);
			}
		}
	}
}
