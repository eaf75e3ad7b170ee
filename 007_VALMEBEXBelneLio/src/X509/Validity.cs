/*
 * Reads and writes the X.509 validity period as a two-element ASN.1 sequence, and hands each bound
 * to Time so that its encoding choice is kept.
 */
namespace VALMEBEX.BelneLio.X509 {
	// Validity ::= SEQUENCE { notBefore Time, notAfter Time }, see RFC 5280 4.1.2.5
	internal class Validity {

		public Time NotBefore { get; set; }

		public Time NotAfter { get; set; }

		/// <summary>
		/// NotBefore and NotAfter must both be set, because neither is checked for null here.
		/// </summary>
		public Asn1.Sequence ToAsn1() {
			return new Asn1.Sequence(
				NotBefore.ToAsn1(),
				NotAfter.ToAsn1()
			);
		}

		/// <summary>
		/// Returns null instead of throwing when the input is not a sequence, does not have exactly
		/// two elements, or has an element that is not a time.
		/// </summary>
		public static Validity FromAsn1(Asn1.Any any) {
			var sequence = any as Asn1.Sequence;
			if (sequence == null) {
				return null;
			}
			if (sequence.Values.Length != 2) {
				return null;
			}
			var notBefore = Time.FromAsn1(sequence.Values[0]);
			var notAfter = Time.FromAsn1(sequence.Values[1]);
			if (notBefore == null || notAfter == null) {
				return null;
			}
			return new Validity() {
				NotBefore = notBefore,
				NotAfter = notAfter
			};
		}
	}
}
