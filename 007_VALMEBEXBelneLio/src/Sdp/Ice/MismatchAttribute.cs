namespace VALMEBEX.BelneLio.Sdp.Ice {
    /// <summary>
    /// ICE-mismatch attribute.
    /// </summary>
    public class MismatchAttribute : Attribute {
        /// <summary>
        /// Create a new ICE-mismatch attribute.
        /// </summary>
        public MismatchAttribute()
            : base() {

            AttributeType = AttributeType.IceMismatchAttribute;
            MultiplexingCategory = AttributeCategory.Normal;
        }

        /// <summary>
        /// Create ICE-mismatch attribute from attribute value.
        /// </summary>
        /// <param name="value">Attribute value.</param>
        public static MismatchAttribute FromAttributeValue(string value) {
            // This attribute carries no value. The argument is ignored and GetAttributeValue
            // returns null, so only the attribute's presence is kept.
            return new MismatchAttribute();
        }

        protected override string GetAttributeValue() {
            return null;
        }
    }
}
