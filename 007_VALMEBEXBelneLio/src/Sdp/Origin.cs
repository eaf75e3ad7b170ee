using System;
using System.Text;

namespace VALMEBEX.BelneLio.Sdp
{
    /// <summary>
    /// Represents an SDP origination.
    /// </summary>
    public class Origin
    {
        /// <summary>
        /// Gets or sets the username of the origin.
        /// </summary>
        public string Username { get; set; }

        /// <summary>
        /// Gets or sets the session identifier of the origin.
        /// </summary>
        public long SessionId { get; set; }

        /// <summary>
        /// Gets or sets the session version of the origin.
        /// </summary>
        public long SessionVersion { get; set; }

        /// <summary>
        /// Gets or sets the network type, typically IN for internet links.
        /// </summary>
        public string NetworkType { get; set; }

        /// <summary>
        /// Gets or sets the address type of the origin.
        /// </summary>
        public string AddressType { get; set; }

        /// <summary>
        /// Gets or sets the unicast (public facing) IP address of the origin.
        /// </summary>
        public string UnicastAddress { get; set; }

        /// <summary>
        /// Instantiates a new <see cref="Origin"/>.
        /// </summary>
        /// <param name="unicastAddress">The unicast (public facing) IP address of the origin.</param>
        public Origin(string unicastAddress)
            : this(unicastAddress, "-")
        {
        }

        /// <summary>
        /// Instantiates a new <see cref="Origin"/>.
        /// </summary>
        /// <param name="unicastAddress">The unicast (public facing) IP address of the origin.</param>
        /// <param name="username">The username of the origin.</param>
        public Origin(string unicastAddress, string username)
        {
            // check all required parameters
            if (unicastAddress == null)
            {
                // The address is needed below to derive AddressType, so it is checked first; a
                // null username is accepted.
                throw new Exception("unicastAddress cannot be null.");
            }

            // set up the values for the origin
            this.Username = username;
            // A fresh origin gets a random session id and a version from the current UTC Unix
            // timestamp; Parse overwrites both.
            this.SessionId = GenerateSessionId();
            this.SessionVersion = GenerateSessionVersion();
            this.NetworkType = Sdp.NetworkType.Internet;
            this.AddressType = Sdp.AddressType.GetAddressTypeForAddress(unicastAddress);
            this.UnicastAddress = unicastAddress;
        }

        long GenerateSessionId()
        {
            return LockedRandomizer.NextLong();
        }

        long GenerateSessionVersion()
        {
            return UnixTimestamp.UtcNow;
        }

        /// <summary>
        /// Returns a <see cref="System.String"/> that represents the current <see cref="Origin"/>.
        /// </summary>
        /// <returns>A <see cref="System.String"/> that represents the current <see cref="Origin"/>.</returns>
        public override string ToString()
        {
            // Fields are joined by single spaces in the order Parse reads them: username, id,
            // version, network type, address type, address. A null username appends nothing and
            // leaves a leading space.
            StringBuilder sb = new StringBuilder();

            // part 1
            sb.Append(Username);

            // part 2
            sb.Append(" ");
            sb.Append(SessionId.ToString());

            // part 3
            sb.Append(" ");
            sb.Append(SessionVersion.ToString());

            // part 4
            sb.Append(" ");
            sb.Append(this.NetworkType);

            // part 5
            sb.Append(" ");
            sb.Append(this.AddressType);

            // part6
            sb.Append(" ");
            sb.Append(UnicastAddress);

            return sb.ToString();
        }

        /// <summary>
        /// Parses the specified string.
        /// </summary>
        /// <param name="s">The string to parse.</param>
        /// <returns>The origin.</returns>
        public static Origin Parse(string s)
        {
            // Needs at least six space-separated fields; fewer throw IndexOutOfRangeException.
            // Runs of spaces produce empty fields and shift the indexes.
            string[] parts = s.Split(' ');
            string username = parts[0];
            Origin o = new Origin(parts[5], username);

            o.SessionId = ParseAssistant.ParseLongValue(parts[1]);
            o.SessionVersion = ParseAssistant.ParseLongValue(parts[2]);
            o.NetworkType = parts[3];
            // Replaces the address type the constructor derived from the address with the parsed
            // one.
            o.AddressType = parts[4];

            return o;
        }
    }
}
