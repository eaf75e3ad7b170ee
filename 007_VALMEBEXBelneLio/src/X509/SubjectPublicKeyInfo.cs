/*
 * Holds a certificate's public key algorithm and key bytes, and converts them to and from a
 * two-element ASN.1 sequence.
 */
namespace VALMEBEX.BelneLio.X509 {
	internal class SubjectPublicKeyInfo {

		public AlgorithmIdentifier Algorithm { get; set; }

		public byte[] SubjectPublicKey { get; set; }

		// see RFC 5280 4.1
		public Asn1.Sequence ToAsn1() {
			return new Asn1.Sequence(
				Algorithm.ToAsn1(),
				new Asn1.BitString(SubjectPublicKey)
			);
		}

		public static SubjectPublicKeyInfo FromAsn1(Asn1.Any any) {
			var sequence = any as Asn1.Sequence;
			if (sequence == null) {
				return null;
			}
			// Needs at least two elements and reads only the first two: an algorithm identifier,
			// then a bit string whose bytes become the key.
			if (sequence.Values.Length < 2) {
				return null;
			}
			var subjectPublicKeyInfo = new SubjectPublicKeyInfo();
			var index = 0;
			subjectPublicKeyInfo.Algorithm = AlgorithmIdentifier.FromAsn1(sequence.Values[index++]);
			subjectPublicKeyInfo.SubjectPublicKey = ((Asn1.BitString)sequence.Values[index++]).ValueBytes;
			return subjectPublicKeyInfo;
		}
	}
}
