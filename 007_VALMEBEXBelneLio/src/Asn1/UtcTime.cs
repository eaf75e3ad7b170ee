using System;

namespace VALMEBEX.BelneLio.Asn1
{
    /// <summary>
    /// An ASN.1 UTCTime (tag 23): YYMMDDhhmmssZ, for years 1950 to 2049.
    /// </summary>
    internal class UtcTime : Any
    {
        /// <summary>
        /// The timestamp value that this instance represents.
        /// </summary>
        public DateTime Value { get; set; }

        /// <summary>
        /// Constructs an instance.
        /// </summary>
        public UtcTime()
        {
        }

        /// <summary>
        /// Constructs an instance.
        /// </summary>
        public UtcTime(DateTime value)
        {
            Value = value;
        }

        /// <summary>
        /// Required override for serialization.
        /// </summary>
        public override void GetProperties(out int tag, out int klass, out bool isConstructed, out bool isIndefinite)
        {
            // UTCTime is a primitive universal type.
            tag = 23;
            klass = Class.Universal;
            isConstructed = false;
            isIndefinite = false;
        }

        /// <summary>
        /// Required override for serialization.
        /// </summary>
        public override byte[] GetContents()
        {
            // Six two-digit fields then 'Z' make 13 ASCII bytes. The two-digit year is what limits
            // this type to a hundred-year window.
            return Utf8.Encode($"{Any.SerializeTimestamp(Value, 2, 2, 2, 2, 2, 2)}Z");
        }

        /// <summary>
        /// Parses the given bytes and returns an instance with the userdata populated. Returns null if the given bytes are invalid.
        /// </summary>
        public static UtcTime ParseContents(byte[] contents)
        {
            // Any form that DeserializeTimestamp accepts is taken as is. No further check is made
            // here.
            return new UtcTime(Any.DeserializeTimestamp(Utf8.Decode(contents, 0, contents.Length)));
        }
    }
}
