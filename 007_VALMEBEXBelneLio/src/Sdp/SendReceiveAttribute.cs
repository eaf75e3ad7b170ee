using System;

namespace VALMEBEX.BelneLio.Sdp
{
    /// <summary>
    /// Shares AttributeType.DirectionAttribute with the send-only and receive-only attributes; only
    /// the StreamDirection override differs.
    /// </summary>
    public class SendReceiveAttribute : DirectionAttribute
    {
        public SendReceiveAttribute()
        {
            AttributeType = AttributeType.DirectionAttribute;
            MultiplexingCategory = AttributeCategory.Normal;
        }

        public override StreamDirection StreamDirection
        {
            get { return StreamDirection.SendReceive; }
        }

        /// <summary>
        /// Builds a new <see cref="SendReceiveAttribute"/> based on an attribute value <see cref="System.String"/>.
        /// </summary>
        /// <param name="value">An attribute value string.</param>
        /// <returns>A new <see cref="SendReceiveAttribute"/> representing the attribute value string.</returns>
        public static SendReceiveAttribute FromAttributeValue(string value)
        {
            // Whatever value is given is ignored, so any input yields the same attribute.
            return new SendReceiveAttribute();
        }

        /// <summary>
        /// Returns the attribute value as a <see cref="System.String"/>.
        /// 	<para>This method is used as part of the attribute construction process to build the string form of an attribute.</para>
        /// </summary>
        /// <returns>A <see cref="System.String"/> value that represents the attribute.</returns>
        protected override string GetAttributeValue()
        {
            // Null, since send-receive has no value of its own to emit.
            return null;
        }
    }
}
