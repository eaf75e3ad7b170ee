/*
 * Holds a hash function name and a certificate fingerprint, and converts them to and from the
 * "hash fingerprint" attribute value. The public constructor normalizes the fingerprint into
 * upper-case, colon-separated pairs. FromAttributeValue splits at the first space and stores both
 * parts exactly as given.
 */
using System.Collections.Generic;
using System.Text;

namespace VALMEBEX.BelneLio.Sdp.Ice {
    /// <summary>
    /// ICE fingerprint attribute.
    /// </summary>
    public class FingerprintAttribute : Attribute {
        /// <summary>
        /// Hash function.
        /// </summary>
        public string HashFunction {
            get;
            private set;
        }

        /// <summary>
        /// Fingerprint.
        /// </summary>
        public string Fingerprint {
            get;
            private set;
        }

        private FingerprintAttribute()
            : base() {

            AttributeType = AttributeType.IceFingerprintAttribute;
            MultiplexingCategory = AttributeCategory.Transport;
        }

        /// <summary>
        /// Create a new ICE fingerprint attribute.
        /// </summary>
        /// <param name="hashFunction">Hash function.</param>
        /// <param name="fingerprint">Fingerprint.</param>
        public FingerprintAttribute(string hashFunction, string fingerprint)
            : this() {
            HashFunction = hashFunction;

            // Input without colons is treated as a run of hex pairs and split every two
            // characters; for example "ab12cd" becomes "ab:12:cd" and then "AB:12:CD".
            if (fingerprint.IndexOf(":") < 0) {
                var fingerprintParts = new List<string>();
                for (int i = 0; i < fingerprint.Length; i += 2) {
                    fingerprintParts.Add(fingerprint.Substring(i, 2));
                }

                fingerprint = string.Join(":", fingerprintParts.ToArray());
            }

            Fingerprint = fingerprint.ToUpper();
        }

        /// <summary>
        /// Create ICE fingerprint attribute from attribute value.
        /// </summary>
        /// <param name="value">Attribute value.</param>
        public static FingerprintAttribute FromAttributeValue(string value) {
            var numChars = 0;

            // hash function
            numChars = value.IndexOf(" ");
            var hashFunction = value.Substring(0, numChars);
            value = value.Substring(numChars + 1);

            // fingerprint
            var fingerprint = value;

            // Uses the private constructor, so a parsed fingerprint skips colon insertion and
            // upper-casing; everything after the first space, including any further spaces,
            // becomes the fingerprint.
            return new FingerprintAttribute() {
                HashFunction = hashFunction,
                Fingerprint = fingerprint
            };
        }

        /// <summary>
        /// Emits the two stored parts joined by a single space, with no normalization at this
        /// point.
        /// </summary>
        protected override string GetAttributeValue() {
            var sb = new StringBuilder();

            // hash function
            sb.Append(HashFunction);
            sb.Append(" ");

            // fingerprint
            sb.Append(Fingerprint);

            return sb.ToString();
        }
    }
}
