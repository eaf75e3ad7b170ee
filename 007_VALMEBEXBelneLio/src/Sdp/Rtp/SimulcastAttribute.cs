/*
 * Holds one or two simulcast stream descriptions and converts them to and from the attribute
 * value. Each description is a direction plus a ';'-separated list of alternative streams, each
 * made of ','-separated RIDs. FromAttributeValue reads "direction streams [direction streams]"
 * through StreamsFromString, and GetAttributeValue writes it back through StreamsToString.
 * DraftVersion decides whether the "rid=" prefix is written; parsing sets it to 3 when a prefix
 * was seen and to -1 otherwise.
 */
using System.Text;

namespace VALMEBEX.BelneLio.Sdp.Rtp {
    /// <summary>
    /// Simulcast attribute.
    /// </summary>
    public class SimulcastAttribute : Attribute {
        /// <summary>
        /// Draft version.
        /// </summary>
        public int DraftVersion {
            get;
            set;
        }

        /// <summary>
        /// Description 1.
        /// </summary>
        public SimulcastStreamDescription Description1 {
            get;
            private set;
        }

        /// <summary>
        /// Description 2.
        /// </summary>
        public SimulcastStreamDescription Description2 {
            get;
            private set;
        }

        /// <summary>
        /// Send description.
        /// </summary>
        public SimulcastStreamDescription SendDescription {
            get {
                return GetDescription(SimulcastDirection.Send);
            }
        }

        /// <summary>
        /// Receive description.
        /// </summary>
        public SimulcastStreamDescription ReceiveDescription {
            get {
                return GetDescription(SimulcastDirection.Receive);
            }
        }

        /// <summary>
        /// The constructor forbids two descriptions with the same direction, so at most one of them
        /// matches; null is returned when neither does.
        /// </summary>
        private SimulcastStreamDescription GetDescription(string direction) {
            if (Description1 != null && Description1.Direction == direction) {
                return Description1;
            }

            if (Description2 != null && Description2.Direction == direction) {
                return Description2;
            }

            return null;
        }

        private SimulcastAttribute()
            : base() {

            AttributeType = AttributeType.SimulcastAttribute;
            MultiplexingCategory = AttributeCategory.Normal;
        }

        /// <summary>
        /// Create a new simulcast attribute.
        /// </summary>
        /// <param name="description">Simulcast stream description.</param>
        public SimulcastAttribute(SimulcastStreamDescription description)
            : this(description, null) {
        }

        /// <summary>
        /// Create a new simulcast attribute.
        /// </summary>
        /// <param name="description1">Simulcast stream description.</param>
        /// <param name="description2">Simulcast stream description.</param>
        public SimulcastAttribute(SimulcastStreamDescription description1, SimulcastStreamDescription description2)
            : this() {

            if (description1 == null) {
                throw new System.Exception("Simulcast attribute 'description1' cannot be null.");
            }

            // Parsed attributes also pass through this constructor, so a value that lists the same
            // direction twice throws.
            if (description2 != null && description1.Direction == description2.Direction) {
                throw new System.Exception("Simulcast attribute 'descriptions' must have different directions.");
            }

            Description1 = description1;
            Description2 = description2;
        }

        /// <summary>
        /// Create simulcast attribute from attribute value.
        /// </summary>
        /// <param name="value">Attribute value.</param>
        public static SimulcastAttribute FromAttributeValue(string value) {
            var numChars = 0;

            // description 1
            numChars = value.IndexOf(" ");
            // Example: "send rid=h;~m recv l" gives a first direction "send" with streams
            // "rid=h;~m", then a second direction "recv" with streams "l".
            var description1Direction = value.Substring(0, numChars);
            value = value.Substring(numChars + 1);

            SimulcastStream[] description1Streams = null;
            string description2Direction = null;
            SimulcastStream[] description2Streams = null;

            int draftVersion = -1;

            numChars = value.IndexOf(" ");
            // No space after the first stream list means there is no second description, and the
            // draft version comes from that list alone.
            if (numChars == -1) {
                description1Streams = StreamsFromString(value, out draftVersion);
            } else {
                int draftVersion1 = -1;

                description1Streams = StreamsFromString(value.Substring(0, numChars), out draftVersion1);

                value = value.Substring(numChars + 1);

                // description 2
                numChars = value.IndexOf(" ");
                description2Direction = value.Substring(0, numChars);
                value = value.Substring(numChars + 1);

                int draftVersion2 = -1;

                // Taking the higher version means a single "rid=" prefix wins: 3 from one list and
                // -1 from the other yields 3, so both lists get the prefix when written back.
                description2Streams = StreamsFromString(value, out draftVersion2);

                // highest version
                draftVersion = MathAssistant.Max(draftVersion1, draftVersion2);
            }

            // The second description is created only when a second direction was read; otherwise
            // null is passed and only Description1 is set.
            var description1 = new SimulcastStreamDescription(description1Direction, description1Streams);

            SimulcastStreamDescription description2 = null;
            if (description2Direction != null) {
                description2 = new SimulcastStreamDescription(description2Direction, description2Streams);
            }

            return new SimulcastAttribute(description1, description2) {
                DraftVersion = draftVersion
            };
        }

        protected override string GetAttributeValue() {
            var sb = new StringBuilder();

            // description 1
            sb.Append(Description1.Direction);
            sb.Append(" ");
            // Both descriptions are written with the same DraftVersion, so either both get the
            // prefix or neither does.
            sb.Append(StreamsToString(Description1.Streams, DraftVersion));

            if (Description2 != null) {
                // description 2
                sb.Append(" ");
                sb.Append(Description2.Direction);
                sb.Append(" ");
                sb.Append(StreamsToString(Description2.Streams, DraftVersion));
            }

            return sb.ToString();
        }

        /// <summary>
        /// Joins each stream's ids with ',' and prefixes paused ids with '~', then joins the
        /// streams with ';'; for example streams [h, ~m] and [l] give "h,~m;l".
        /// </summary>
        private static string StreamsToString(SimulcastStream[] streams, int draftVersion) {
            var values = new string[streams.Length];
            for (var i = 0; i < values.Length; i++) {
                var stream = streams[i];
                var ridValues = new string[stream.Ids.Length];

                for (var j = 0; j < ridValues.Length; j++) {
                    var id = stream.Ids[j];

                    if (id.Paused) {
                        ridValues[j] = string.Format("~{0}", id.Id);
                    } else {
                        ridValues[j] = id.Id;
                    }
                }

                values[i] = string.Join(",", ridValues);
            }

            var streamsString = string.Join(";", values);

            // Only versions 2 and 3 get the "rid=" prefix; a parsed value without it has version
            // -1, and an attribute built by the public constructor keeps the int default 0 until
            // DraftVersion is set, so neither writes the prefix.
            if (draftVersion == 2 || draftVersion == 3) {
                streamsString = "rid=" + streamsString;
            }

            return streamsString;
        }

        private static SimulcastStream[] StreamsFromString(string streamsString, out int draftVersion) {
            draftVersion = -1;

            // Only the "rid=" form is recognized, and it marks the list as version 3; "pt="
            // throws, and any other start leaves the version at -1.
            if (streamsString.StartsWith("rid=")) {
                draftVersion = 3;
                streamsString = streamsString.Substring("rid=".Length);
            } else if (streamsString.StartsWith("pt=")) {
                throw new System.Exception("Draft version 03 'pt=' parsing is not supported.");
            }

            // Each ';' entry becomes one stream, and each ',' entry within it becomes one id.
            var streamStrings = streamsString.Split(';');

            var streams = new SimulcastStream[streamStrings.Length];
            for (var i = 0; i < streams.Length; i++) {
                var ridStrings = streamStrings[i].Split(',');

                var ids = new SimulcastStreamId[ridStrings.Length];
                for (var j = 0; j < ids.Length; j++) {
                    var ridString = ridStrings[j];

                    // A leading '~' marks the id as paused and is stripped, so "~m" becomes id "m"
                    // with Paused set; StreamsToString adds the '~' back.
                    if (ridString.StartsWith("~")) {
                        ids[j] = new SimulcastStreamId(ridString.Substring(1), paused: true);
                    } else {
                        ids[j] = new SimulcastStreamId(ridString);
                    }
                }

                streams[i] = new SimulcastStream(ids);
            }

            return streams;
        }
    }
}
