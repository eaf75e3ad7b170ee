using System;

namespace VALMEBEX.BelneLio.Sdp
{
    /// <summary>
    /// Represents a language for the whole session. The default is that
    /// no language is specified.
    /// </summary>
    /// <seealso cref="http://tools.ietf.org/html/rfc4566"/>
    public class SdpLanguageAttribute : Attribute
    {
        /// <summary>
        /// Gets the language tag of a session language.
        /// </summary>
        public string LanguageTag { get; private set; }

        /// <summary>
        /// Instantiates a new SDP language attribute.
        /// </summary>
        /// <param name="languageTag">Language tag of an SDP language.</param>
        public SdpLanguageAttribute(string languageTag)
        {
            AttributeType = AttributeType.SdpLanguageAttribute;
            // A null tag throws, so FromAttributeValue fails on null input; an empty string is
            // accepted.
            if (languageTag == null)
            {
                throw new Exception("languageTag cannot be null.");
            }
            LanguageTag = languageTag;
            MultiplexingCategory = AttributeCategory.Normal;
        }

        /// <summary>
        /// Builds a new <see cref="SdpLanguageAttribute"/> based on an attribute value <see cref="System.String"/>.
        /// </summary>
        /// <param name="value">An attribute value string.</param>
        /// <returns>A new <see cref="SdpLanguageAttribute"/> representing the attribute value string.</returns>
        public static SdpLanguageAttribute FromAttributeValue(string value)
        {
            // The tag is passed through verbatim, with no trimming or check of its format.
            return new SdpLanguageAttribute(value);
        }

        /// <summary>
        /// Returns the attribute value as a <see cref="System.String"/>.
        /// 	<para>This method is used as part of the attribute construction process to build the string form of an attribute.</para>
        /// </summary>
        /// <returns>A <see cref="System.String"/> value that represents the attribute.</returns>
        protected override string GetAttributeValue()
        {
            // Emitted unchanged, so a parsed tag round-trips exactly.
            return LanguageTag;
        }
    }
}
