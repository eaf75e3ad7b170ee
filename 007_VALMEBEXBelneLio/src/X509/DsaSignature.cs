/*
 * Holds a DSA-style signature as two integer byte arrays and converts it to and from a two-integer
 * ASN.1 sequence.
 */
using System.Collections.Generic;
using System.Linq;

namespace VALMEBEX.BelneLio.X509 {
	internal class DsaSignature {

		public byte[] R { get; set; }

		public byte[] S { get; set; }

		public Asn1.Sequence ToAsn1() {
			var values = new List<Asn1.Any>();
			values.Add(new Asn1.Integer(R));
			values.Add(new Asn1.Integer(S));
			return new Asn1.Sequence(values.ToArray());
		}

		public static DsaSignature FromAsn1(Asn1.Any any) {
			var sequence = any as Asn1.Sequence;
			if (sequence == null) {
				return null;
			}
			if (sequence.Values.Length < 2) {
				return null;
			}
			var signature = new DsaSignature();
			var index = 0;
			signature.R = ((Asn1.Integer)sequence.Values[index++]).Value;
			signature.S = ((Asn1.Integer)sequence.Values[index++]).Value;
			// A leading zero byte is dropped only when the length is odd, so a 33-byte value
			// starting with 0x00 becomes 32 bytes, while even-length values stay as decoded.
			if ((signature.R.Length % 2) == 1 && signature.R[0] == 0) {
				signature.R = BitAssistant.SubArray(signature.R, 1);
			}
			if ((signature.S.Length % 2) == 1 && signature.S[0] == 0) {
				signature.S = BitAssistant.SubArray(signature.S, 1);
			}
			return signature;
		}
	}
}
