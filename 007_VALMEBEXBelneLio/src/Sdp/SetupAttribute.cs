using System;

namespace VALMEBEX.BelneLio.Sdp
{
    /// <summary>
    /// Defines setup role of the soure.
    /// </summary>
    public class SetupAttribute : Attribute
    {
        /// <summary>
        /// Gets the setup value of the source.
        /// </summary>
        public string Setup { get; private set; }

        /// <summary>
        /// Instantiates a new <see cref="SetupAttribute"/>.
        /// </summary>
        /// <param name="setup">The setup value.</param>
        public SetupAttribute(string setup)
        {
            AttributeType = AttributeType.SetupAttribute;
            // Stored unchecked; null or a value outside the Setup tokens is kept as given.
            this.Setup = setup;
            // Setup is placed in the Transport multiplexing category, not Normal like most
            // attributes here.
            MultiplexingCategory = AttributeCategory.Transport;
        }

        /// <summary>
        /// Builds a new <see cref="SetupAttribute"/> based on an attribute value <see cref="System.String"/>.
        /// </summary>
        /// <param name="value">An attribute value string.</param>
        /// <returns>A new <see cref="SetupAttribute"/> representing the attribute value string.</returns>
        public static SetupAttribute FromAttributeValue(string value)
        {
            // The raw value becomes the setup string with no trimming, so it is emitted exactly as
            // parsed.
            return new SetupAttribute(value);
        }

        /// <summary>
        /// Returns the attribute value as a <see cref="System.String"/>.
        /// 	<para>This method is used as part of the attribute construction process to build the string form of an attribute.</para>
        /// </summary>
        /// <returns>A <see cref="System.String"/> value that represents the attribute.</returns>
        protected override string GetAttributeValue()
        {
            return this.Setup;
        }
    }
}
