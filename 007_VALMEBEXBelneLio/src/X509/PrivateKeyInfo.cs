/*
 * Holds a PKCS #8 style private key wrapper made of a version, an algorithm identifier and the
 * encoded private key bytes, and converts it to and from a three-element ASN.1 sequence.
 */
using System;

namespace VALMEBEX.BelneLio.X509 {
	internal class PrivateKeyInfo {

		public int Version { get; set; }

		public AlgorithmIdentifier PrivateKeyAlgorithm { get; set; }

		public byte[] PrivateKey { get; set; }

		public PrivateKeyInfo() {
			Version = 0;
		}

		// see RFC 5208
		public Asn1.Sequence ToAsn1() {
			return new Asn1.Sequence(
				new Asn1.Integer(Version),
				PrivateKeyAlgorithm.ToAsn1(),
				new Asn1.OctetString(PrivateKey)
			);
		}

		public static PrivateKeyInfo FromAsn1(Asn1.Any any) {
			var sequence = any as Asn1.Sequence;
			if (sequence == null) {
				return null;
			}
			// At least three elements are required, and elements after the third are ignored;
			// PrivateKey keeps the inner key encoding undecoded.
			if (sequence.Values.Length < 3) {
				return null;
			}
			var privateKeyInfo = new PrivateKeyInfo();
			var index = 0;
			privateKeyInfo.Version = (int)((Asn1.Integer)sequence.Values[index++]).LongValue;
			privateKeyInfo.PrivateKeyAlgorithm = AlgorithmIdentifier.FromAsn1(sequence.Values[index++]);
			privateKeyInfo.PrivateKey = ((Asn1.OctetString)sequence.Values[index++]).ValueBytes;
			return privateKeyInfo;
		}
	}
}
