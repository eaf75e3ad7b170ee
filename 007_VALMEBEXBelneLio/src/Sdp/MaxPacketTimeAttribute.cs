using System;

namespace VALMEBEX.BelneLio.Sdp {
	/// <summary>
	/// Represents an SDP attribute "a=maxptime".
	/// </summary>
	public class MaxPacketTimeAttribute : Attribute {
		public int MaxPacketTime { get; private set; }

		private MaxPacketTimeAttribute() {
			AttributeType = VALMEBEX.BelneLio.Sdp.AttributeType.MaxPacketTimeAttribute;
			MultiplexingCategory = AttributeCategory.IdenticalPerPT;
		}

		/// <summary>
		/// Creates an instance of this class.
		/// </summary>
		/// <param name="maxPacketTime">The maximum packet time in milliseconds.</param>
		public MaxPacketTimeAttribute(int maxPacketTime) : this() {
			MaxPacketTime = maxPacketTime;
		}

		/// <summary>
		/// Creates an instance of this class from a value.
		/// </summary>
		/// <param name="value">A value.</param>
		public static MaxPacketTimeAttribute FromAttributeValue(string value) {
			// The value must be a bare integer in milliseconds. No range check is made, so zero or
			// negative values are stored and written back as given.
			return new MaxPacketTimeAttribute() { MaxPacketTime = ParseAssistant.ParseIntegerValue(value) };
		}

		protected override string GetAttributeValue() {
			return MaxPacketTime.ToString();
		}
	}
}
