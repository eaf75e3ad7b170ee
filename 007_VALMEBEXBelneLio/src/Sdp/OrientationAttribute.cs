using System;

namespace VALMEBEX.BelneLio.Sdp
{
    /// <summary>
    /// Defines the orientation of the video.
    /// </summary>
    public class OrientationAttribute : Attribute
    {
        /// <summary>
        /// Gets the orientation of the video.
        /// </summary>
        public string Orientation { get; private set; }

        /// <summary>
        /// Instantiates a new <see cref="OrientationAttribute"/>.
        /// </summary>
        /// <param name="orientation">The orientation value.</param>
        public OrientationAttribute(string orientation)
        {
            // The orientation is stored unchecked; null or values outside the Orientation tokens
            // are kept as given.
            AttributeType = AttributeType.OrientationAttribute;
            this.Orientation = orientation;
            MultiplexingCategory = AttributeCategory.Normal;
        }

        /// <summary>
        /// Builds a new <see cref="OrientationAttribute"/> based on an attribute value <see cref="System.String"/>.
        /// </summary>
        /// <param name="value">An attribute value string.</param>
        /// <returns>A new <see cref="OrientationAttribute"/> representing the attribute value string.</returns>
        public static OrientationAttribute FromAttributeValue(string value)
        {
            // The value is passed through without trimming or validation, so it is emitted again
            // exactly as parsed.
            return new OrientationAttribute(value);
        }

        /// <summary>
        /// Returns the attribute value as a <see cref="System.String"/>.
        /// 	<para>This method is used as part of the attribute construction process to build the string form of an attribute.</para>
        /// </summary>
        /// <returns>A <see cref="System.String"/> value that represents the attribute.</returns>
        protected override string GetAttributeValue()
        {
            // Returns the stored string unchanged, null included.
            return this.Orientation;
        }
    }
}
