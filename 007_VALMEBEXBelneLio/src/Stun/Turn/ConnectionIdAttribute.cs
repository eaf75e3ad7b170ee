using System;

namespace VALMEBEX.BelneLio.Stun.Turn
{
	/// <summary>
	/// A ConnectionId STUN Attribute.
	/// </summary>
	public class ConnectionIdAttribute : Attribute
	{
		/// <summary>
		/// Gets the Connection Id value.
		/// </summary>
		public Int64 ConnectionId { get; set; }

		public override Int32 TypeValue
		{
			get { return Attribute.ConnectionIdType; }
		}

		private ConnectionIdAttribute()
		{
		}

		/// <summary>
		/// Constructs with the specified connection id.
		/// </summary>
		/// <param name="connectionId">The connection id</param>
		public ConnectionIdAttribute(Int64 connectionId)
		{
			ConnectionId = connectionId;
		}

		public static ConnectionIdAttribute ReadValueFrom(DataBuffer buffer, Int32 offset)
		{
			return new ConnectionIdAttribute
				{
					ConnectionId = buffer.Read32(offset)
				};
		}

		protected override Int32 GetValueLength()
		{
			return 4;
		}

		protected override void WriteValueTo(DataBuffer buffer, Int32 offset)
		{
			buffer.Write32(ConnectionId, offset);
		}

		/// <summary>
		/// Returns a string that represents this instance.
		/// </summary>
		/// <returns>
		/// A string that represents this instance.
		/// </returns>
		public override string ToString()
		{
			return String.Format("CONNECTION-ID {0}", ConnectionId.ToString());
		}
	}
}
