/*
 * Maps elliptic-curve parameters to and from an ASN.1 sequence of two octet strings, A and B,
 * followed by an optional bit string seed.
 */
using System.Collections.Generic;

using VALMEBEX.BelneLio.Asn1;

namespace VALMEBEX.BelneLio.X509
{
    internal class ECCurve
    {
        public byte[] A { get; set; }

        public byte[] B { get; set; }

        public byte[] Seed { get; set; }

        public Any ToAsn1()
        {
            var values = new List<Any>();
            values.Add(new OctetString(A));
            values.Add(new OctetString(B));
            if (Seed != null)
            {
                values.Add(new BitString(Seed));
            }
            return new Sequence(values.ToArray());
        }

        public static ECCurve FromAsn1(Any any)
        {
            var s = any as Sequence;
            if (s == null)
            {
                return null;
            }

            // Non-sequences and sequences with fewer than two values give null. Elements of the
            // wrong type throw on the casts below, and values past the third are ignored.
            if (s.Values.Length < 2)
            {
                return null;
            }

            var result = new ECCurve();

            var i = 0;
            result.A = ((OctetString)s.Values[i++]).ValueBytes;
            result.B = ((OctetString)s.Values[i++]).ValueBytes;
            if (s.Values.Length > 2)
            {
                result.Seed = ((BitString)s.Values[i++]).ValueBytes;
            }

            return result;
        }
    }
}
