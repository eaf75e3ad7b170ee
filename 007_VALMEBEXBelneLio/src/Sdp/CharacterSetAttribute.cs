/*
 * Holds the character set named in an "a=charset" line, registered as session-level only, and
 * returns it unchanged as the attribute value.
 */
using System;

namespace VALMEBEX.BelneLio.Sdp {
    public class CharacterSetAttribute : Attribute {


        #region Properties

        public string CharacterSet { get; private set; }

        #endregion

        #region Constructors

        public CharacterSetAttribute(string characterSet) {
            // Null, which FromAttributeValue passes on for "a=charset" without a colon, throws
            // before any property is set.
            if (characterSet == null) {
                throw new Exception("characterSet cannot be null.");
            }

            this.AttributeType = AttributeType.CharacterSetAttribute;
            this.CharacterSet = characterSet;
            this.MultiplexingCategory = AttributeCategory.Normal;
        }

        #endregion

        #region Methods 

        public static CharacterSetAttribute FromAttributeValue(string value) {
            return new CharacterSetAttribute(value);
        }

        protected override string GetAttributeValue() {
            return this.CharacterSet;
        }

        #endregion

    }

}
