/*
 * Holds the ICE username fragment attribute, which must be 4–256 characters long. When none is
 * given, one is generated.
 */
using System;

namespace VALMEBEX.BelneLio.Sdp.Ice
{
    public class UfragAttribute : Attribute
    {
        public string Ufrag { get; private set; }

        public UfragAttribute() : this(GenerateUfrag())
        {
        }

        public UfragAttribute(string ufrag)
        {
            AttributeType = AttributeType.IceUfragAttribute;

            // A null ufrag throws on Length before this check is reached.
            if (ufrag.Length < 4 || ufrag.Length > 256)
            {
                throw new Exception("ufrag must be at least 4 characters long up to 256 characters.");
            }

            MultiplexingCategory = AttributeCategory.Transport;
            Ufrag = ufrag;
        }

        public static UfragAttribute FromAttributeValue(string value)
        {
            return new UfragAttribute(value);
        }

        protected override string GetAttributeValue()
        {
            return Ufrag;
        }

        public static string GenerateUfrag()
        {
            // Takes the first 8 of a GUID's 32 dash-free hex digits, well inside the 4–256 range.
            return Guid.NewGuid().ToString().Replace("-", "").Substring(0, 8);
        }
    }
}
