using System;

namespace VALMEBEX.BelneLio.Asn1
{
    /// <summary>
    /// Contents are timestamp text, not binary, and are encoded as UTF-8.
    /// </summary>
    internal class GeneralizedTime : Any
    {
        /// <summary>
        /// The timestamp value that this instance represents.
        /// </summary>
        public DateTime Value { get; set; }

        /// <summary>
        /// Constructs an instance.
        /// </summary>
        public GeneralizedTime()
        {
        }

        /// <summary>
        /// Constructs an instance.
        /// </summary>
        public GeneralizedTime(DateTime value)
        {
            Value = value;
        }

        /// <summary>
        /// Required override for serialization.
        /// </summary>
        public override void GetProperties(out int tag, out int klass, out bool isConstructed, out bool isIndefinite)
        {
            tag = 24;
            klass = Class.Universal;
            isConstructed = false;
            isIndefinite = false;
        }

        /// <summary>
        /// Required override for serialization.
        /// </summary>
        public override byte[] GetContents()
        {
            // The widths 4, 2, 2, 2, 2, 2 give 14 digits, then Z marks UTC. Value is written
            // without conversion, so Z holds only for UTC values.
            return Utf8.Encode($"{Any.SerializeTimestamp(Value, 4, 2, 2, 2, 2, 2)}Z");
        }

        /// <summary>
        /// Parses the given bytes and returns an instance with the userdata populated. Returns null if the given bytes are invalid.
        /// </summary>
        public static GeneralizedTime ParseContents(byte[] contents)
        {
            // Format checks are left to DeserializeTimestamp; nothing here returns null.
            return new GeneralizedTime(Any.DeserializeTimestamp(Utf8.Decode(contents, 0, contents.Length)));
        }
    }
}
