using System;

namespace VALMEBEX.BelneLio.Sdp
{
    /// <summary>
    /// Represents a media stream identifier semantic attribute.
    /// </summary>
    public class MediaStreamIdSemanticAttribute : Attribute
    {
        /// <summary>
        /// Gets or sets the media stream identifier list string.
        /// </summary>
        public string MsIdList { get; set; }

        /// <summary>
        /// Instantiates a new media stream identifier semantic attribute.
        /// </summary>
        /// <param name="semanticToken">The semantic token for the media stream identifier semantic attribute.</param>
        public MediaStreamIdSemanticAttribute(MediaStreamIdSemanticToken semanticToken)
            : this(semanticToken, "*")
        { }

        /// <summary>
        /// Instantiates a new media stream identifier semantic attribute.
        /// </summary>
        /// <param name="semanticToken">The semantic token for the media stream identifier semantic attribute.</param>
        /// <param name="msidList">The media stream identifier list for the media stream identifier semantic attribute.</param>
        public MediaStreamIdSemanticAttribute(MediaStreamIdSemanticToken semanticToken, string msidList)
        {
            // SemanticToken is private, so the token can be seen only through the emitted value.
            AttributeType = AttributeType.MediaStreamIdSemanticAttribute;
            SemanticToken = semanticToken;
            MsIdList = msidList;
            MultiplexingCategory = AttributeCategory.Normal;
        }

        /// <summary>
        /// Maps semantic token enumeration values to strings.
        /// </summary>
        /// <param name="semanticToken">The value to map to a string.</param>
        /// <returns>The mapped semantic token string.</returns>
        static string GetSemanticTokenString(MediaStreamIdSemanticToken semanticToken)
        {
            // Every enumeration value maps to "WMS"; the parameter does not change the result.
            return "WMS";
        }

        /// <summary>
        /// Maps semantic tokens to enumeration values.
        /// </summary>
        /// <param name="semanticToken">The value to map to an enumeration.</param>
        /// <returns>The mapped semantic token enumeration value.</returns>
        static MediaStreamIdSemanticToken GetSemanticTokenFromString(string semanticToken)
        {
            if (semanticToken == "WMS")
            {
                return MediaStreamIdSemanticToken.Wms;
            }

            // Any other token, including null or a different case, also maps to Wms, so parsing
            // never fails on the token.
            return MediaStreamIdSemanticToken.Wms;
        }

        /// <summary>
        /// Gets or sets the semantic token value.
        /// </summary>
        MediaStreamIdSemanticToken SemanticToken { get; set; }

        /// <summary>
        /// Returns the attribute value as a <see cref="System.String"/>.
        /// 	<para>This method is used as part of the attribute construction process to build the string form of an attribute.</para>
        /// </summary>
        /// <returns>A <see cref="System.String"/> value that represents the attribute.</returns>
        protected override string GetAttributeValue()
        {
            // A null or empty list drops the separating space, giving just "WMS".
            if (string.IsNullOrEmpty(MsIdList))
            {
                return GetSemanticTokenString(SemanticToken);
            }
            else
            {
                return GetSemanticTokenString(SemanticToken) + " " + MsIdList;
            }
        }

        /// <summary>
        /// Builds a new <see cref="MediaStreamIdSemanticAttribute"/> based on an attribute value <see cref="System.String"/>.
        /// </summary>
        /// <param name="value">An attribute value string.</param>
        /// <returns>A new <see cref="MediaStreamIdSemanticAttribute"/> representing the attribute value string.</returns>
        public static MediaStreamIdSemanticAttribute FromAttributeValue(string value)
        {
            // split the string value by a space
            string[] values = value.Split(' ');
            if (values.Length == 0)
            {
                return new MediaStreamIdSemanticAttribute(MediaStreamIdSemanticToken.Wms);
            }

            // first parameter is the semantic string - we need to compute it based on the string length so we can use
            // the rest of the value string as the msidList
            string semanticToken = values[0];
            MediaStreamIdSemanticToken semanticTokenEnum = GetSemanticTokenFromString(semanticToken);

            // A bare token takes the "*" list from the one-argument constructor, so "WMS" is
            // emitted again as "WMS *".
            if (values.Length == 1)
            {
                return new MediaStreamIdSemanticAttribute(semanticTokenEnum);
            }
            else
            {
                // Everything after the first space is kept verbatim as the list. For "WMS a b" the
                // list is "a b"; for "WMS " it is empty and serialises as "WMS".
                return new MediaStreamIdSemanticAttribute(semanticTokenEnum, value.Substring(semanticToken.Length + 1));
            }
        }
    }
}
