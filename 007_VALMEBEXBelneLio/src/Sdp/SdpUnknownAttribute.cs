/*
 * Keeps the name and raw value of an attribute that has no dedicated class, and writes the value
 * back unchanged as the attribute value.
 */
namespace VALMEBEX.BelneLio.Sdp {
	public class UnknownAttribute : Attribute {
		public string Name { get; private set; }

		public string Value { get; private set; }

		public UnknownAttribute (string name, string value)
			: base () {
			Name = name;
			Value = value;
			this.AttributeType = AttributeType.UnknownAttribute;
		}

		protected override string GetAttributeValue () {
			return Value;
		}
	}
}
