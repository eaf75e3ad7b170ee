/*
 * Holds an X.509 validity time together with the ASN.1 type it came from or will be written as, so
 * reading with FromAsn1 and writing with ToAsn1 keeps UTCTime or GeneralizedTime as it was.
 */
using System;

namespace VALMEBEX.BelneLio.X509 {
	// Time ::= CHOICE { utcTime UTCTime, generalTime GeneralizedTime }, see RFC 5280 4.1.2.5
	internal class Time {

		public DateTime Value { get; set; }

		public TimeType Type { get; set; }

		public Time() {
		}

		public Time(DateTime value, TimeType type) {
			Value = value;
			Type = type;
		}

		public Asn1.Any ToAsn1() {
			// Any Type other than Generalized is written as UTCTime.
			if (Type == TimeType.Generalized) {
				return new Asn1.GeneralizedTime(Value);
			}
			return new Asn1.UtcTime(Value);
		}

		/// <summary>
		/// Returns null for any other ASN.1 value, including null input, and Validity treats that
		/// as a parse failure.
		/// </summary>
		public static Time FromAsn1(Asn1.Any any) {
			if (any is Asn1.UtcTime) {
				return new Time(((Asn1.UtcTime)any).Value, TimeType.Utc);
			}
			if (any is Asn1.GeneralizedTime) {
				return new Time(((Asn1.GeneralizedTime)any).Value, TimeType.Generalized);
			}
			return null;
		}
	}
}
