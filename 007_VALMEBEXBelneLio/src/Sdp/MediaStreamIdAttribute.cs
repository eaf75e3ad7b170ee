using System;

namespace VALMEBEX.BelneLio.Sdp
{
    /// <summary>
    /// Represents a media stream identifier attribute.
    /// </summary>
    public class MediaStreamIdAttribute : Attribute
    {
        /// <summary>
        /// Gets the identification tag for the media stream identifier attribute.
        /// </summary>
        public string IdentificationTag { get; private set; }

        /// <summary>
        /// Instantiates a new <see cref="MediaStreamIdAttribute"/>.
        /// </summary>
        /// <param name="id">The identification tag for the media stream identifier attribute.</param>
        public MediaStreamIdAttribute(string id)
        {
            // The tag is stored exactly as given, with no trimming or null check, so whatever is
            // passed here is what GetAttributeValue emits.
            AttributeType = AttributeType.MediaStreamIdAttribute;
            IdentificationTag = id;
            MultiplexingCategory = AttributeCategory.Normal;
        }

        /// <summary>
        /// Returns the attribute value as a <see cref="System.String"/>.
        /// 	<para>This method is used as part of the attribute construction process to build the string form of an attribute.</para>
        /// </summary>
        /// <returns>A <see cref="System.String"/> value that represents the attribute.</returns>
        protected override string GetAttributeValue()
        {
            return IdentificationTag;
        }

        /// <summary>
        /// Builds a new <see cref="MediaStreamIdAttribute"/> based on an attribute value <see cref="System.String"/>.
        /// </summary>
        /// <param name="value">An attribute value string.</param>
        /// <returns>A new <see cref="MediaStreamIdAttribute"/> representing the attribute value string.</returns>
        public static MediaStreamIdAttribute FromAttributeValue(string value)
        {
            // The whole value, spaces included, becomes the tag; nothing is split off, so parsing
            // and serialising give back the same text.
            return new MediaStreamIdAttribute(value);
        }
    }
}
