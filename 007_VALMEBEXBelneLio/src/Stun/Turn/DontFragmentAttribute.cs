using System;

namespace VALMEBEX.BelneLio.Stun.Turn
{
	/// <summary>
	/// A DontFragment Attribute.
	/// </summary>
	public class DontFragmentAttribute : Attribute
	{
		public override Int32 TypeValue { get { return Attribute.DontFragmentType; } }

		public DontFragmentAttribute()
		{
		}

		/// <summary>
		/// No value bytes exist, so the buffer and offset are not read.
		/// </summary>
		public static DontFragmentAttribute ReadValueFrom(DataBuffer buffer, Int32 offset)
		{
			return new DontFragmentAttribute();
		}

		/// <summary>
		/// Zero-length value, so WriteValueTo writes nothing.
		/// </summary>
		protected override Int32 GetValueLength()
		{
			return 0;
		}

		protected override void WriteValueTo(DataBuffer buffer, Int32 offset)
		{
		}

		/// <summary>
		/// Returns a string that represents this instance.
		/// </summary>
		/// <returns>
		/// A string that represents this instance.
		/// </returns>
		public override string ToString()
		{ 
			return String.Format("DONT-FRAGMENT");
		}
	}
}
