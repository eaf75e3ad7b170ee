/*
 * Converts an SCTP map attribute between the text "port protocol streams" and its three
 * properties. A stream count missing from the text defaults to 16. Serialization always writes all
 * three fields.
 */
namespace VALMEBEX.BelneLio.Sdp.Sctp {
	using System.Text;

	public class MapAttribute : Attribute {
		public int Port { get; private set; }
		public string SctpProtocol { get; private set; }
		public int Streams { get; private set; }

		private MapAttribute ()
			: base () {
			this.AttributeType = AttributeType.SctpMapAttribute;
			MultiplexingCategory = AttributeCategory.Caution;
		}

		public MapAttribute (int port, string protocol, int streams)
			: this () {
			Port = port;
			SctpProtocol = protocol;
			Streams = streams;
		}

		public static MapAttribute FromAttributeValue (string value) {
			// split by space
			var parts = value.Split (' ');

			// parse components
			var port = ParseAssistant.ParseIntegerValue (parts [0]);
			var protocol = parts [1];
			// For example, "5000 webrtc-datachannel" yields 16 streams and serializes back as
			// "5000 webrtc-datachannel 16"; a fourth token and any after it are ignored.
			var streams = parts.Length > 2 ? ParseAssistant.ParseIntegerValue (parts [2]) : 16;

			// done
			return new MapAttribute {
				Port = port,
				SctpProtocol = protocol,
				Streams = streams
			};
		}

		protected override string GetAttributeValue () {
			var bld = new StringBuilder ();

			bld.Append (Port.ToString ());

			bld.Append (" ");
			bld.Append (SctpProtocol);

			bld.Append (" ");
			bld.Append (Streams.ToString ());

			return bld.ToString ();
		}
	}
}
