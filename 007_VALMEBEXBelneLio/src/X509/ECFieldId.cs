/*
 * Converts an elliptic-curve field identifier to and from an ASN.1 sequence: an object identifier,
 * then parameters. ToAsn1 emits the identifier's arcs, and FromAsn1 reads both elements back by
 * position.
 */
using System.Collections.Generic;

using VALMEBEX.BelneLio.Asn1;

namespace VALMEBEX.BelneLio.X509
{
    internal class ECFieldId
    {
        public long[] FieldType { get; set; }

        public object Parameters { get; set; }

        public Any ToAsn1()
        {
            var values = new List<Any>();
            values.Add(new ObjectIdentifier(FieldType));
            // Parameters that are null or not an ASN.1 value are omitted, giving a one-element
            // sequence.
            var parameters = Parameters as Any;
            if (parameters != null)
            {
                values.Add(parameters);
            }
            return new Sequence(values.ToArray());
        }

        public static ECFieldId FromAsn1(Any any)
        {
            var s = any as Sequence;
            if (s == null)
            {
                return null;
            }

            if (s.Values.Length < 2)
            {
                return null;
            }

            var result = new ECFieldId();

            var i = 0;
            // A first element that is not an object identifier throws an invalid cast; extra
            // elements are ignored.
            result.FieldType = ((ObjectIdentifier)s.Values[i++]).Values;
            result.Parameters = s.Values[i++];

            return result;
        }
    }
}
