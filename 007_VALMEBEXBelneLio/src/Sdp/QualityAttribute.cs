using System;

namespace VALMEBEX.BelneLio.Sdp
{
    /// <summary>
    /// Represents a quality attribute.
    /// </summary>
    public class QualityAttribute : Attribute
    {
        /// <summary>
        /// Gets the quality value, in the range 0 to 10.
        /// </summary>
        public byte Quality { get; private set; }

        /// <summary>
        /// Shared by both construction paths; private, so outside code must go through the
        /// range-checked constructor.
        /// </summary>
        QualityAttribute()
        {
            AttributeType = AttributeType.QualityAttribute;
            MultiplexingCategory = AttributeCategory.Normal;
        }

        /// <summary>
        /// Instantiates a new <see cref="QualityAttribute"/>.
        /// </summary>
        /// <param name="quality">The quality value, in the range 0 to 10.</param>
        public QualityAttribute(byte quality)
            :this()
        {
            if (quality < 0 || quality > 10)
            {
                // Values from 11 to 255 are rejected here.
                throw new Exception("quality must be a value in the range 0 to 10.");
            }

            Quality = quality;
        }

        /// <summary>
        /// Builds a new <see cref="QualityAttribute"/> based on an attribute value <see cref="System.String"/>.
        /// </summary>
        /// <param name="value">An attribute value string.</param>
        /// <returns>A new <see cref="QualityAttribute"/> representing the attribute value string.</returns>
        public static QualityAttribute FromAttributeValue(string value)
        {
            // This path uses the parameterless constructor, so the 0 to 10 check does not apply to
            // parsed values.
            return new QualityAttribute()
            {
                Quality = ParseAssistant.ParseByteValue(value)
            };
        }


        /// <summary>
        /// Returns the attribute value as a <see cref="System.String"/>.
        /// 	<para>This method is used as part of the attribute construction process to build the string form of an attribute.</para>
        /// </summary>
        /// <returns>A <see cref="System.String"/> value that represents the attribute.</returns>
        protected override string GetAttributeValue()
        {
            // Emitted as a plain decimal number such as "7".
            return Quality.ToString();
        }
    }
}
