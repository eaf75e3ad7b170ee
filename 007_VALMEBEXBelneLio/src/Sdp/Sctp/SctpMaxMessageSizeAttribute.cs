/*
 * Converts the SCTP maximum message size attribute between its single numeric text value and a
 * long. Both constructors set the Caution multiplexing category through the private constructor.
 */
namespace VALMEBEX.BelneLio.Sdp.Sctp {
	using System.Text;

	public class MaxMessageSizeAttribute : Attribute {
		/// <summary>
		/// Held as a long, so sizes above the int range parse and serialize unchanged.
		/// </summary>
		public long MaxMessageSize { get; private set; }

		private MaxMessageSizeAttribute ()
			: base () {
			this.AttributeType = AttributeType.SctpMaxMessageSizeAttribute;
			MultiplexingCategory = AttributeCategory.Caution;
		}

		public MaxMessageSizeAttribute (long maxMessageSize)
			: this () {
			MaxMessageSize = maxMessageSize;
		}

		public static MaxMessageSizeAttribute FromAttributeValue (string value) {
			// parse components
			var maxMessageSize = ParseAssistant.ParseLongValue (value);

			// done
			return new MaxMessageSizeAttribute {
				MaxMessageSize = maxMessageSize
			};
		}

		protected override string GetAttributeValue () {
			var bld = new StringBuilder ();

			bld.Append (MaxMessageSize.ToString ());

			return bld.ToString ();
		}
	}
}
