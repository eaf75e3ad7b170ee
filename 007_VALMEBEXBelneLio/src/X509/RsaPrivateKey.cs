/*
 * Holds the nine integers of an RSA private key as byte arrays and converts them to and from a
 * nine-element ASN.1 sequence. Most big-number fields pass through Lengthen when set and Trim when
 * read, so the stored form gains a leading zero byte for even lengths. ToAsn1 writes that stored
 * form, while the getters hand back the unpadded bytes. PublicExponent is stored and returned
 * unchanged.
 */
using System;

namespace VALMEBEX.BelneLio.X509 {
	internal class RsaPrivateKey {

		public int Version { get; set; }

		private byte[] _Modulus;
		/// <summary>
		/// Setting a 256-byte modulus stores 257 bytes starting with 0x00, and reading it drops
		/// that byte again and returns 256 bytes.
		/// </summary>
		public byte[] Modulus { get { return Trim(_Modulus); } set { _Modulus = Lengthen(value); } }

		private byte[] _PublicExponent;
		public byte[] PublicExponent { get { return _PublicExponent; } set { _PublicExponent = value; } }

		private byte[] _PrivateExponent;
		public byte[] PrivateExponent { get { return Trim(_PrivateExponent); } set { _PrivateExponent = Lengthen(value); } }

		private byte[] _Prime1;
		public byte[] Prime1 { get { return Trim(_Prime1); } set { _Prime1 = Lengthen(value); } }

		private byte[] _Prime2;
		public byte[] Prime2 { get { return Trim(_Prime2); } set { _Prime2 = Lengthen(value); } }

		private byte[] _Exponent1;
		public byte[] Exponent1 { get { return Trim(_Exponent1); } set { _Exponent1 = Lengthen(value); } }

		private byte[] _Exponent2;
		public byte[] Exponent2 { get { return Trim(_Exponent2); } set { _Exponent2 = Lengthen(value); } }

		private byte[] _Coefficient;
		public byte[] Coefficient { get { return Trim(_Coefficient); } set { _Coefficient = Lengthen(value); } }

		public RsaPrivateKey() {
			Version = 0;
		}

		public RsaPrivateKey(byte[] modulus, byte[] publicExponent, byte[] privateExponent, byte[] prime1, byte[] prime2, byte[] exponent1, byte[] exponent2, byte[] coefficient) : this() {
			Modulus = modulus;
			PublicExponent = publicExponent;
			PrivateExponent = privateExponent;
			Prime1 = prime1;
			Prime2 = prime2;
			Exponent1 = exponent1;
			Exponent2 = exponent2;
			Coefficient = coefficient;
		}

		/// <summary>
		/// Drops the first byte only when the length is odd and that byte is zero; null passes
		/// through.
		/// </summary>
		private static byte[] Trim(byte[] block) {
			if (block == null) {
				return null;
			}
			if ((block.Length % 2) == 1 && block[0] == 0) {
				block = BitAssistant.SubArray(block, 1);
			}
			return block;
		}

		/// <summary>
		/// Prepends a zero byte to any even-length array, so 128 bytes become 129; odd lengths and
		/// null are returned as given.
		/// </summary>
		private static byte[] Lengthen(byte[] block) {
			if (block == null) {
				return null;
			}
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
			// Uses the backing fields directly, so the encoded integers carry the padding added by
			// Lengthen rather than the trimmed getter values.
			return new Asn1.Sequence(
				new Asn1.Integer(Version),
				new Asn1.Integer(_Modulus),
				new Asn1.Integer(_PublicExponent),
				new Asn1.Integer(_PrivateExponent),
				new Asn1.Integer(_Prime1),
				new Asn1.Integer(_Prime2),
				new Asn1.Integer(_Exponent1),
				new Asn1.Integer(_Exponent2),
				new Asn1.Integer(_Coefficient)
			);
		}

		public static RsaPrivateKey FromAsn1(Asn1.Any any) {
			var sequence = any as Asn1.Sequence;
			if (sequence == null) {
				return null;
			}
			// Exactly nine elements are required, and each value is assigned through its setter,
			// so decoded integers are padded the same way as values set directly.
			if (sequence.Values.Length != 9) {
				return null;
			}
			return new RsaPrivateKey() {
				Version = (int)((Asn1.Integer)sequence.Values[0]).LongValue,
				Modulus = ((Asn1.Integer)sequence.Values[1]).Value,
				PublicExponent = ((Asn1.Integer)sequence.Values[2]).Value,
				PrivateExponent = ((Asn1.Integer)sequence.Values[3]).Value,
				Prime1 = ((Asn1.Integer)sequence.Values[4]).Value,
				Prime2 = ((Asn1.Integer)sequence.Values[5]).Value,
				Exponent1 = ((Asn1.Integer)sequence.Values[6]).Value,
				Exponent2 = ((Asn1.Integer)sequence.Values[7]).Value,
				Coefficient = ((Asn1.Integer)sequence.Values[8]).Value
			};
		}
	}
}
