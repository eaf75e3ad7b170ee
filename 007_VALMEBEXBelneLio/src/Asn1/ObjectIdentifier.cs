/*
 * Holds an ASN.1 object identifier as an array of arcs and converts it to and from its contents
 * bytes. The first two arcs share one byte, 40 times the first plus the second, and each later arc
 * is a base-128 number handled by Encode128Long, GetLength128 and Decode128Long from Any. Parsing
 * counts the arcs in one pass and decodes them in a second, and ToString joins the arcs with dots.
 */
using System;
using System.Collections.Generic;

namespace VALMEBEX.BelneLio.Asn1
{
    internal class ObjectIdentifier : Any
    {
        /// <summary>
        /// The values that this object identifier instance represents.
        /// </summary>
        public long[] Values { get; set; }

        /// <summary>
        /// Constructs an instance.
        /// </summary>
        public ObjectIdentifier()
        {
        }

        /// <summary>
        /// Constructs an instance.
        /// </summary>
        public ObjectIdentifier(long[] values)
        {
            Values = values;
        }

        /// <summary>
        /// Whether or not the given values are equal.
        /// </summary>
        public static bool AreEqual(long[] values1, long[] values2)
        {
            // Two nulls count as equal and one null as unequal. Otherwise arcs are compared
            // position by position.
            if ((values1 == null) != (values2 == null))
            {
                return false;
            }
            else if (values1 == null)
            {
                return true;
            }

            if (values1.Length != values2.Length)
            {
                return false;
            }
            for (int i = 0; i < values1.Length; i++)
            {
                if (values1[i] != values2[i])
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Required override for serialization.
        /// </summary>
        public override void GetProperties(out int tag, out int klass, out bool isConstructed, out bool isIndefinite)
        {
            tag = 6;
            klass = Class.Universal;
            isConstructed = false;
            isIndefinite = false;
        }

        /// <summary>
        /// Required override for serialization.
        /// </summary>
        public override byte[] GetContents()
        {
            // Invalid arcs are logged and produce null contents instead of an exception.
            if (Values.Length < 2)
            {
                Log.Error("Object identifiers must have at least two values.");
                return null;
            }
            long v1 = Values[0];
            if (v1 < 0 || v1 > 2)
            {
                Log.Error("The first value in an object identifier is limited to values 0, 1, and 2.");
                return null;
            }
            long v2 = Values[1];
            if (v1 == 0 || v1 == 1)
            {
                if (v2 < 0 || v2 > 39)
                {
                    Log.Error("The second value in an object identifier is limited to the range 0 to 39 when the first value is 0 or 1.");
                    return null;
                }
            }

            var collection = new ByteCollection();
            // Example: for 1.2.840, the first two arcs pack into 40 * 1 + 2 = 42 (0x2A), and 840
            // follows as 0x86 0x48, since 840 = 6 * 128 + 72.
            collection.Add((byte)(40 * v1 + v2));
            for (int i = 2; i < Values.Length; i++)
            {
                collection.AddRange(Any.Encode128Long(Values[i]));
            }
            return collection.ToArray();
        }

        /// <summary>
        /// Parses the given bytes and returns an instance with the userdata populated. Returns null if the given bytes are invalid.
        /// </summary>
        public static ObjectIdentifier ParseContents(byte[] contents)
        {
            var part0 = contents[0];
            int tier = 0;
            // First byte: below 40 means first arc 0, below 80 means 1, and 80 or more means 2.
            // The remainder, which may exceed 39, is the second arc. Example: 0x2A = 42 gives 1
            // and 2.
            if (part0 >= 40)
            {
                if (part0 < 80)
                {
                    tier = 1;
                }
                else
                {
                    tier = 2;
                }
            }
            int value = part0 - (40 * tier);

            int cur = 0 + 1;
            int length = 2; // first byte has two values
            // The first pass counts arcs so the array can be sized. If an arc's bytes all have bit
            // 0x80 set, it runs off the end, GetLength128 returns 0, and the parse returns null.
            while (cur < contents.Length)
            {
                int tagLength = Any.GetLength128(contents, cur);
                if (tagLength == 0)
                {
                    return null;
                }
                length++;
                cur += tagLength;
            }

            long[] values = new long[length];
            values[0] = tier;
            values[1] = value;
            cur = 0 + 1;
            // The second pass decodes each arc over the same byte spans. Example: 0x2A 0x86 0x48
            // yields 1, 2, 840.
            for (int i = 2; i < length; i++)
            {
                int tagLength = Any.GetLength128(contents, cur);
                values[i] = Any.Decode128Long(contents, cur, tagLength);
                cur += tagLength;
            }

            return new ObjectIdentifier(values);
        }

        /// <summary>
        /// The dot-delimited identifier string.
        /// </summary>
        public override string ToString()
        {
            var stringValues = new List<string>();
            foreach (var value in Values)
            {
                stringValues.Add(value.ToString());
            }
            // Example: arcs 1, 2, 840 give "1.2.840".
            return string.Join(".", stringValues.ToArray());
        }
    }
}
