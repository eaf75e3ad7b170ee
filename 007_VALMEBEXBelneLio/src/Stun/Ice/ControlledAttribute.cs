using System;

namespace VALMEBEX.BelneLio.Stun.Ice
{
	/// <summary>
	/// A Controlled STUN Attribute.
	/// </summary>
	public class ControlledAttribute : Attribute
	{
		/// <summary>
		/// The tie-breaker value associated with the controlled agent in this attribute.
		/// </summary>
		public Int64 Value { get; set; }

		public override Int32 TypeValue
		{
			get { return Attribute.ControlledType; }
		}

		private ControlledAttribute()
		{
		}

		public ControlledAttribute(Int64 value)
		{
			Value = value;
		}

		/// <summary>
		/// Parses the 8-byte tie-breaker that starts at offset. The private constructor exists only
		/// for this object initializer.
		/// </summary>
		public static ControlledAttribute ReadValueFrom(DataBuffer buffer, Int32 offset)
		{
			return new ControlledAttribute
				{
					Value = buffer.Read64(offset)
				};
		}

		/// <summary>
		/// The tie-breaker always takes 8 bytes, matching Read64 in ReadValueFrom and Write64 in
		/// WriteValueTo, whatever Value holds.
		/// </summary>
		protected override Int32 GetValueLength()
		{
			return 8;
		}

		protected override void WriteValueTo(DataBuffer buffer, Int32 offset)
		{
			buffer.Write64(Value, offset);
		}

		/// <summary>
		/// Returns a string that represents this instance.
		/// </summary>
		/// <returns>
		/// A string that represents this instance.
		/// </returns>
		public override string ToString()
		{
			return String.Format("ICE-CONTROLLED {0}", Value.ToString());
		}
	}
}
