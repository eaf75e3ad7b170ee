/*
 * SDP attribute that carries a content token, such as the values in Content. A null content
 * throws. FromAttributeValue wraps the raw value without checking it against the known tokens, and
 * GetAttributeValue writes it back verbatim.
 */
using System;
using VALMEBEX.BelneLio.Sdp;

namespace VALMEBEX.BelneLio.Sdp
{
    public class ContentAttribute : Attribute
    {
        public string Content { get; private set; }

        public ContentAttribute(string content)
        {
            AttributeType = AttributeType.ContentAttribute;
            if (content == null)
            {
                throw new Exception("content cannot be null.");
            }

            Content = content;

            MultiplexingCategory = AttributeCategory.Normal;
        }

        public static new ContentAttribute FromAttributeValue(string value)
        {
            return new ContentAttribute(value);
        }

        protected override string GetAttributeValue()
        {
            return Content;
        }
    }
}
