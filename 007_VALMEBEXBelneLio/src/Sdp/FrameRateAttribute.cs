using System;

namespace VALMEBEX.BelneLio.Sdp {
	/// <summary>
	/// Represents an SDP attribute "a=framerate".
	/// </summary>
	public class FrameRateAttribute : Attribute {
		public string FrameRate { get; private set; }

		/// <summary>
		/// Creates an instance of this class.
		/// </summary>
		/// <param name="frameRate">The frame rate.</param>
		public FrameRateAttribute(string frameRate) {
			AttributeType = VALMEBEX.BelneLio.Sdp.AttributeType.FrameRateAttribute;
			// The value is kept as text and not parsed, so "29.97" passes through unchanged with
			// no range check. A null from FromAttributeValue throws here.
			if (frameRate == null) {
				throw new System.Exception("frameRate cannot be null.");
			}
			FrameRate = frameRate;
			MultiplexingCategory = AttributeCategory.IdenticalPerPT;
		}

		/// <summary>
		/// Creates an instance of this class from a value.
		/// </summary>
		/// <param name="value">A value.</param>
		public static FrameRateAttribute FromAttributeValue(string value) {
			return new FrameRateAttribute(value);
		}

		protected override string GetAttributeValue() {
			return FrameRate;
		}
	}
}
