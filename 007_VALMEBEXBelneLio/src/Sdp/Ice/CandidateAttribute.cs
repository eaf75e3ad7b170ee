/*
 * Represents one ICE candidate as an SDP attribute and converts it to and from its space-separated
 * value. FromAttributeValue reads six positional tokens (foundation, component, protocol,
 * priority, address, port). It treats the rest as key/value pairs, moving typ, raddr and rport
 * into properties and keeping every other pair in Extensions. GetAttributeValue writes the same
 * order back and always emits typ. It adds raddr and rport only for non-host candidates that have
 * a related address, then appends Extensions. The Foundation, ConnectionAddress and CandidateType
 * setters throw on null.
 */
using System.Collections.Generic;
using System.Text;

namespace VALMEBEX.BelneLio.Sdp.Ice {
    /// <summary>
    /// ICE candidate attribute.
    /// </summary>
    public class CandidateAttribute : Attribute {
        /// <summary>
        /// Starts as an empty string rather than null; the setter only rejects null, so an empty
        /// foundation remains allowed.
        /// </summary>
        private string _Foundation = string.Empty;
        private string _ConnectionAddress;
        private string _CandidateType;

        /// <summary>
        /// Foundation.
        /// </summary>
        public string Foundation {
            get {
                return _Foundation;
            }

            set {
                if (value == null) {
                    throw new System.Exception("Foundation cannot be null.");
                }

                _Foundation = value;
            }
        }

        /// <summary>
        /// Component ID.
        /// </summary>
        public int ComponentId {
            get;
            set;
        }

        /// <summary>
        /// Protocol.
        /// </summary>
        public string Protocol {
            get;
            set;
        }

        /// <summary>
        /// Priority.
        /// </summary>
        public long Priority {
            get;
            set;
        }

        /// <summary>
        /// Connection address.
        /// </summary>
        public string ConnectionAddress {
            get {
                return _ConnectionAddress;
            }

            set {
                if (value == null) {
                    throw new System.Exception("Connection address cannot be null.");
                }

                _ConnectionAddress = value;
            }
        }

        /// <summary>
        /// Port.
        /// </summary>
        public int Port {
            get;
            set;
        }

        /// <summary>
        /// Candidate type.
        /// </summary>
        public string CandidateType {
            get {
                return _CandidateType;
            }

            set {
                if (value == null) {
                    throw new System.Exception("Candidate type cannot be null.");
                }

                _CandidateType = value;
            }
        }

        /// <summary>
        /// Related address.
        /// </summary>
        public string RelatedAddress {
            get;
            set;
        }

        /// <summary>
        /// Related port.
        /// </summary>
        public int RelatedPort {
            get;
            set;
        }

        /// <summary>
        /// Extensions.
        /// </summary>
        public Dictionary<string, string> Extensions {
            get;
            private set;
        }

        /// <summary>
        /// Shared by both construction paths: it stamps the attribute type and the transport
        /// multiplexing category but leaves Extensions unset, so whoever uses it must assign
        /// Extensions (both the public constructor and FromAttributeValue do).
        /// </summary>
        private CandidateAttribute()
            : base() {

            AttributeType = AttributeType.IceCandidateAttribute;
            MultiplexingCategory = AttributeCategory.Transport;
        }

        /// <summary>
        /// Create a new ICE candidate attribute.
        /// </summary>
        /// <param name="foundation">Foundation.</param>
        /// <param name="priority">Priority.</param>
        /// <param name="connectionAddress">Connection address.</param>
        /// <param name="port">Port.</param>
        /// <param name="candidateType">Candidate type.</param>
        /// <param name="componentId">Component ID.</param>
        public CandidateAttribute(string foundation, long priority,
			string connectionAddress, int port, string candidateType, int componentId)
			: this(foundation, priority, connectionAddress, port, candidateType, null, 0, "udp", componentId) {
        }

        /// <summary>
        /// Create a new ICE candidate attribute.
        /// </summary>
        /// <param name="foundation">Foundation.</param>
        /// <param name="priority">Priority.</param>
        /// <param name="connectionAddress">Connection address.</param>
        /// <param name="port">Port.</param>
        /// <param name="candidateType">Candidate type.</param>
        /// <param name="relatedAddress">Related address.</param>
        /// <param name="relatedPort">Related port.</param>
        /// <param name="protocol">Protocol.</param>
        /// <param name="componentId">Component ID.</param>
        public CandidateAttribute(string foundation, long priority,
			string connectionAddress, int port, string candidateType, string relatedAddress, int relatedPort,
			string protocol, int componentId)
            : this() {

            // Each assignment goes through the property setters, so a null foundation, connection
            // address or candidate type throws here, while protocol and related address may be
            // null; the shorter constructor passes a null related address, port 0 and "udp".
            Foundation = foundation;
            Protocol = protocol;
            Priority = priority;
            ConnectionAddress = connectionAddress;
            Port = port;
            CandidateType = candidateType;
            RelatedAddress = relatedAddress;
            RelatedPort = relatedPort;
            ComponentId = componentId;

            // Starts empty so GetAttributeValue can enumerate it without a null check.
            Extensions = new Dictionary<string, string>();
        }

        /// <summary>
        /// Create ICE candidate attribute from attribute value.
        /// </summary>
        /// <param name="value">Attribute value.</param>
        public static CandidateAttribute FromAttributeValue(string value) {
            // Consumes the value left to right, cutting each field at the next space and
            // re-slicing the remainder, so each of the six positional fields must be followed by a
            // space. Example: "1 1 UDP 2130706431 <address> 54400 typ host generation 0" gives
            // foundation "1", component 1, priority 2130706431 and port 54400, leaving "typ host
            // generation 0" for the pair loop.
            var numChars = 0;

            // foundation
            numChars = value.IndexOf(" ");
            var foundation = value.Substring(0, numChars);
            value = value.Substring(numChars + 1);

            // component id
            numChars = value.IndexOf(" ");
            var componentId = ParseAssistant.ParseIntegerValue(value.Substring(0, numChars));
            value = value.Substring(numChars + 1);

            // protocol
            numChars = value.IndexOf(" ");
            // GetAttributeValue writes Protocol back as stored, so a parsed candidate always
            // serializes its protocol in lower case.
            var protocol = value.Substring(0, numChars).ToLower();      // giving both lower and upper-case here, so lower-case it for sure.
            value = value.Substring(numChars + 1);

            // priority
            numChars = value.IndexOf(" ");
            // Parsed as a long because ICE priorities are unsigned 32-bit values that can exceed
            // the int range.
            var priority = ParseAssistant.ParseLongValue(value.Substring(0, numChars));
            value = value.Substring(numChars + 1);

            // connection address
            numChars = value.IndexOf(" ");
            var connectionAddress = value.Substring(0, numChars);
            value = value.Substring(numChars + 1);

            // port
            numChars = value.IndexOf(" ");
            var port = ParseAssistant.ParseIntegerValue(value.Substring(0, numChars));
            value = value.Substring(numChars + 1);

            // extensions
            var extensions = new Dictionary<string, string>();

            // The tail is split on single spaces, so doubled spaces produce empty tokens that
            // shift the key/value pairing.
            var splits = value.Split(' ');
            var extensionsCount = splits.Length;
            string candidateType = null;
            string relatedAddress = null;
            var relatedPort = 0;

            // Tokens are read two at a time, so a trailing token without a value is dropped; with
            // "typ host generation" the count 3 becomes 2 and "generation" is ignored.
            if (extensionsCount % 2 == 1) {
                extensionsCount--;
            }

            for (var i = 0; i < extensionsCount; i += 2) {
                var key = splits[i];
                var extensionValue = splits[i + 1];

                // Known keys go to dedicated properties and are not kept in extensions, which is
                // why GetAttributeValue writes them separately; a repeated key keeps its last
                // value.
                if (key == "typ") {
                    candidateType = extensionValue;
                } else if (key == "raddr") {
                    relatedAddress = extensionValue;
                } else if (key == "rport") {
                    relatedPort = ParseAssistant.ParseIntegerValue(extensionValue);
                } else {
                    // The dictionary indexer overwrites an existing key instead of throwing, so
                    // duplicate extension keys keep the last value seen.
                    extensions[key] = extensionValue;
                }
            }

            // Built through the private constructor and an object initializer, so the
            // null-rejecting setters still run; if the value had no typ pair, candidateType is
            // null and the CandidateType setter throws.
            return new CandidateAttribute() {
                Foundation = foundation,
                ComponentId = componentId,
                Protocol = protocol,
                Priority = priority,
                ConnectionAddress = connectionAddress,
                Port = port,
                Extensions = extensions,
                CandidateType = candidateType,
                RelatedAddress = relatedAddress,
                RelatedPort = relatedPort
            };
        }

        /// <summary>
        /// Writes the fields in the order FromAttributeValue reads them; typ, raddr and rport
        /// always come before the extensions, whatever their position in the parsed input.
        /// </summary>
        protected override string GetAttributeValue() {
            var sb = new StringBuilder();

            // foundation
            sb.Append(Foundation);
            sb.Append(" ");

            // component id
            sb.Append(ComponentId.ToString());
            sb.Append(" ");

            // protocol
            sb.Append(Protocol);
            sb.Append(" ");

            // priority
            sb.Append(Priority.ToString());
            sb.Append(" ");

            // connection address
            sb.Append(ConnectionAddress);
            sb.Append(" ");

            // port
            sb.Append(Port.ToString());
            sb.Append(" ");

            // candidate type
            sb.Append("typ");
            sb.Append(" ");
            sb.Append(CandidateType);

            // related candidate
            if (CandidateType != Ice.CandidateType.Host &&
                RelatedAddress != null) {

                // Reached only for non-host candidates that have a related address; RelatedPort is
                // written even when it is 0, because it is always paired with raddr here.
                sb.Append(" ");
                sb.Append("raddr");
                sb.Append(" ");
                sb.Append(RelatedAddress);

                sb.Append(" ");
                sb.Append("rport");
                sb.Append(" ");
                sb.Append(RelatedPort.ToString());
            }

            // extensions
            foreach (string key in Extensions.Keys) {
                // Extensions follow in the dictionary's enumeration order, each written as a
                // space-separated key and value.
                sb.Append(" ");
                sb.Append(key);
                sb.Append(" ");
                sb.Append(Extensions[key]);
            }

            return sb.ToString();
        }
    }
}
