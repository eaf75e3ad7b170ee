using System;
using System.Collections.Generic;

namespace VALMEBEX.BelneLio.Asn1
{
    /// <summary>
    /// An ASN.1 SET (tag 17). DER orders the encoded elements by their bytes.
    /// </summary>
    internal class Set : Array
    {
        /// <summary>
        /// Constructs an instance.
        /// </summary>
        public Set() : this(new Any[0])
        {
        }

        /// <summary>
        /// Constructs an instance.
        /// </summary>
        public Set(params Any[] values)
        {
            Values = values;
        }

        /// <summary>
        /// Required override for serialization.
        /// </summary>
        public override void GetProperties(out int tag, out int klass, out bool isConstructed, out bool isIndefinite)
        {
            tag = 17;
            klass = Class.Universal;
            isConstructed = true;
            isIndefinite = false;
        }

        /// <summary>
        /// Required override for serialization.
        /// </summary>
        public override byte[] GetContents()
        {
            var encoded = new List<byte[]>();
            foreach (var value in Values)
            {
                if (value != null)
                {
                    encoded.Add(value.GetBytes());
                }
            }
            // Sorting compares whole encodings, tag and length included. Equal encodings are
            // byte-identical, so the order among them does not change the output.
            encoded.Sort(CompareEncodings);

            var collection = new ByteCollection();
            foreach (var bytes in encoded)
            {
                collection.AddRange(bytes);
            }
            return collection.ToArray();
        }

        private static int CompareEncodings(byte[] a, byte[] b)
        {
            // Bytes compare as unsigned values, so 0x80 sorts after 0x7f. When one encoding is a
            // prefix of the other, the shorter sorts first, e.g. {0x02, 0x01} before {0x02, 0x01,
            // 0x05}.
            var length = Math.Min(a.Length, b.Length);
            for (var i = 0; i < length; i++)
            {
                if (a[i] != b[i])
                {
                    return a[i] < b[i] ? -1 : 1;
                }
            }
            return a.Length.CompareTo(b.Length);
        }

        /// <summary>
        /// Parses the given bytes and returns an instance with the userdata populated. Returns null if the given bytes are invalid.
        /// </summary>
        public static Set ParseContents(byte[] contents)
        {
            // The elements keep the order they were read in. They are only sorted when encoded.
            int cur = 0;
            var anys = new List<Any>();
            while (cur < contents.Length)
            {
                int anyLength = 0;
                Any any = Any.ParseBytes(contents, cur, out anyLength);
                if (any == null)
                {
                    // One bad element fails the whole set, and the elements already read are
                    // dropped.
                    return null;
                }
                anys.Add(any);
                cur += anyLength;
            }
            return new Set(anys.ToArray());
        }
    }
}
