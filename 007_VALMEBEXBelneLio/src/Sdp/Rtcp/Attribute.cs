/*
 * Models the RTCP port attribute, whose value is a port optionally followed by network type,
 * address type and connection address. The public constructor and Update fill all four fields,
 * deriving the address type from the address. FromAttributeValue accepts either the port-only form
 * or the four-part form. GetAttributeValue mirrors that choice and writes the trailing three
 * fields only when ConnectionAddress is set.
 */
using System.Text;

namespace VALMEBEX.BelneLio.Sdp.Rtcp {
    /// <summary>
    /// RTCP attribute.
    /// </summary>
    public class Attribute : Sdp.Attribute {
        /// <summary>
        /// Port.
        /// </summary>
        public int Port {
            get;
            set;
        }

        /// <summary>
        /// Network type.
        /// </summary>
        public string NetworkType {
            get;
            set;
        }

        /// <summary>
        /// Address type.
        /// </summary>
        public string AddressType {
            get;
            set;
        }

        /// <summary>
        /// Connection address.
        /// </summary>
        public string ConnectionAddress {
            get;
            set;
        }

        private Attribute()
            : base() {

            AttributeType = AttributeType.RtcpAttribute;
            MultiplexingCategory = AttributeCategory.Transport;
        }

        /// <summary>
        /// Create a new RTCP attribute.
        /// </summary>
        public Attribute(int port, string connectionAddress)
            : this() {
            if (connectionAddress == null) {
                throw new System.Exception("connectionAddress cannot be null.");
            }

            Update(port, connectionAddress);
        }

        /// <summary>
        /// Can be called again after construction to move the port and address; the network type is
        /// reset to Internet and the address type is recomputed from the new address, so the three
        /// fields stay consistent.
        /// </summary>
        public void Update(int port, string connectionAddress) {
            Port = port;

            NetworkType = Sdp.NetworkType.Internet;
            AddressType = Sdp.AddressType.GetAddressTypeForAddress(connectionAddress);
            ConnectionAddress = connectionAddress;
        }

        /// <summary>
        /// Create a RTCP attribute from an attribute value.
        /// </summary>
        /// <param name="value">Attribute value.</param>
        public static Attribute FromAttributeValue(string value) {
            var numChars = 0;

            // port
            numChars = value.IndexOf(" ");

            var port = 0;

            string networkType = null;
            string addressType = null;
            string connectionAddress = null;

            // No space means the value is only a port, for example "9", which leaves the network
            // type, address type and address null.
            if (numChars == -1) {
                port = ParseAssistant.ParseIntegerValue(value);
            } else {
                // port
                port = ParseAssistant.ParseIntegerValue(value.Substring(0, numChars));
                // Four-part form, for example "9 IN IP4 <address>": port 9, network type "IN",
                // address type "IP4", and everything after the third space as the address.
                value = value.Substring(numChars + 1);

                // network type
                numChars = value.IndexOf(" ");
                networkType = value.Substring(0, numChars);
                value = value.Substring(numChars + 1);

                // address type
                numChars = value.IndexOf(" ");
                addressType = value.Substring(0, numChars);
                value = value.Substring(numChars + 1);

                // address
                connectionAddress = value;
            }

            // Fields are copied exactly as parsed; unlike Update, this path does not recompute the
            // address type from the address.
            return new Attribute() {
                Port = port,
                NetworkType = networkType,
                AddressType = addressType,
                ConnectionAddress = connectionAddress
            };
        }

        protected override string GetAttributeValue() {
            var sb = new StringBuilder();

            // port
            sb.Append(Port.ToString());

            // Keying on ConnectionAddress lets a port-only attribute round-trip as just the port.
            if (ConnectionAddress != null) {
                // network type
                sb.Append(" ");
                sb.Append(NetworkType);

                // address type
                sb.Append(" ");
                sb.Append(AddressType);

                // address
                sb.Append(" ");
                sb.Append(ConnectionAddress);
            }

            return sb.ToString();
        }
    }
}
