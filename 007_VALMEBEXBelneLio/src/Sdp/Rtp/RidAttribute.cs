/*
 * Represents an RTP stream identifier (RID) attribute: an ID, a direction, optional payload types
 * and optional restrictions. FromAttributeValue splits "id direction [pt=...;key=value;...]" into
 * these parts, and GetAttributeValue rebuilds the same layout with the pt= entry first. The public
 * constructors reject empty IDs or directions and IDs with disallowed characters. The Direction
 * setter accepts only the send or receive constants on both construction paths.
 * GetRestrictionValue looks up one restriction by key.
 */
using System.Text;

namespace VALMEBEX.BelneLio.Sdp.Rtp {
    /// <summary>
    /// RID attribute.
    /// </summary>
    public class RidAttribute : Attribute {
        private string _Direction;

        /// <summary>
        /// ID.
        /// </summary>
        public string Id {
            get;
            private set;
        }

        /// <summary>
        /// Direction.
        /// </summary>
        public string Direction {
            get {
                return _Direction;
            }

            // This private setter runs for the public constructor and for the object initializer
            // in FromAttributeValue, so an unrecognized parsed direction also throws.
            private set {
                if (!DirectionIsValid(value)) {
                    throw new System.Exception(string.Format("RID 'direction' cannot be '{0}'.", value));
                }

                _Direction = value;
            }
        }

        /// <summary>
        /// Payload types.
        /// </summary>
        public int[] PayloadTypes {
            get;
            set;
        }

        /// <summary>
        /// Restrictions.
        /// </summary>
        public RidRestriction[] Restrictions {
            get;
            set;
        }

        /// <summary>
        /// Compares by string equality against RidDirection.Send and RidDirection.Receive only, so
        /// null or any other string fails.
        /// </summary>
        private bool DirectionIsValid(string direction) {
            foreach (var d in new string[] { RidDirection.Send, RidDirection.Receive }) {
                if (direction == d) {
                    return true;
                }
            }

            return false;
        }

        private RidAttribute()
            : base() {

            AttributeType = AttributeType.RtpRidAttribute;
            MultiplexingCategory = AttributeCategory.Special;
        }

        /// <summary>
        /// Create a new RID attribute.
        /// </summary>
        /// <param name="id">RID ID.</param>
        /// <param name="direction">RID direction.</param>
        public RidAttribute(string id, string direction)
            : this(id, direction, null, null) {
        }

        /// <summary>
        /// Create a new RID attribute.
        /// </summary>
        /// <param name="id">RID ID.</param>
        /// <param name="direction">RID direction.</param>
        /// <param name="payloadTypes">RID payload types.</param>
        public RidAttribute(string id, string direction, int[] payloadTypes)
            : this(id, direction, payloadTypes, null) {
        }

        /// <summary>
        /// Create a new RID attribute.
        /// </summary>
        /// <param name="id">RID ID.</param>
        /// <param name="direction">RID direction.</param>
        /// <param name="restrictions">RID restrictions.</param>
        public RidAttribute(string id, string direction, RidRestriction[] restrictions)
            : this(id, direction, null, restrictions) {
        }

        /// <summary>
        /// Create a new RID attribute.
        /// </summary>
        /// <param name="id">RID ID.</param>
        /// <param name="direction">RID direction.</param>
        /// <param name="payloadTypes">RID payload types.</param>
        /// <param name="restrictions">RID restrictions.</param>
        public RidAttribute(string id, string direction, int[] payloadTypes, RidRestriction[] restrictions)
            : this() {

            // The emptiness checks run before ValidateId, which reads id.Length, so null and empty
            // IDs get these messages first.
            if (string.IsNullOrEmpty(id)) {
                throw new System.Exception("RID 'id' cannot be null.");
            }

            if (string.IsNullOrEmpty(direction)) {
                throw new System.Exception("RID 'direction' cannot be null.");
            }

            if (!ValidateId(id)) {
                throw new System.Exception("RID 'id' may only conain alphanumeric characters.");
            }

            Id = id;
            Direction = direction;
            PayloadTypes = payloadTypes;
            Restrictions = restrictions;
        }

        /// <summary>
        /// Validate RID.
        /// </summary>
        /// <param name="id">RID ID.</param>
        public static bool ValidateId(string id) {
            // Checks each character against ASCII ranges: '-' (45), digits 48–57, upper-case
            // letters 65–90, '_' (95) and lower-case letters 97–122 are accepted. For example
            // "hi-res_1" passes while "a.b" fails at '.' (46); an empty string passes because the
            // loop never runs.
            for (var i = 0; i < id.Length; i++) {
                var c = id[i];
                if (c < 45 ||
                    (c > 45 && c < 48) ||
                    (c > 57 && c < 65) ||
                    (c > 90 && c < 95) ||
                    (c > 95 && c < 97) ||
                    c > 122) {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Get RID restriction value.
        /// </summary>
        /// <param name="restrictionKey">RID restriction key.</param>
        public string GetRestrictionValue(string restrictionKey) {
            // Returns the value of the first restriction whose key matches. Null comes back both
            // when no restriction has that key and when the matching restriction has no value, so
            // callers cannot tell the two cases apart from the result.
            if (Restrictions != null) {
                foreach (RidRestriction r in Restrictions) {
                    if (r.Key == restrictionKey) {
                        return r.Value;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Create RID attribute from attribute value.
        /// </summary>
        /// <param name="value">Attribute value.</param>
        public static RidAttribute FromAttributeValue(string value) {
            // Example: "h send pt=96,97;max-width=1280;max-fps=30" gives id "h", direction "send",
            // payload types [96, 97] and two restrictions. The id is cut at the first space and
            // assigned without ValidateId.
            var numChars = 0;

            // id
            numChars = value.IndexOf(" ");
            var id = value.Substring(0, numChars);
            value = value.Substring(numChars + 1);

            string direction = null;
            int[] payloadTypes = null;
            RidRestriction[] restrictions = null;

            // With no further space, the rest is the direction alone, and the payload types and
            // restrictions stay null.
            numChars = value.IndexOf(" ");
            if (numChars == -1) {
                // direction
                direction = value;
            } else {
                // direction
                direction = value.Substring(0, numChars);
                value = value.Substring(numChars + 1);

                // restrictions
                var attributes = value.Split(';');
                var j = 0;

                // Only the first ';' segment is checked for "pt="; j moves past it, so every
                // remaining segment becomes a restriction.
                if (attributes.Length > j && attributes[j].StartsWith("pt=")) {
                    var payloadTypeStrings = attributes[j++].Substring(3).Split(',');
                    payloadTypes = new int[payloadTypeStrings.Length];

                    for (var i = 0; i < payloadTypes.Length; i++) {
                        payloadTypes[i] = ParseAssistant.ParseIntegerValue(payloadTypeStrings[i]);
                    }
                }

                // The restriction count is the number of segments left after the optional pt=
                // entry; in the example above that is 3 − 1 = 2.
                if (attributes.Length > j) {
                    restrictions = new RidRestriction[attributes.Length - j];
                    for (var i = 0; i < restrictions.Length; i++) {
                        var attribute = attributes[j++];
                        var splitIndex = attribute.IndexOf("=");

                        // A segment without '=' becomes a key-only restriction with a null value;
                        // otherwise it is split at the first '=', so the value may itself contain
                        // '='. An empty segment, such as one from a trailing ';', reaches the
                        // RidRestriction constructor with an empty key, which throws.
                        if (splitIndex == -1) {
                            restrictions[i] = new RidRestriction(attribute);
                        } else {
                            var restrictionKey = attribute.Substring(0, splitIndex);
                            var restrictionValue = attribute.Substring(splitIndex + 1);
                            restrictions[i] = new RidRestriction(restrictionKey, restrictionValue);
                        }
                    }
                }
            }

            // create attribute
            return new RidAttribute() {
                Id = id,
                Direction = direction,
                PayloadTypes = payloadTypes,
                Restrictions = restrictions
            };
        }

        /// <summary>
        /// Rebuilds "id direction" and, if any payload types or restrictions exist, appends them as
        /// one ';'-joined list after a space.
        /// </summary>
        protected override string GetAttributeValue() {
            var sb = new StringBuilder();

            // id
            sb.Append(Id);
            sb.Append(" ");

            // direction
            sb.Append(Direction);

            var numPayloadTypes = PayloadTypes == null ? 0 : PayloadTypes.Length;
            var numRestrictions = Restrictions == null ? 0 : Restrictions.Length;
            // All payload types collapse into one entry, so the array holds one slot for them plus
            // one per restriction; with [96, 97] and two restrictions that is 1 + 2 = 3.
            var numAttributes = (numPayloadTypes > 0 ? 1 : 0) + numRestrictions;
            var attributes = new string[numAttributes];
            var index = 0;

            // payload types
            if (numPayloadTypes > 0) {
                var values = new string[numPayloadTypes];
                for (var i = 0; i < numPayloadTypes; i++) {
                    values[i] = PayloadTypes[i].ToString();
                }

                // Produces an entry such as "pt=96,97" in the first slot, which is the only place
                // FromAttributeValue looks for it.
                attributes[index++] = string.Format("pt={0}", string.Join(",", values));
            }

            // restrictions
            if (numRestrictions > 0) {
                foreach (RidRestriction restriction in Restrictions) {
                    // Key-only restrictions are written without '=', so they parse back as
                    // key-only.
                    if (restriction.Value == null) {
                        attributes[index++] = restriction.Key;
                    } else {
                        attributes[index++] = string.Format("{0}={1}", restriction.Key, restriction.Value);
                    }
                }
            }

            // With no payload types (null or empty) and no restrictions, nothing follows the
            // direction, and the value parses back through the no-space branch.
            if (attributes.Length > 0) {
                sb.Append(" ");
                sb.Append(string.Join(";", attributes));
            }

            return sb.ToString();
        }
    }
}
