/*
 * Models an SDP connection line "c=<network type> <address type> <address>". Constructing or
 * updating from an address fills in NetworkType.Internet and the address type given by
 * AddressType.GetAddressTypeForAddress, while Parse keeps the two type tokens exactly as written.
 */
using System;
using System.Text;

namespace VALMEBEX.BelneLio.Sdp {
    public class ConnectionData {

        #region Properties

        public string NetworkType { get; set; }
        public string AddressType { get; set; }
        public string ConnectionAddress { get; set; }

        #endregion

        #region Constructors

        public ConnectionData(string connectionAddress) {
            if (connectionAddress == null) {
                throw new Exception("connectionAddress cannot be null.");
            }

            this.Update(connectionAddress);
        }

        #endregion

        #region Methods

        /// <summary>
        /// Resets all three fields from the new address, so a network or address type read by Parse
        /// is replaced by these values.
        /// </summary>
        public void Update(string connectionAddress) {
            this.NetworkType = Sdp.NetworkType.Internet;
            this.AddressType = Sdp.AddressType.GetAddressTypeForAddress(connectionAddress);
            this.ConnectionAddress = connectionAddress;
        }

        public override string ToString() {
            var b = new StringBuilder();
            b.Append("c=");
            b.Append(this.NetworkType);
            b.Append(" ");
            b.Append(this.AddressType);
            b.Append(" ");
            b.Append(this.ConnectionAddress);
            return b.ToString();
        }

        public static ConnectionData Parse(string s) {
            s = s.Substring(2);

            var parameters = s.Split(' ');

            // The constructor sets both types first, and the object initializer then overwrites
            // them with the parsed tokens. "c=IN IP4 x" splits on single spaces into "IN", "IP4",
            // "x"; fewer than three tokens throws IndexOutOfRangeException.
            return new ConnectionData(parameters[2]) { NetworkType = parameters[0], AddressType = parameters[1] };
        }

        #endregion

    }
}
