/*
 * Wraps a curve point's coordinate bytes and encodes them with a leading 0x04 marker inside an
 * octet string, and Decompress removes the marker on the way back.
 */
namespace VALMEBEX.BelneLio.X509 {
	internal class ECPoint {

		static private byte[] _Empty = new byte[] { BitAssistant.CastByte(0) };

		private byte[] _Value;
		public byte[] Value { get { return _Value; } set { _Value = value; } }

		public ECPoint() {
		}

		public ECPoint(byte[] value) {
			Value = value;
		}

		public Asn1.OctetString ToAsn1() {
			return new Asn1.OctetString(Compress());
		}

		public static ECPoint FromAsn1(Asn1.Any any) {
			var octetString = any as Asn1.OctetString;
			if (octetString == null) {
				return null;
			}
			return Decompress(octetString.ValueBytes);
		}

		public byte[] Compress() {
			byte[] b;
			var value = Value;
			if (value == null || value.Length == 0) {
				// A null or empty value is written as the shared single zero byte, which
				// Decompress maps back to a point with a null Value.
				b = _Empty;
			}
			else {
				b = new byte[value.Length + 1];
				b[0] = 4;
				BitAssistant.Copy(value, 0, b, 1, value.Length);
			}
			return b;
		}

		public static ECPoint Decompress(byte[] bytes) {
			if (bytes == null) {
				return null;
			}
			var point = new ECPoint();
			if (BitAssistant.SequencesAreEqual(bytes, _Empty)) {
				return point;
			}
			// Only a 0x04 prefix is stripped; any other leading byte leaves Value null.
			if (bytes[0] == 4) {
				point.Value = BitAssistant.SubArray(bytes, 1);
			}
			return point;
		}
	}
}
