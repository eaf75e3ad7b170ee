/*
 * Holds an ordered list of extensions and maps it to and from an ASN.1 sequence, delegating each
 * element to Extension.
 */
using System.Collections.Generic;
using System.Linq;

namespace VALMEBEX.BelneLio.X509 {
	internal class Extensions {

		public Extension[] Values { get; set; }

		public Extensions() {
		}

		public Extensions(Extension[] values) {
			Values = values;
		}

		public Asn1.Sequence ToAsn1() {
			var values = new List<Asn1.Any>();
			// Values must be non-null here, and an empty array gives an empty sequence.
			foreach (var extension in Values) {
				values.Add(extension.ToAsn1());
			}
			return new Asn1.Sequence(values.ToArray());
		}

		public static Extensions FromAsn1(Asn1.Any any) {
			var sequence = any as Asn1.Sequence;
			if (sequence == null) {
				return null;
			}
			var extensions = new Extensions();
			var values = new List<Extension>();
			foreach (var value in sequence.Values) {
				// An element that Extension.FromAsn1 rejects is stored as a null entry in Values.
				values.Add(Extension.FromAsn1(value));
			}
			extensions.Values = values.ToArray();
			return extensions;
		}
	}
}
