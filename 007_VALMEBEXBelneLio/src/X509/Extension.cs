/*
 * Represents one certificate extension as an identifier, a critical flag and the raw extension
 * value bytes, converting to and from the two- or three-element ASN.1 sequence.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace VALMEBEX.BelneLio.X509 {
	internal class Extension : Asn1.Sequence {

		public Extension() {
		}

		public Extension(long[] extensionId, byte[] extensionValue) : this(extensionId, extensionValue, false) {
		}

		public Extension(long[] extensionId, byte[] extensionValue, bool critical) {
			ExtensionId = extensionId;
			ExtensionValue = extensionValue;
			Critical = critical;
		}

		public long[] ExtensionId { get; set; }

		public bool Critical { get; set; }

		public byte[] ExtensionValue { get; set; }

		// see RFC 5280 4.1.2.9 for the extensions structure
		public Asn1.Sequence ToAsn1() {
			var values = new List<Asn1.Any>();
			values.Add(new Asn1.ObjectIdentifier(ExtensionId));
			// The critical flag is written only when true, matching the DER rule that a default
			// FALSE is omitted.
			if (Critical) {
				values.Add(new Asn1.Boolean(Critical));
			}
			values.Add(new Asn1.OctetString(ExtensionValue));
			return new Asn1.Sequence(values.ToArray());
		}

		public static Extension FromAsn1(Asn1.Any any) {
			var sequence = any as Asn1.Sequence;
			if (sequence == null) {
				return null;
			}
			if (sequence.Values.Length < 2) {
				return null;
			}
			var extension = new Extension();
			// Two elements mean id and value, with Critical left false; three or more mean id,
			// boolean and value, and elements after the third are ignored. An element of the wrong
			// type makes its cast throw.
			if (sequence.Values.Length < 3) {
				extension.ExtensionId = ((Asn1.ObjectIdentifier)sequence.Values[0]).Values;
				extension.ExtensionValue = ((Asn1.OctetString)sequence.Values[1]).ValueBytes;
			}
			else {
				extension.ExtensionId = ((Asn1.ObjectIdentifier)sequence.Values[0]).Values;
				extension.Critical = ((Asn1.Boolean)sequence.Values[1]).Value;
				extension.ExtensionValue = ((Asn1.OctetString)sequence.Values[2]).ValueBytes;
			}
			return extension;
		}
	}
}
