using System;

namespace VALMEBEX.BelneLio.Sdp
{
    /// <summary>
    /// One of the three direction attributes; they share AttributeType.DirectionAttribute, so
    /// StreamDirection is what marks this one as send-only.
    /// </summary>
    public class SendOnlyAttribute : DirectionAttribute
    {
        public SendOnlyAttribute()
        {
            AttributeType = AttributeType.DirectionAttribute;
            MultiplexingCategory = AttributeCategory.Normal;
        }

        public override StreamDirection StreamDirection
        {
            get { return StreamDirection.SendOnly; }
        }

        /// <summary>
        /// Builds a new <see cref="SendOnlyAttribute"/> based on an attribute value <see cref="System.String"/>.
        /// </summary>
        /// <param name="value">An attribute value string.</param>
        /// <returns>A new <see cref="SendOnlyAttribute"/> representing the attribute value string.</returns>
        public static SendOnlyAttribute FromAttributeValue(string value)
        {
            // The input is discarded; a send-only attribute has no value to parse.
            return new SendOnlyAttribute();
        }

        /// <summary>
        /// Returns the attribute value as a <see cref="System.String"/>.
        /// 	<para>This method is used as part of the attribute construction process to build the string form of an attribute.</para>
        /// </summary>
        /// <returns>A <see cref="System.String"/> value that represents the attribute.</returns>
        protected override string GetAttributeValue()
        {
            // Returns null because this attribute carries no value.
            return null;
        }
    }
}
