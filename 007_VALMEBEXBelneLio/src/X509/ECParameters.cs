/*
 * Represents elliptic-curve domain parameters in one of three forms: a named-curve object
 * identifier, an explicit set of field, curve, base point, order and optional cofactor, or an
 * empty value. ToAsn1 chooses the form by which fields are set, and FromAsn1 picks it from the
 * ASN.1 type it receives, so each form round-trips to itself.
 */
using System.Collections.Generic;
using System.Linq;

namespace VALMEBEX.BelneLio.X509 {
	internal class ECParameters {

		public long[] NamedCurve { get; set; }

		public ECFieldId FieldId { get; set; }

		public ECCurve Curve { get; set; }

		public ECPoint BasePoint { get; set; }

		public long Order { get; set; }

		public long? Cofactor { get; set; }

		public ECParameters() {
		}

		public ECParameters(long[] namedCurve) {
			NamedCurve = namedCurve;
		}

		public ECParameters(ECFieldId fieldId, ECCurve curve, ECPoint basePoint, long order) {
			FieldId = fieldId;
			Curve = curve;
			BasePoint = basePoint;
			Order = order;
		}

		public Asn1.Any ToAsn1() {
			// NamedCurve takes priority over explicit fields. When Curve is set, FieldId and
			// BasePoint must also be non-null because their ToAsn1 is called, and when neither is
			// set an ASN.1 NULL is written.
			if (NamedCurve != null) {
				return new Asn1.ObjectIdentifier(NamedCurve);
			}
			else if (Curve != null) {
				var values = new List<Asn1.Any>();
				values.Add(new Asn1.Integer(1L));
				values.Add(FieldId.ToAsn1());
				values.Add(Curve.ToAsn1());
				values.Add(BasePoint.ToAsn1());
				values.Add(new Asn1.Integer(Order));
				if (Cofactor != null) {
					values.Add(new Asn1.Integer(Cofactor.Value));
				}
				return new Asn1.Sequence(values.ToArray());
			}
			else {
				return new Asn1.Null();
			}
		}

		public static ECParameters FromAsn1(Asn1.Any any) {
			var objectIdentifier = any as Asn1.ObjectIdentifier;
			if (objectIdentifier != null) {
				return new ECParameters(objectIdentifier.Values);
			}
			else {
				var sequence = any as Asn1.Sequence;
				if (sequence != null) {
					// Explicit parameters need at least five elements and a leading version of 1,
					// otherwise null is returned; a sixth element is read as the cofactor.
					if (sequence.Values.Length < 5) {
						return null;
					}
					var index = 0;
					if (((Asn1.Integer)sequence.Values[index++]).LongValue != 1) {
						return null;
					}
					var fieldId = ECFieldId.FromAsn1(sequence.Values[index++]);
					var curve = ECCurve.FromAsn1(sequence.Values[index++]);
					var basePoint = ECPoint.FromAsn1(sequence.Values[index++]);
					var order = ((Asn1.Integer)sequence.Values[index++]).LongValue;
					var parameters = new ECParameters(fieldId, curve, basePoint, order);
					if (sequence.Values.Length > index) {
						parameters.Cofactor = ((Asn1.Integer)sequence.Values[index++]).LongValue;
					}
					return parameters;
				}
				else {
					// Any other type, such as NULL, gives an empty instance, which ToAsn1 encodes
					// back as NULL.
					return new ECParameters();
				}
			}
		}
	}
}
