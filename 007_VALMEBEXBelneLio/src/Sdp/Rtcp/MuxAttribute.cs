namespace VALMEBEX.BelneLio.Sdp.Rtcp {
    /// <summary>
    /// RTCP mux attribute.
    /// </summary>
    public class MuxAttribute : Sdp.Attribute {
        /// <summary>
        /// Create a new RTCP mux attribute.
        /// </summary>
        public MuxAttribute()
            : base() {
            AttributeType = AttributeType.RtcpMuxAttribute;
            MultiplexingCategory = AttributeCategory.Identical;
        }

        /// <summary>
        /// Create a RTCP mux attribute from an attribute value.
        /// </summary>
        /// <param name="value">Attribute value.</param>
        public static MuxAttribute FromAttributeValue(string value) {
            // This attribute is a flag. Any value text is ignored, and GetAttributeValue returns
            // null because only the name is written.
            return new MuxAttribute();
        }

        protected override string GetAttributeValue() {
            return null;
        }
    }
}
