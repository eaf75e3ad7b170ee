/*
 * Converts the SCTP port attribute between its single integer text value and the Port property,
 * with the Caution multiplexing category.
 */
namespace VALMEBEX.BelneLio.Sdp.Sctp {
	using System.Text;

	public class PortAttribute : Attribute {
		public int Port { get; private set; }

		private PortAttribute ()
			: base () {
			this.AttributeType = AttributeType.SctpPortAttribute;
			MultiplexingCategory = AttributeCategory.Caution;
		}

		public PortAttribute (int port)
			: this () {
			Port = port;
		}

		/// <summary>
		/// The whole value goes to the integer parser, so any extra text is passed on to it as
		/// well.
		/// </summary>
		public static PortAttribute FromAttributeValue (string value) {
			// parse components
			var port = ParseAssistant.ParseIntegerValue (value);

			// done
			return new PortAttribute {
				Port = port
			};
		}

		protected override string GetAttributeValue () {
			var bld = new StringBuilder ();

			bld.Append (Port.ToString ());

			return bld.ToString ();
		}
	}
}
