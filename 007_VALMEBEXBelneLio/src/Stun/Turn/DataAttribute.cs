using System;

namespace VALMEBEX.BelneLio.Stun.Turn
{
	/// <summary>
	/// A Data STUN Attribute.
	/// </summary>
	public class DataAttribute : Attribute
	{
		/// <summary>
		/// The data payload.
		/// </summary>
		public DataBuffer Data { get; set; }

		public override Int32 TypeValue { get { return Attribute.DataType; } }

		private DataAttribute()
		{
		}

		/// <summary>
		/// Constructs the attribute with the specified data payload.
		/// </summary>
		/// <param name="data">The data payload.</param>
		public DataAttribute(DataBuffer data)
		{
			Data = data;
		}

		/// <summary>
		/// Takes exactly length bytes starting at offset as the payload. Unlike the fixed-size
		/// attributes, the caller must supply the length.
		/// </summary>
		public static DataAttribute ReadValueFrom(DataBuffer buffer, Int32 offset, Int32 length)
		{
			return new DataAttribute
				{
					Data = buffer.Subset(offset, length)
				};
		}

		/// <summary>
		/// The length follows the payload, so Data must be set before the attribute is written. A
		/// null Data fails here.
		/// </summary>
		protected override Int32 GetValueLength()
		{
			return Data.Length;
		}

		protected override void WriteValueTo(DataBuffer buffer, Int32 offset)
		{
			buffer.Write(Data, offset);
		}

		/// <summary>
		/// Returns a string that represents this instance.
		/// </summary>
		/// <returns>
		/// A string that represents this instance.
		/// </returns>
		public override string ToString()
		{
			return String.Format("DATA ({0} bytes)", Data.Length.ToString());
		}
	}
}
