/*
 * Wraps the text of an ASN.1 directory string read from or written to a name attribute.
 */
namespace VALMEBEX.BelneLio.X501 {
	// see RFC 5280 4.1.2.4: a CHOICE of string types
	internal class DirectoryString {

		public string Value { get; set; }

		public DirectoryString() {
		}

		public DirectoryString(string value) {
			Value = value;
		}

		/// <summary>
		/// Always encodes as PrintableString, whichever string type the value was read from.
		/// </summary>
		public Asn1.PrintableString ToAsn1Printable() {
			return new Asn1.PrintableString(Value);
		}

		/// <summary>
		/// Accepts PrintableString, UTF8String, BMPString, UniversalString, IA5String and
		/// VisibleString; any other type gives null.
		/// </summary>
		public static DirectoryString FromAsn1(Asn1.Any any) {
			if (any is Asn1.PrintableString) {
				return new DirectoryString(((Asn1.PrintableString)any).Value);
			}
			if (any is Asn1.Utf8String) {
				return new DirectoryString(((Asn1.Utf8String)any).Value);
			}
			if (any is Asn1.BmpString) {
				return new DirectoryString(((Asn1.BmpString)any).Value);
			}
			if (any is Asn1.UniversalString) {
				return new DirectoryString(((Asn1.UniversalString)any).Value);
			}
			if (any is Asn1.Ia5String) {
				return new DirectoryString(((Asn1.Ia5String)any).Value);
			}
			if (any is Asn1.VisibleString) {
				return new DirectoryString(((Asn1.VisibleString)any).Value);
			}
			return null;
		}
	}
}
