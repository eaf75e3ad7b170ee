/*
 * SDP attribute that carries a muted flag, written as "true" or "false". Parsing treats only the
 * exact, case-sensitive string "true" as muted, so "TRUE", "false", an empty value or null all
 * give unmuted.
 */
using VALMEBEX.BelneLio.Sdp;
using System;

namespace VALMEBEX.BelneLio.Sdp
{
    public class MutedAttribute : Attribute
    {
        private readonly bool _Value;

        private const string _MutedValue = "true";
        private const string _UnMutedValue = "false";

        public MutedAttribute(bool value)
        {
            _Value = value;
            AttributeType = AttributeType.MutedAttribute;

            MultiplexingCategory = AttributeCategory.Normal;
        }

        protected override string GetAttributeValue()
        {
            return ValueToString();
        }

        internal static new VALMEBEX.BelneLio.Sdp.Attribute FromAttributeValue(string value)
        {
            return new MutedAttribute(value == _MutedValue);
        }

        private string ValueToString()
        {
            return _Value ? _MutedValue : _UnMutedValue;
        }
    }
}
