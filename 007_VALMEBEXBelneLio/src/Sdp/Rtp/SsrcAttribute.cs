using System.Text;

namespace VALMEBEX.BelneLio.Sdp.Rtp {
    /// <summary>
    /// RTP SSRC attribute.
    /// </summary>
    public class SsrcAttribute : Attribute {
        /// <summary>
        /// Synchronization source.
        /// </summary>
        public long SynchronizationSource {
            // A long holds the full unsigned 32-bit SSRC range, up to 4294967295, which int
            // cannot.
            get;
            private set;
        }

        /// <summary>
        /// Attribute name.
        /// </summary>
        public string Name {
            get;
            private set;
        }

        /// <summary>
        /// Attribute value.
        /// </summary>
        public string Value {
            get;
            set;
        }

        private SsrcAttribute()
            : base() {

            AttributeType = AttributeType.RtpSsrcAttribute;
            MultiplexingCategory = AttributeCategory.Normal;
        }

        /// <summary>
        /// Create a new SSRC attribute.
        /// </summary>
        /// <param name="synchronizationSource">Synchronization source.</param>
        /// <param name="attributeName">Attribute name.</param>
        public SsrcAttribute(long synchronizationSource, string attributeName)
            : this(synchronizationSource, attributeName, null) {
        }

        /// <summary>
        /// Create a new SSRC attribute.
        /// </summary>
        /// <param name="synchronizationSource">Synchronization source.</param>
        /// <param name="attributeName">Attribute name.</param>
        /// <param name="attributeValue">Attribute value.</param>
        public SsrcAttribute(long synchronizationSource, string attributeName, string attributeValue)
            : this() {
            // Only the name is required; a null or empty value writes the name alone.
            if (string.IsNullOrEmpty(attributeName)) {
                throw new System.Exception("attributeName cannot be null.");
            }

            SynchronizationSource = synchronizationSource;
            Name = attributeName;
            Value = attributeValue;
        }

        /// <summary>
        /// Create SSRC attribute from attribute value.
        /// </summary>
        /// <param name="value">Attribute value.</param>
        public static SsrcAttribute FromAttributeValue(string value) {
            // synchronization source
            var numChars = value.IndexOf(" ");
            // Parses '<ssrc> <name>[:<value>]', splitting at the first ':' after the SSRC, so the
            // value may contain ':' or spaces. For example, '12345 cname:abc' gives name 'cname'
            // and value 'abc'. A value with no space throws in Substring.
            var synchronizationSource = ParseAssistant.ParseLongValue(value.Substring(0, numChars));
            value = value.Substring(numChars + 1);

            // attribute name
            numChars = value.IndexOf(":");

            string name = null;
            string attributeValue = null;

            if (numChars == -1) {
                name = value;
            } else {
                name = value.Substring(0, numChars);
                value = value.Substring(numChars + 1);

                // attribute value
                attributeValue = value;
            }

            return new SsrcAttribute() {
                SynchronizationSource = synchronizationSource,
                Name = name,
                Value = attributeValue
            };
        }

        protected override string GetAttributeValue() {
            var sb = new StringBuilder();

            // synchronization source
            sb.Append(SynchronizationSource.ToString());
            sb.Append(" ");

            // attribute name
            sb.Append(Name);

            // An empty value is dropped together with the ':', so 'name:' parses to Value "" but
            // writes back as 'name'.
            if (!string.IsNullOrEmpty(Value)) {
                // attribute value
                sb.Append(":");
                sb.Append(Value);
            }

            return sb.ToString();
        }
    }
}
