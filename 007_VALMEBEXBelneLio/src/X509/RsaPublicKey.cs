/*
 * Holds an RSA public key as modulus and exponent bytes and converts it to and from a two-integer
 * ASN.1 sequence, padding the modulus to odd length on set and trimming it on read.
 */
namespace VALMEBEX.BelneLio.X509 {
	internal class RsaPublicKey {

		private byte[] _Modulus;
		public byte[] Modulus { get { return Trim(_Modulus); } set { _Modulus = Lengthen(value); } }

		private byte[] _Exponent;
		public byte[] Exponent { get { return _Exponent; } set { _Exponent = value; } }

		public RsaPublicKey() {
		}

		public RsaPublicKey(byte[] modulus, byte[] exponent) {
			Modulus = modulus;
			Exponent = exponent;
		}

		/// <summary>
		/// These helpers have no null check, so Modulus must be non-null whenever it is set or
		/// read.
		/// </summary>
		private static byte[] Trim(byte[] block) {
			if ((block.Length % 2) == 1 && block[0] == 0) {
				block = BitAssistant.SubArray(block, 1);
			}
			return block;
		}

		private static byte[] Lengthen(byte[] block) {
			if ((block.Length % 2) == 0) {
				var newBlock = new byte[block.Length + 1];
				newBlock[0] = 0;
				BitAssistant.Copy(block, 0, newBlock, 1, block.Length);
				block = newBlock;
			}
			return block;
		}

		// see RFC 8017
		public Asn1.Sequence ToAsn1() {
			return new Asn1.Sequence(
				new Asn1.Integer(_Modulus),
				new Asn1.Integer(_Exponent)
			);
		}

		public static RsaPublicKey FromAsn1(Asn1.Any any) {
			var sequence = any as Asn1.Sequence;
			if (sequence == null) {
				return null;
			}
			// Exactly two elements are required, and the exponent is stored as decoded.
			if (sequence.Values.Length != 2) {
				return null;
			}
			return new RsaPublicKey() {
				Modulus = ((Asn1.Integer)sequence.Values[0]).Value,
				Exponent = ((Asn1.Integer)sequence.Values[1]).Value
			};
		}
	}
}
