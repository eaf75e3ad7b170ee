namespace VALMEBEX.BelneLio.Sdp {
	/// <summary>
	/// Represents an SDP attribute "a=inactive".
	/// </summary>
	public class InactiveAttribute : DirectionAttribute {
		/// <summary>
		/// Creates an instance of this class.
		/// </summary>
		public InactiveAttribute() {
			// All direction attributes share one AttributeType; the subclass and its
			// StreamDirection tell them apart.
			AttributeType = VALMEBEX.BelneLio.Sdp.AttributeType.DirectionAttribute;
			MultiplexingCategory = AttributeCategory.Normal;
		}

		public override StreamDirection StreamDirection {
			get {
				return VALMEBEX.BelneLio.StreamDirection.Inactive;
			}
		}

		/// <summary>
		/// Creates an instance of this class from a value.
		/// Note that this method ignores the specified value
		/// as inactive attributes are never accompanied by a value.
		/// </summary>
		/// <param name="value">A value.</param>
		public static InactiveAttribute FromAttributeValue(string value) {
			return new InactiveAttribute();
		}

		/// <summary>
		/// An inactive attribute has only a name and no value.
		/// </summary>
		protected override string GetAttributeValue() {
			return null;
		}
	}
}
