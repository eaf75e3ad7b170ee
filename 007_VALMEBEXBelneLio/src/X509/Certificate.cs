/*
 * Holds a certificate as its to-be-signed body, signature algorithm and signature bytes, and
 * converts it to and from the three-element ASN.1 sequence in that order.
 */
namespace VALMEBEX.BelneLio.X509 {
	internal class Certificate {

		public TbsCertificate TbsCertificate { get; set; }

		public AlgorithmIdentifier SignatureAlgorithm { get; set; }

		public byte[] Signature { get; set; }

		public Asn1.Sequence ToAsn1() {
			return new Asn1.Sequence(
				TbsCertificate.ToAsn1(),
				SignatureAlgorithm.ToAsn1(),
				new Asn1.BitString(Signature)
			);
		}

		public static Certificate FromAsn1(Asn1.Any any) {
			var sequence = any as Asn1.Sequence;
			if (sequence == null) {
				return null;
			}
			// Any count other than three yields null; sub-parts that fail to parse come back as
			// null fields rather than failing the whole certificate.
			if (sequence.Values.Length != 3) {
				return null;
			}
			return new Certificate() {
				TbsCertificate = TbsCertificate.FromAsn1(sequence.Values[0]),
				SignatureAlgorithm = AlgorithmIdentifier.FromAsn1(sequence.Values[1]),
				Signature = ((Asn1.BitString)sequence.Values[2]).ValueBytes
			};
		}
	}
}
