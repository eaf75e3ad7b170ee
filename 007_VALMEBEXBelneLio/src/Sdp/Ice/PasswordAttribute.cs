/*
 * Holds the ICE password attribute, which must be 22–256 characters long. When no argument is
 * given, one is generated from a new GUID.
 */
using System;

namespace VALMEBEX.BelneLio.Sdp.Ice
{
    public class PasswordAttribute : Attribute
    {
        public string Password { get; private set; }

        public PasswordAttribute()
            : this(GeneratePassword())
        {
        }

        public PasswordAttribute(string password)
        {
            AttributeType = AttributeType.IcePasswordAttribute;

            // A null password throws on Length before this check is reached.
            if (password.Length < 22 || password.Length > 256)
            {
                throw new Exception("password must be at least 22 characters long up to 256 characters.");
            }

            Password = password;
            MultiplexingCategory = AttributeCategory.Transport;
        }

        public static PasswordAttribute FromAttributeValue(string value)
        {
            return new PasswordAttribute(value);
        }

        protected override string GetAttributeValue()
        {
            return Password;
        }

        public static string GeneratePassword()
        {
            // A GUID's default text has 32 hex digits and four dashes, so removing the dashes
            // leaves 32 characters, inside the allowed range.
            return Guid.NewGuid().ToString().Replace("-", "");
        }
    }
}
