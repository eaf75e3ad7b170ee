namespace VALMEBEX.BelneLio.Asn1
{
    /// <summary>
    /// NULL carries no data, so its contents are always empty.
    /// </summary>
    internal class Null : Any
    {
        /// <summary>
        /// Required override for serialization.
        /// </summary>
        public override void GetProperties(out int tag, out int klass, out bool isConstructed, out bool isIndefinite)
        {
            tag = 5;
            klass = Class.Universal;
            isConstructed = false;
            isIndefinite = false;
        }

        /// <summary>
        /// Required override for serialization.
        /// </summary>
        public override byte[] GetContents()
        {
            return new byte[0];
        }

        /// <summary>
        /// Parses the given bytes and returns an instance with the userdata populated. Returns null if the given bytes are invalid.
        /// </summary>
        public static Null ParseContents(byte[] contents)
        {
            // Any content byte makes a NULL invalid.
            if (contents.Length != 0)
            {
                return null;
            }
            return new Null();
        }
    }
}
