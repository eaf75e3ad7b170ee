namespace VALMEBEX.BelneLio.Sdp.Rtcp {
    /// <summary>
    /// RTCP feedback attribute.
    /// </summary>
    public class FeedbackAttribute : Sdp.Attribute {
        /// <summary>
        /// Payload type.
        /// </summary>
        public int PayloadType {
            get;
            set;
        }

        /// <summary>
        /// Wildcard payload type.
        /// </summary>
        public static int WildcardPayloadType {
            // -1 is written as '*' and '*' is parsed back to -1, so the wildcard round-trips.
            get {
                return -1;
            }
        }

        /// <summary>
        /// Type.
        /// </summary>
        public string Type {
            get;
            set;
        }

        /// <summary>
        /// Subtype.
        /// </summary>
        public string SubType {
            get;
            set;
        }

        private FeedbackAttribute()
            : base() {

            AttributeType = AttributeType.RtcpFeedbackAttribute;
            MultiplexingCategory = AttributeCategory.IdenticalPerPT;
        }

        /// <summary>
        /// Create a new RTCP feedback attribute.
        /// </summary>
        /// <param name="payloadType">Payload type.</param>
        /// <param name="type">Type.</param>
        public FeedbackAttribute(int payloadType, string type)
            : this(payloadType, type, null) {
        }

        /// <summary>
        /// Create a new RTCP feedback attribute.
        /// </summary>
        /// <param name="payloadType">Payload type.</param>
        /// <param name="type">Type.</param>
        /// <param name="subtype">Subtype.</param>
        public FeedbackAttribute(int payloadType, string type, string subtype)
            : this() {
            PayloadType = payloadType;
            Type = type;
            SubType = subtype;
        }

        /// <summary>
        /// Create a RTCP feedback attribute from an attribute value.
        /// </summary>
        /// <param name="value">Attribute value.</param>
        public static FeedbackAttribute FromAttributeValue(string value) {
            // Parses '<pt|*> <type> [<subtype>]'. For example, '96 nack pli' gives PayloadType 96,
            // Type 'nack' and SubType 'pli', while '* goog-remb' gives the wildcard with no
            // subtype. Everything after the second space becomes the subtype, spaces included.
            var payloadType = WildcardPayloadType;

            // attribute type
            var numChars = value.IndexOf(" ");

            // A value with no space is logged and null is returned instead of throwing, so callers
            // must handle a null result.
            if (numChars < 0) {
                Log.Error("Could not parse SDP attribute (RTCP feedback): " + value);
                return null;
            }

            var payloadTypeString = value.Substring(0, numChars);
            // Only the exact text '*' maps to the wildcard; anything else goes to the integer
            // parser.
            if (payloadTypeString != "*") {
                payloadType = ParseAssistant.ParseIntegerValue(payloadTypeString);
            }

            value = value.Substring(numChars + 1);

            // type
            var type = value;
            string subType = null;

            numChars = value.IndexOf(" ");

            if (numChars >= 0) {
                // type
                type = value.Substring(0, numChars);
                value = value.Substring(numChars + 1);

                // subtype
                subType = value;
            }

            return new FeedbackAttribute {
                PayloadType = payloadType,
                Type = type,
                SubType = subType
            };
        }

        protected override string GetAttributeValue() {
            // A null SubType writes two fields. An empty SubType still takes the three-field form
            // and leaves a trailing space, e.g. '96 nack '.
            var payloadTypeString = PayloadType == WildcardPayloadType ? "*" : PayloadType.ToString();
            if (SubType == null) {
                return string.Format("{0} {1}", payloadTypeString, Type);
            } else {
                return string.Format("{0} {1} {2}", payloadTypeString, Type, SubType);
            }
        }

        /// <summary>
        /// Create a new basic NACK.
        /// </summary>
        /// <param name="payloadType">Payload type.</param>
        public static FeedbackAttribute NackAttribute(int payloadType) {
            // Each factory pairs a type with an optional subtype. For example,
            // NackPliAttribute(96) writes '96 nack pli', and RembAttribute(WildcardPayloadType)
            // writes '* goog-remb'.
            return new FeedbackAttribute(payloadType, FeedbackAttributeType.Nack);
        }

        /// <summary>
        /// Create a new Picture Loss Indication (PLI) NACK.
        /// </summary>
        /// <param name="payloadType">Payload type.</param>
        public static FeedbackAttribute NackPliAttribute(int payloadType) {
            return new FeedbackAttribute(payloadType, FeedbackAttributeType.Nack, FeedbackAttributeSubType.Pli);
        }

        /// <summary>
        /// Create a new Slice Loss Indication (SLI) NACK.
        /// </summary>
        /// <param name="payloadType">Payload type.</param>
        public static FeedbackAttribute NackSliAttribute(int payloadType) {
            return new FeedbackAttribute(payloadType, FeedbackAttributeType.Nack, FeedbackAttributeSubType.Sli);
        }

        /// <summary>
        /// Create a new Reference Picture Selection Indication (RPSI) NACK.
        /// </summary>
        /// <param name="payloadType">Payload type.</param>
        public static FeedbackAttribute NackRpsiAttribute(int payloadType) {
            return new FeedbackAttribute(payloadType, FeedbackAttributeType.Nack, FeedbackAttributeSubType.Rpsi);
        }

        /// <summary>
        /// Create a new FIR attribute.
        /// </summary>
        /// <param name="payloadType">Payload type.</param>
        public static FeedbackAttribute CcmFirAttribute(int payloadType) {
            return new FeedbackAttribute(payloadType, FeedbackAttributeType.Ccm, FeedbackAttributeSubType.Fir);
        }

        /// <summary>
        /// Create a new LRR attribute.
        /// </summary>
        /// <param name="payloadType">Payload type.</param>
        public static FeedbackAttribute CcmLrrAttribute(int payloadType) {
            return new FeedbackAttribute(payloadType, FeedbackAttributeType.Ccm, FeedbackAttributeSubType.Lrr);
        }

        /// <summary>
        /// Create a new TMMBR attribute.
        /// </summary>
        /// <param name="payloadType">Payload type.</param>
        public static FeedbackAttribute CcmTmmbrAttribute(int payloadType) {
            return new FeedbackAttribute(payloadType, FeedbackAttributeType.Ccm, FeedbackAttributeSubType.Tmmbr);
        }

        /// <summary>
        /// Create a new TMMBN attribute.
        /// </summary>
        /// <param name="payloadType">Payload type.</param>
        public static FeedbackAttribute CcmTmmbnAttribute(int payloadType) {
            return new FeedbackAttribute(payloadType, FeedbackAttributeType.Ccm, FeedbackAttributeSubType.Tmmbn);
        }

        /// <summary>
        /// Create a new Google REMB attribute.
        /// </summary>
        /// <param name="payloadType">Payload type.</param>
        public static FeedbackAttribute RembAttribute(int payloadType) {
            return new FeedbackAttribute(payloadType, FeedbackAttributeType.Remb);
        }

        /// <summary>
        /// Create a new TransportCC attribute.
        /// </summary>
        /// <param name="payloadType">Payload type.</param>
        public static FeedbackAttribute TransportCCAttribute(int payloadType) {
            return new FeedbackAttribute(payloadType, FeedbackAttributeType.TransportCC);
        }
    }
}
