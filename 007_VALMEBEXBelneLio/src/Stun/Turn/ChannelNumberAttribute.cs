using System;

namespace VALMEBEX.BelneLio.Stun.Turn
{
	/// <summary>
	/// A ChannelNumber STUN Attribute.
	/// </summary>
	public class ChannelNumberAttribute : Attribute
	{
		/// <summary>
		/// Gets the Channel Number value.
		/// </summary>
		public Int32 ChannelNumber { get; set; }

		public override Int32 TypeValue
		{
			get { return Attribute.ChannelNumberType; }
		}

		private ChannelNumberAttribute()
		{
		}

		/// <summary>
		/// Constructs with the specified channel number.
		/// </summary>
		/// <param name="channelNumber">The channel number</param>
		public ChannelNumberAttribute(Int32 channelNumber)
		{
			ChannelNumber = channelNumber;
		}

		public static ChannelNumberAttribute ReadValueFrom(DataBuffer buffer, Int32 offset)
		{
			return new ChannelNumberAttribute
				{
					ChannelNumber = buffer.Read16(offset)
				};
		}

		protected override Int32 GetValueLength()
		{
			return 4;
		}

		protected override void WriteValueTo(DataBuffer buffer, Int32 offset)
		{
			buffer.Write16(ChannelNumber, offset, out offset);
			buffer.Write16(0, offset); // RFFU - must be set to 0, not read, and ignored by receiver.
		}

		/// <summary>
		/// Returns a string that represents this instance.
		/// </summary>
		/// <returns>
		/// A string that represents this instance.
		/// </returns>
		public override string ToString()
		{
			return String.Format("CHANNEL-NUMBER {0}", ChannelNumber.ToString());
		}
	}
}
