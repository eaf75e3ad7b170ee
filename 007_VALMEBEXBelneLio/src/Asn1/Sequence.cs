using System;
using System.Collections.Generic;

namespace VALMEBEX.BelneLio.Asn1
{
    /// <summary>
    /// An ASN.1 SEQUENCE (tag 16): the elements are encoded back to back in their stored order.
    /// </summary>
    internal class Sequence : Array
    {
        /// <summary>
        /// Constructs an instance.
        /// </summary>
        public Sequence() : this(new Any[0])
        {
        }

        /// <summary>
        /// Constructs an instance.
        /// </summary>
        public Sequence(params Any[] values)
        {
            Values = values;
        }

        /// <summary>
        /// Required override for serialization.
        /// </summary>
        public override void GetProperties(out int tag, out int klass, out bool isConstructed, out bool isIndefinite)
        {
            tag = 16;
            klass = Class.Universal;
            isConstructed = true;
            isIndefinite = false;
        }

        /// <summary>
        /// Required override for serialization.
        /// </summary>
        public override byte[] GetContents()
        {
            var collection = new ByteCollection();
            foreach (var value in Values)
            {
                // Null entries are skipped, so parsing the output gives fewer elements and leaves
                // no gaps where the nulls were.
                if (value != null)
                {
                    collection.AddRange(value.GetBytes());
                }
            }
            return collection.ToArray();
        }

        /// <summary>
        /// Parses the given bytes and returns an instance with the userdata populated. Returns null if the given bytes are invalid.
        /// </summary>
        public static Sequence ParseContents(byte[] contents)
        {
            int cur = 0;
            var anys = new List<Any>();
            // Each element starts where the previous one ended. Empty contents give an empty
            // sequence.
            while (cur < contents.Length)
            {
                int anyLength = 0;
                Any any = Any.ParseBytes(contents, cur, out anyLength);
                if (any == null)
                {
                    // One bad element fails the whole sequence, and the elements already read are
                    // dropped.
                    return null;
                }
                anys.Add(any);
                cur += anyLength;
            }
            return new Sequence(anys.ToArray());
        }
    }
}
