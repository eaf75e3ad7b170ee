using System;

namespace VALMEBEX.BelneLio.Sdp
{
    /// <summary>
    /// The direction is carried by the type alone; all direction attributes share
    /// AttributeType.DirectionAttribute and differ only in StreamDirection.
    /// </summary>
    public class ReceiveOnlyAttribute : DirectionAttribute
    {
        public override StreamDirection StreamDirection
        {
            get { return StreamDirection.ReceiveOnly; }
        }

        public ReceiveOnlyAttribute()
        {
            AttributeType = AttributeType.DirectionAttribute;
            MultiplexingCategory = AttributeCategory.Normal;
        }

        /// <summary>
        /// Builds a new <see cref="ReceiveOnlyAttribute"/> based on an attribute value <see cref="System.String"/>.
        /// </summary>
        /// <param name="value">An attribute value string.</param>
        /// <returns>A new <see cref="ReceiveOnlyAttribute"/> representing the attribute value string.</returns>
        public static ReceiveOnlyAttribute FromAttributeValue(string value)
        {
            // The value string is ignored because this attribute has none.
            return new ReceiveOnlyAttribute();
        }

        /// <summary>
        /// Returns the attribute value as a <see cref="System.String"/>.
        /// 	<para>This method is used as part of the attribute construction process to build the string form of an attribute.</para>
        /// </summary>
        /// <returns>A <see cref="System.String"/> value that represents the attribute.</returns>
        protected override string GetAttributeValue()
        {
            // Carries no value; StreamDirection alone tells this attribute apart.
            return null;
        }
    }
}
