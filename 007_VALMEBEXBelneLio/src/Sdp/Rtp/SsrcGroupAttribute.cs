/*
 * Represents an SSRC group: a semantics token followed by a list of synchronization sources,
 * parsed from and written to a space-separated value. For example "FID 1111 2222" gives semantics
 * "FID" and sources [1111, 2222], and GetAttributeValue writes the same form back.
 */
using System.Text;

namespace VALMEBEX.BelneLio.Sdp.Rtp {
    /// <summary>
    /// RTP SSRC group attribute.
    /// </summary>
    public class SsrcGroupAttribute : Attribute {
        /// <summary>
        /// Semantics.
        /// </summary>
        public string Semantics {
            get;
            private set;
        }

        /// <summary>
        /// Synchronization sources.
        /// </summary>
        public long[] SynchronizationSources {
            get;
            private set;
        }

        private SsrcGroupAttribute()
            : base() {

            AttributeType = AttributeType.RtpSsrcGroupAttribute;
            MultiplexingCategory = AttributeCategory.Normal;
        }

        /// <summary>
        /// Create a new SSRC group.
        /// </summary>
        /// <param name="semantics">Semantics.</param>
        /// <param name="synchronizationSources">Synchronization sources.</param>
        public SsrcGroupAttribute(string semantics, long[] synchronizationSources)
            : this() {

            // These null checks apply only to this constructor; FromAttributeValue assigns through
            // the private constructor and an object initializer instead.
            if (string.IsNullOrEmpty(semantics)) {
                throw new System.Exception("semantics cannot be null.");
            }

            if (synchronizationSources == null) {
                throw new System.Exception("synchronizationSources cannot be null.");
            }

            Semantics = semantics;
            SynchronizationSources = synchronizationSources;
        }

        /// <summary>
        /// Create SSRC group attribute from attribute value.
        /// </summary>
        /// <param name="value">Attribute value.</param>
        public static SsrcGroupAttribute FromAttributeValue(string value) {
            // semantics
            var numChars = value.IndexOf(" ");
            var semantics = value.Substring(0, numChars);
            value = value.Substring(numChars + 1);

            // synchronization sources
            var synchronizationSourceStrings = value.Split(' ');
            var synchronizationSources = new long[synchronizationSourceStrings.Length];

            for (var i = 0; i < synchronizationSources.Length; i++) {
                synchronizationSources[i] = ParseAssistant.ParseLongValue(synchronizationSourceStrings[i]);
            }

            return new SsrcGroupAttribute() {
                Semantics = semantics,
                SynchronizationSources = synchronizationSources
            };
        }

        protected override string GetAttributeValue() {
            var sb = new StringBuilder();

            // semantics
            sb.Append(Semantics);

            // synchronization sources
            foreach (long synchronizationSource in SynchronizationSources) {
                // Each source is preceded by a space, so an empty array writes the semantics
                // alone.
                sb.Append(" ");
                sb.Append(synchronizationSource.ToString());
            }

            return sb.ToString();
        }
    }
}
