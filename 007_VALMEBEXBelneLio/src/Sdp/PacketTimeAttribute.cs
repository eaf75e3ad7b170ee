using System;

namespace VALMEBEX.BelneLio.Sdp
{
    /// <summary>
    /// Represents an packet time attribute.
    /// </summary>
    public class PacketTimeAttribute : Attribute
    {
        /// <summary>
        /// Gets the packet time, in milliseconds, for the packet time attribute.
        /// </summary>
        public int PacketTime { get; private set; }

        /// <summary>
        /// Instantiates a new <see cref="PacketTimeAttribute"/>.
        /// </summary>
        PacketTimeAttribute()
        {
            // Both constructors pass through here, so the type and the IdenticalPerPT category are
            // set the same way on every path.
            AttributeType = AttributeType.PacketTimeAttribute;
            MultiplexingCategory = AttributeCategory.IdenticalPerPT;
        }

        /// <summary>
        /// Instantiates a new <see cref="PacketTimeAttribute"/>.
        /// </summary>
        /// <param name="packetTime">The packet time, in milliseconds.</param>
        public PacketTimeAttribute(int packetTime)
            : this()
        {
            PacketTime = packetTime;
        }

        /// <summary>
        /// Builds a new <see cref="PacketTimeAttribute"/> based on an attribute value <see cref="System.String"/>.
        /// </summary>
        /// <param name="value">An attribute value string.</param>
        /// <returns>A new <see cref="PacketTimeAttribute"/> representing the attribute value string.</returns>
        public static PacketTimeAttribute FromAttributeValue(string value)
        {
            // The private constructor plus initializer is used because PacketTime has a private
            // setter; the value is taken as milliseconds, so "20" means 20 ms.
            return new PacketTimeAttribute()
            {
                PacketTime = ParseAssistant.ParseIntegerValue(value)
            };
        }

        /// <summary>
        /// Returns the attribute value as a <see cref="System.String"/>.
        /// 	<para>This method is used as part of the attribute construction process to build the string form of an attribute.</para>
        /// </summary>
        /// <returns>A <see cref="System.String"/> value that represents the attribute.</returns>
        protected override string GetAttributeValue()
        {
            // Emitted as plain integer milliseconds, the same form FromAttributeValue reads.
            return PacketTime.ToString();
        }
    }
}
