namespace VALMEBEX.BelneLio.Sdp.Ice {
    /// <summary>
    /// ICE-lite attribute.
    /// </summary>
    public class LiteAttribute : Attribute {
        /// <summary>
        /// Create a new ICE-lite attribute.
        /// </summary>
        public LiteAttribute()
            : base() {

            AttributeType = AttributeType.IceLiteAttribute;
            MultiplexingCategory = AttributeCategory.Normal;
        }

        /// <summary>
        /// Create ICE-lite attribute from attribute value.
        /// </summary>
        /// <param name="value">Attribute value.</param>
        public static LiteAttribute FromAttributeValue(string value) {
            // This attribute is a flag. Any value text is ignored, and GetAttributeValue returns
            // null because only the name is written.
            return new LiteAttribute();
        }

        protected override string GetAttributeValue() {
            return null;
        }
    }
}
