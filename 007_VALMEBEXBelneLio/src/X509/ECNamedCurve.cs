/*
 * Lists named-curve object identifiers as arrays of arcs and translates three of them to and from
 * the EcdsaNamedCurve enum. The other twelve identifiers are defined here, but nothing in this
 * class translates them.
 */
using System;

using VALMEBEX.BelneLio.Asn1;

namespace VALMEBEX.BelneLio.X509
{
    internal class ECNamedCurve
    {
        /// <summary>
        /// Each getter returns a new array, so a caller that changes the elements cannot alter the
        /// identifier other callers see.
        /// </summary>
        public static long[] SecP192R1
        {
            get { return new long[] { 1, 2, 840, 10045, 3, 1, 1 }; }
        }

        public static long[] SecT163K1
        {
            get { return new long[] { 1, 3, 132, 0, 1 }; }
        }

        public static long[] SecT163R2
        {
            get { return new long[] { 1, 3, 132, 0, 15 }; }
        }

        public static long[] SecP224R1
        {
            get { return new long[] { 1, 3, 132, 0, 33 }; }
        }

        public static long[] SecT233K1
        {
            get { return new long[] { 1, 3, 132, 0, 26 }; }
        }

        public static long[] SecT233R1
        {
            get { return new long[] { 1, 3, 132, 0, 27 }; }
        }

        public static long[] SecP256R1
        {
            get { return new long[] { 1, 2, 840, 10045, 3, 1, 7 }; }
        }

        public static long[] SecT283K1
        {
            get { return new long[] { 1, 3, 132, 0, 16 }; }
        }

        public static long[] SecT283R1
        {
            get { return new long[] { 1, 3, 132, 0, 17 }; }
        }

        public static long[] SecP384R1
        {
            get { return new long[] { 1, 3, 132, 0, 34 }; }
        }

        public static long[] SecT409K1
        {
            get { return new long[] { 1, 3, 132, 0, 36 }; }
        }

        public static long[] SecT409R1
        {
            get { return new long[] { 1, 3, 132, 0, 37 }; }
        }

        public static long[] SecP521R1
        {
            get { return new long[] { 1, 3, 132, 0, 35 }; }
        }

        public static long[] SecT571K1
        {
            get { return new long[] { 1, 3, 132, 0, 38 }; }
        }

        public static long[] SecT571R1
        {
            get { return new long[] { 1, 3, 132, 0, 39 }; }
        }

        /// <summary>
        /// Only SecP256R1, SecP384R1 and SecP521R1 are recognised; any other identifier, including
        /// the remaining twelve listed here, throws. The comparison goes through
        /// ObjectIdentifier.AreEqual rather than reference equality, which matters because every
        /// getter call yields a distinct array.
        /// </summary>
        public static EcdsaNamedCurve ToEnum(long[] namedCurveIdentifier)
        {
            if (ObjectIdentifier.AreEqual(namedCurveIdentifier, SecP256R1))
            {
                return EcdsaNamedCurve.P256;
            }
            else if (ObjectIdentifier.AreEqual(namedCurveIdentifier, SecP384R1))
            {
                return EcdsaNamedCurve.P384;
            }
            else if (ObjectIdentifier.AreEqual(namedCurveIdentifier, SecP521R1))
            {
                return EcdsaNamedCurve.P521;
            }
            else
            {
                throw new Exception("Unsupported named curve.");
            }
        }

        /// <summary>
        /// Inverse of ToEnum for the same three curves, and any other enum value throws. The result
        /// is a fresh array from the property getter.
        /// </summary>
        public static long[] FromEnum(EcdsaNamedCurve namedCurve)
        {
            if (namedCurve == EcdsaNamedCurve.P256)
            {
                return SecP256R1;
            }
            else if (namedCurve == EcdsaNamedCurve.P384)
            {
                return SecP384R1;
            }
            else if (namedCurve == EcdsaNamedCurve.P521)
            {
                return SecP521R1;
            }
            else
            {
                throw new Exception("Unsupported named curve.");
            }
        }
    }
}
