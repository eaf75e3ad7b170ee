/*
 * Holds one X.501 attribute as an OID and the DER bytes of its value, and converts it to and from
 * a two-element ASN.1 SEQUENCE. AttributeValueAsString reads the value as a directory string.
 */
using System.Collections.Generic;

namespace VALMEBEX.BelneLio.X501 {
	// AttributeTypeAndValue, see RFC 5280 4.1.2.4
	internal class Attribute {

		public long[] Type { get; set; }

		// the DER encoding of the value
		public byte[] Value { get; set; }

		public Attribute() {
		}

		public Attribute(long[] type, byte[] value) {
			Type = type;
			Value = value;
		}

		public string AttributeValueAsString() {
			// Returns null when there is no value, or when the value is not one of the string
			// types DirectoryString accepts.
			if (Value == null) {
				return null;
			}
			var directoryString = DirectoryString.FromAsn1(Asn1.Any.ParseBytes(Value));
			if (directoryString == null) {
				return null;
			}
			return directoryString.Value;
		}

		// type		AttributeType (OBJECT IDENTIFIER),
		// value	AttributeValue (ANY DEFINED BY type)
		public Asn1.Sequence ToAsn1() {
			var values = new List<Asn1.Any>();
			values.Add(new Asn1.ObjectIdentifier(Type));
			// The stored bytes are parsed back into ASN.1 so the sequence holds the value as it
			// was read.
			values.Add(Asn1.Any.ParseBytes(Value));
			return new Asn1.Sequence(values.ToArray());
		}

		public static Attribute FromAsn1(Asn1.Any any) {
			var sequence = any as Asn1.Sequence;
			if (sequence == null) {
				return null;
			}
			// Exactly two elements are required; the value keeps its encoded bytes whatever its
			// type.
			if (sequence.Values.Length != 2) {
				return null;
			}
			var type = sequence.Values[0] as Asn1.ObjectIdentifier;
			if (type == null) {
				return null;
			}
			return new Attribute(type.Values, sequence.Values[1].GetBytes());
		}
	}
}
