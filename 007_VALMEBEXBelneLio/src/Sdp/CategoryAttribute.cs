/*
 * Holds the category string of an "a=cat" line, registered as session-level only, and writes it
 * back unchanged as the attribute value.
 */
using System;

namespace VALMEBEX.BelneLio.Sdp {
    public class CategoryAttribute : Attribute {

        #region Properties

        public string Category { get; private set; }

        #endregion

        #region Constructors

        public CategoryAttribute(string category) {
            this.AttributeType = AttributeType.CategoryAttribute;

            // A bare "a=cat" reaches here as null through FromAttributeValue and throws, so
            // CreateAttribute propagates the exception instead of returning an attribute.
            if (category == null) {
                throw new Exception("category cannot be null.");
            }

            this.MultiplexingCategory = AttributeCategory.Normal;
            this.Category = category;
        }

        #endregion

        #region Methods 

        public static CategoryAttribute FromAttributeValue(string value) {
            return new CategoryAttribute(value);
        }

        protected override string GetAttributeValue() {
            return this.Category;
        }

        #endregion

    }

}
