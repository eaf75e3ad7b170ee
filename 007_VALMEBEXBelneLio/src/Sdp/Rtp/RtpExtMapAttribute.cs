/*
 * Converts an RTP header-extension mapping between its object form and its attribute text
 * "id[/direction] uri[ extension-attributes]". FromAttributeValue splits the text at the first
 * space and at a slash found before it. GetAttributeValue puts the same pieces back together,
 * leaving out any part that is unset.
 */
namespace VALMEBEX.BelneLio.Sdp.Rtp {
	using System.Text;

	public class ExtMapAttribute : Attribute {
		public int Id { get; set; }
		public string Uri { get; private set; }
		public string ExtensionAttributes { get; set; }
		public StreamDirection Direction {
			get {
				return _Direction;
			}
			set {
				_Direction = value;
			}
		}
		/// <summary>
		/// Unset means the direction is left out of the text; any other value is written after a
		/// slash.
		/// </summary>
		private StreamDirection _Direction = StreamDirection.Unset;

		/// <summary>
		/// Only the public constructors and FromAttributeValue call this, so every instance gets
		/// the extension-map type and the Special multiplexing category.
		/// </summary>
		private ExtMapAttribute ()
			: base () {
			this.AttributeType = AttributeType.RtpExtMapAttribute;
			MultiplexingCategory = AttributeCategory.Special;
		}

		public ExtMapAttribute (int id, string uri)
			: this () {
			Id = id;
			Uri = uri;
		}

		public ExtMapAttribute (int id, string uri, StreamDirection direction)
			: this (id, uri) {
			Direction = direction;
		}

		/// <summary>
		/// For example, Id 5, Direction Unset, Uri "u" and ExtensionAttributes "x" produce "5 u x".
		/// </summary>
		protected override string GetAttributeValue () {
			var bld = new StringBuilder ();

			bld.Append (Id.ToString ());

			if (Direction != StreamDirection.Unset) {
				var dir = StreamDirectionHelper.DirectionToString (Direction);
				bld.Append ("/");
				bld.Append (dir);
			}

			bld.Append (" ");
			bld.Append (Uri);

			if (!string.IsNullOrEmpty (ExtensionAttributes)) {
				bld.Append (" ");
				bld.Append (ExtensionAttributes);
			}

			return bld.ToString ();
		}

		/// <summary>
		/// Worked example: "5/recvonly u x" has its first space at 10 and first slash at 1, so id =
		/// "5", direction text = Substring(2, 8) = "recvonly", and rest = "u x" splits into uri "u"
		/// and extension attributes "x".
		/// </summary>
		public static ExtMapAttribute FromAttributeValue (string value) {
			// uri is mandatory
			var indexOfFirstSpace = value.IndexOf (" ");

			// find the slash, if present -- this contains the optional direction field
			var includesOptionalDirectionField = false;
			var indexOfFirstSlash = value.IndexOf ("/");

			// A slash that appears only after the first space, for example inside the URI, does
			// not count as a direction, and the Min below then cuts the id at the space.
			if (indexOfFirstSlash > -1 && indexOfFirstSpace > indexOfFirstSlash) {
				includesOptionalDirectionField = true;
			}

			// default direction
			var direction = StreamDirection.SendReceive;

			// grab id
			var id = ParseAssistant.ParseIntegerValue (value.Substring (0, indexOfFirstSlash > -1 ? MathAssistant.Min (indexOfFirstSpace, indexOfFirstSlash) : indexOfFirstSpace));

			// if direction is included, grab it
			if (includesOptionalDirectionField) {
				// grab direction
				direction = StreamDirectionHelper.DirectionFromString (value.Substring (indexOfFirstSlash + 1, indexOfFirstSpace - indexOfFirstSlash - 1));
			}

			// now split the rest of the string
			var rest = value.Substring (indexOfFirstSpace + 1);

			// find the first space
			var indexOfComponentSeparator = rest.IndexOf (" ");

			string uri = "";
			string extensionAttributes = "";
			if (indexOfComponentSeparator == -1) {
				// no extensionAttributes field
				uri = rest;
			} else {
				// grab both
				uri = rest.Substring (0, indexOfComponentSeparator);
				extensionAttributes = rest.Substring (indexOfComponentSeparator + 1);
			}

			// done
			var extMapAttribute = new ExtMapAttribute (id, uri);
			// The SendReceive default is never applied, so a value parsed without a direction
			// keeps Direction at Unset and serializes again without one.
			if (includesOptionalDirectionField) {
				extMapAttribute.Direction = direction;
			}
			if (!string.IsNullOrEmpty (extensionAttributes)) {
				extMapAttribute.ExtensionAttributes = extensionAttributes;
			}
			return extMapAttribute;
		}
	}
}
