/*
 * Models a distinguished name as an ordered list of relative distinguished names, each a set of
 * attributes. Converts it to and from ASN.1 and looks up attributes by OID.
 */
using System.Collections.Generic;

namespace VALMEBEX.BelneLio.X501 {
	// Name ::= RDNSequence ::= SEQUENCE OF RelativeDistinguishedName, see RFC 5280 4.1.2.4
	internal class Name {

		public RelativeDistinguishedName[] Values { get; set; }

		public Name() {
		}

		public Name(RelativeDistinguishedName[] values) {
			Values = values;
		}

		// the first attribute of the given type, or null
		public Attribute GetAttribute(long[] type) {
			// Scans RDNs in order, and the attributes within each in order, skipping null entries.
			// For example, GetAttribute(AttributeType.CommonName) returns the first attribute
			// whose OID is 2.5.4.3.
			if (Values == null) {
				return null;
			}
			foreach (var rdn in Values) {
				if (rdn == null || rdn.Values == null) {
					continue;
				}
				foreach (var attribute in rdn.Values) {
					if (attribute != null && Asn1.ObjectIdentifier.AreEqual(attribute.Type, type)) {
						return attribute;
					}
				}
			}
			return null;
		}

		public Asn1.Sequence ToAsn1() {
			var values = new List<Asn1.Any>();
			foreach (var rdn in Values) {
				values.Add(rdn.ToAsn1());
			}
			return new Asn1.Sequence(values.ToArray());
		}

		public static Name FromAsn1(Asn1.Any any) {
			var sequence = any as Asn1.Sequence;
			if (sequence == null) {
				return null;
			}
			var values = new List<RelativeDistinguishedName>();
			// One RDN that fails to parse makes the whole name null; an empty sequence gives a
			// name with no RDNs.
			foreach (var value in sequence.Values) {
				var rdn = RelativeDistinguishedName.FromAsn1(value);
				if (rdn == null) {
					return null;
				}
				values.Add(rdn);
			}
			return new Name(values.ToArray());
		}
	}
}
