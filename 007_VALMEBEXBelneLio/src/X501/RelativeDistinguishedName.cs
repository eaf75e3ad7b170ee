/*
 * Models one relative distinguished name as the attributes of an ASN.1 SET, converting both ways.
 */
using System.Collections.Generic;

namespace VALMEBEX.BelneLio.X501 {
	// RelativeDistinguishedName ::= SET SIZE (1..MAX) OF AttributeTypeAndValue
	internal class RelativeDistinguishedName {

		public Attribute[] Values { get; set; }

		public RelativeDistinguishedName() {
		}

		public RelativeDistinguishedName(Attribute[] values) {
			Values = values;
		}

		public Asn1.Set ToAsn1() {
			var values = new List<Asn1.Any>();
			// Attributes are written in array order.
			foreach (var attribute in Values) {
				values.Add(attribute.ToAsn1());
			}
			return new Asn1.Set(values.ToArray());
		}

		public static RelativeDistinguishedName FromAsn1(Asn1.Any any) {
			var set = any as Asn1.Set;
			if (set == null) {
				return null;
			}
			var values = new List<Attribute>();
			// Any attribute that fails to parse makes the whole RDN null; an empty set gives an
			// RDN with no attributes.
			foreach (var value in set.Values) {
				var attribute = Attribute.FromAsn1(value);
				if (attribute == null) {
					return null;
				}
				values.Add(attribute);
			}
			return new RelativeDistinguishedName(values.ToArray());
		}
	}
}
