/*
 * Holds the value of an "a=type" line, registered as session-level only; the value is kept as
 * given, not checked against the ConferenceType strings, and is written back unchanged.
 */
using System;

namespace VALMEBEX.BelneLio.Sdp {
    public class ConferenceTypeAttribute : Attribute {

        #region Properties

        public string ConferenceType { get; private set; }

        #endregion

        #region Constructors

        public ConferenceTypeAttribute(string conferenceType) {
            this.AttributeType = AttributeType.ConferenceTypeAttribute;
            // Null, as FromAttributeValue passes for a line with no colon, throws after
            // AttributeType is set, so no object is returned.
            if (conferenceType == null) {
                throw new Exception("conferenceType cannot be null.");
            }

            this.ConferenceType = conferenceType;
            this.MultiplexingCategory = AttributeCategory.Normal;
        }

        #endregion

        #region Methods 

        public static ConferenceTypeAttribute FromAttributeValue(string value) {
            return new ConferenceTypeAttribute(value);
        }

        protected override string GetAttributeValue() {
            return this.ConferenceType;
        }

        #endregion

    }

}
