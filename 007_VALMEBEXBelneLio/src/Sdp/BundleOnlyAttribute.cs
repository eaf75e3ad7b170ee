/*
 * Flag attribute "a=bundle-only" with no value: FromAttributeValue ignores whatever value it gets,
 * and GetAttributeValue returns null so ToString writes no colon. It is registered for media level
 * only.
 */
using System;

namespace VALMEBEX.BelneLio.Sdp {
    public class BundleOnlyAttribute : Attribute {

        #region Constructors

        public BundleOnlyAttribute() {
            this.AttributeType = AttributeType.BundleOnlyAttribute;
            this.MultiplexingCategory = AttributeCategory.Normal;
        }

        #endregion

        #region Methods 

        public static BundleOnlyAttribute FromAttributeValue(string value) {
            return new BundleOnlyAttribute();
        }

        protected override string GetAttributeValue() {
            return null;
        }

        #endregion

    }

}
