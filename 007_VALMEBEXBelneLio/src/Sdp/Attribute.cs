/*
 * Maps SDP attribute lines of the form "a=name:value" to typed objects and back. A static
 * registry, filled by the static constructor, keys each attribute class by its full type name and
 * records its SDP name, whether it may appear at session and/or media level, and a factory. Parse
 * splits a line into name and value, CreateAttribute finds the registration with that name and
 * calls its factory with the trimmed value, and ToString reverses the path by looking the name up
 * from the runtime type. Names not in the registry become UnknownAttribute, which keeps its own
 * name. AttributeCollection groups attributes by their AttributeType so callers can add, replace,
 * remove and fetch them per type.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace VALMEBEX.BelneLio.Sdp {

    /// <summary>
    /// Base for the typed SDP attributes: subclasses such as BundleOnlyAttribute set AttributeType
    /// and MultiplexingCategory in their constructors, supply the text after the colon through
    /// GetAttributeValue, and expose a static FromAttributeValue that the registry's factories
    /// call.
    /// </summary>
    public abstract class Attribute {

        /// <summary>
        /// Keyed by Type.FullName rather than by SDP name, so same-named classes in different
        /// namespaces (Rtp.MapAttribute and Sctp.MapAttribute, Rtcp.Attribute and this class) stay
        /// distinct; each entry holds the SDP name, the level flags and the factory, and every read
        /// and write below goes through RegisteredAttributesLock.
        /// </summary>
        private static Dictionary<string, AttributeRegistration> RegisteredAttributes = new Dictionary<string, AttributeRegistration>();
        /// <summary>
        /// Serializes all access to RegisteredAttributes, since a Dictionary does not support a
        /// write running alongside other reads or writes.
        /// </summary>
        private static object RegisteredAttributesLock = new object();
        /// <summary>
        /// Full name of UnknownAttribute, cached so ToString, IsSessionLevel and IsMediaLevel can
        /// recognise unregistered attributes by a string comparison; UnknownAttribute itself has no
        /// registry entry.
        /// </summary>
        private static string UnknownAttributeTypeName;

        /// <summary>
        /// Runs once before Attribute is first used; the static field initializers run before this
        /// body, so the dictionary and lock already exist for the RegisterAttribute calls. The two
        /// booleans in each call are the session-level and media-level flags: "fmtp" is media-level
        /// only, "group" session-level only, and "sendrecv" both.
        /// </summary>
        static Attribute() {
            UnknownAttributeTypeName = typeof(UnknownAttribute).FullName;
            RegisterAttribute(typeof(GroupAttribute), "group", true, false, CreateSDPGroupAttribute);
            RegisterAttribute(typeof(CategoryAttribute), "cat", true, false, CreateSDPCategoryAttribute);
            RegisterAttribute(typeof(CharacterSetAttribute), "charset", true, false, CreateSDPCharacterSetAttribute);
            RegisterAttribute(typeof(ConferenceTypeAttribute), "type", true, false, CreateSDPConferenceTypeAttribute);
            RegisterAttribute(typeof(ContentAttribute), "content", false, true, CreateSDPContentAttribute);
            RegisterAttribute(typeof(CryptoAttribute), "crypto", true, true, CreateSDPCryptoAttribute);
            RegisterAttribute(typeof(FormatParametersAttribute), "fmtp", false, true, CreateSDPFormatParametersAttribute);
            RegisterAttribute(typeof(FrameRateAttribute), "framerate", false, true, CreateSDPFrameRateAttribute);
            RegisterAttribute(typeof(InactiveAttribute), "inactive", true, true, CreateSDPInactiveAttribute);
            RegisterAttribute(typeof(KeywordsAttribute), "keywds", true, false, CreateSDPKeywordsAttribute);
            RegisterAttribute(typeof(LanguageAttribute), "lang", true, true, CreateSDPLanguageAttribute);
            RegisterAttribute(typeof(MaxPacketTimeAttribute), "maxptime", false, true, CreateSDPMaxPacketTimeAttribute);
            RegisterAttribute(typeof(OrientationAttribute), "orient", false, true, CreateSDPOrientationAttribute);
            RegisterAttribute(typeof(PacketTimeAttribute), "ptime", false, true, CreateSDPPacketTimeAttribute);
            RegisterAttribute(typeof(QualityAttribute), "quality", false, true, CreateSDPQualityAttribute);
            RegisterAttribute(typeof(ReceiveOnlyAttribute), "recvonly", true, true, CreateSDPReceiveOnlyAttribute);
            RegisterAttribute(typeof(SdpLanguageAttribute), "sdplang", true, true, CreateSDPSdpLanguageAttribute);
            RegisterAttribute(typeof(SendOnlyAttribute), "sendonly", true, true, CreateSDPSendOnlyAttribute);
            RegisterAttribute(typeof(SendReceiveAttribute), "sendrecv", true, true, CreateSDPSendReceiveAttribute);
            RegisterAttribute(typeof(SetupAttribute), "setup", true, true, CreateSDPSetupAttribute);
            RegisterAttribute(typeof(ToolAttribute), "tool", true, false, CreateSDPToolAttribute);
            RegisterAttribute(typeof(MediaStreamIdSemanticAttribute), "msid-semantic", true, true, CreateSDPMediaStreamIdSemanticAttribute);
            RegisterAttribute(typeof(MediaStreamIdAttribute), "mid", true, true, CreateSDPMediaStreamIdAttribute);
            RegisterAttribute(typeof(BundleOnlyAttribute), "bundle-only", false, true, CreateSDPBundleOnlyAttribute);
            RegisterAttribute(typeof(MutedAttribute), "muted", false, true, CreateSDPMutedAttribute);
            RegisterAttribute(typeof(Ice.CandidateAttribute), "candidate", false, true, CreateSDPCandidateAttribute);
            RegisterAttribute(typeof(Ice.FingerprintAttribute), "fingerprint", true, true, CreateSDPFingerprintAttribute);
            RegisterAttribute(typeof(Ice.LiteAttribute), "ice-lite", true, false, CreateSDPIceLiteAttribute);
            RegisterAttribute(typeof(Ice.MismatchAttribute), "ice-mismatch", true, false, CreateSDPIceMismatchAttribute);
            RegisterAttribute(typeof(Ice.OptionsAttribute), "ice-options", true, true, CreateSDPIceOptionsAttribute);
            RegisterAttribute(typeof(Ice.PasswordAttribute), "ice-pwd", true, true, CreateSDPIcePasswordAttribute);
            RegisterAttribute(typeof(Ice.UfragAttribute), "ice-ufrag", true, true, CreateSDPIceUfragAttribute);
            RegisterAttribute(typeof(Ice.RemoteCandidatesAttribute), "remote-candidates", false, true, CreateSDPRemoteCandidatesAttribute);
            RegisterAttribute(typeof(Rtp.MapAttribute), "rtpmap", false, true, CreateSDPRtpMapAttribute);
            RegisterAttribute(typeof(Rtp.SsrcAttribute), "ssrc", false, true, CreateSDPSSRCAttribute);
            RegisterAttribute(typeof(Rtp.SsrcGroupAttribute), "ssrc-group", false, true, CreateSDPSSRCGroupAttribute);
            RegisterAttribute(typeof(Rtp.ExtMapAttribute), "extmap", true, true, CreateSDPExtMapAttribute);
            RegisterAttribute(typeof(Rtp.RidAttribute), "rid", false, true, CreateSDPRidAttribute);
            RegisterAttribute(typeof(Rtp.SimulcastAttribute), "simulcast", false, true, CreateSDPSimulcastAttribute);
            RegisterAttribute(typeof(Rtcp.Attribute), "rtcp", false, true, CreateSDPRtcpAttribute);
            RegisterAttribute(typeof(Rtcp.FeedbackAttribute), "rtcp-fb", false, true, CreateSDPRtcpFeedbackAttribute);
            RegisterAttribute(typeof(Rtcp.MuxAttribute), "rtcp-mux", false, true, CreateSDPRtcpMuxAttribute);
            RegisterAttribute(typeof(Sctp.PortAttribute), "sctp-port", false, true, CreateSDPSctpPortAttribute);
            RegisterAttribute(typeof(Sctp.MapAttribute), "sctpmap", false, true, CreateSDPSctpMapAttribute);
            RegisterAttribute(typeof(Sctp.MaxMessageSizeAttribute), "max-message-size", false, true, CreateSDPSctpMaxMessageSizeAttribute);
        }

        /// <summary>
        /// Each CreateSDP...Attribute helper adapts one class's FromAttributeValue(string) to the
        /// Func&lt;AttributeCreationArgs, Attribute&gt; shape the registry stores, passing on the
        /// trimmed value, which is null when the line had no colon.
        /// </summary>
        private static Attribute CreateSDPGroupAttribute(AttributeCreationArgs e) {
            return GroupAttribute.FromAttributeValue(e.Value);
        }

        private static Attribute CreateSDPCategoryAttribute(AttributeCreationArgs e) {
            return CategoryAttribute.FromAttributeValue(e.Value);
        }

        private static Attribute CreateSDPCharacterSetAttribute(AttributeCreationArgs e) {
            return CharacterSetAttribute.FromAttributeValue(e.Value);
        }

        private static Attribute CreateSDPConferenceTypeAttribute(AttributeCreationArgs e) {
            return ConferenceTypeAttribute.FromAttributeValue(e.Value);
        }

        private static Attribute CreateSDPContentAttribute(AttributeCreationArgs e) {
            return ContentAttribute.FromAttributeValue(e.Value);
        }

        private static Attribute CreateSDPCryptoAttribute(AttributeCreationArgs e) {
            return CryptoAttribute.FromAttributeValue(e.Value);
        }

        private static Attribute CreateSDPFormatParametersAttribute(AttributeCreationArgs e) {
            return FormatParametersAttribute.FromAttributeValue(e.Value);
        }

        private static Attribute CreateSDPFrameRateAttribute(AttributeCreationArgs e) {
            return FrameRateAttribute.FromAttributeValue(e.Value);
        }

        private static Attribute CreateSDPInactiveAttribute(AttributeCreationArgs e) {
            return InactiveAttribute.FromAttributeValue(e.Value);
        }

        private static Attribute CreateSDPKeywordsAttribute(AttributeCreationArgs e) {
            return KeywordsAttribute.FromAttributeValue(e.Value);
        }

        private static Attribute CreateSDPLanguageAttribute(AttributeCreationArgs e) {
            return LanguageAttribute.FromAttributeValue(e.Value);
        }

        private static Attribute CreateSDPMaxPacketTimeAttribute(AttributeCreationArgs e) {
            return MaxPacketTimeAttribute.FromAttributeValue(e.Value);
        }

        private static Attribute CreateSDPOrientationAttribute(AttributeCreationArgs e) {
            return OrientationAttribute.FromAttributeValue(e.Value);
        }

        private static Attribute CreateSDPPacketTimeAttribute(AttributeCreationArgs e) {
            return PacketTimeAttribute.FromAttributeValue(e.Value);
        }

        private static Attribute CreateSDPQualityAttribute(AttributeCreationArgs e) {
            return QualityAttribute.FromAttributeValue(e.Value);
        }

        private static Attribute CreateSDPReceiveOnlyAttribute(AttributeCreationArgs e) {
            return ReceiveOnlyAttribute.FromAttributeValue(e.Value);
        }

        private static Attribute CreateSDPSdpLanguageAttribute(AttributeCreationArgs e) {
            return SdpLanguageAttribute.FromAttributeValue(e.Value);
        }

        private static Attribute CreateSDPSendOnlyAttribute(AttributeCreationArgs e) {
            return SendOnlyAttribute.FromAttributeValue(e.Value);
        }

        private static Attribute CreateSDPSendReceiveAttribute(AttributeCreationArgs e) {
            return SendReceiveAttribute.FromAttributeValue(e.Value);
        }

        private static Attribute CreateSDPSetupAttribute(AttributeCreationArgs e) {
            return SetupAttribute.FromAttributeValue(e.Value);
        }

        private static Attribute CreateSDPSSRCAttribute(AttributeCreationArgs e) {
            return Rtp.SsrcAttribute.FromAttributeValue(e.Value);
        }

        private static Attribute CreateSDPSSRCGroupAttribute(AttributeCreationArgs e) {
            return Rtp.SsrcGroupAttribute.FromAttributeValue(e.Value);
        }

        private static Attribute CreateSDPToolAttribute(AttributeCreationArgs e) {
            return ToolAttribute.FromAttributeValue(e.Value);
        }

        private static Attribute CreateSDPMediaStreamIdAttribute(AttributeCreationArgs e) {
            return MediaStreamIdAttribute.FromAttributeValue(e.Value);
        }

        private static Attribute CreateSDPMediaStreamIdSemanticAttribute(AttributeCreationArgs e) {
            return MediaStreamIdSemanticAttribute.FromAttributeValue(e.Value);
        }

        private static Attribute CreateSDPBundleOnlyAttribute(AttributeCreationArgs e) {
            return BundleOnlyAttribute.FromAttributeValue(e.Value);
        }

        private static Attribute CreateSDPCandidateAttribute(AttributeCreationArgs e) {
            return Ice.CandidateAttribute.FromAttributeValue(e.Value);
        }

        private static Attribute CreateSDPFingerprintAttribute(AttributeCreationArgs e) {
            return Ice.FingerprintAttribute.FromAttributeValue(e.Value);
        }

        private static Attribute CreateSDPIceLiteAttribute(AttributeCreationArgs e) {
            return Ice.LiteAttribute.FromAttributeValue(e.Value);
        }

        private static Attribute CreateSDPIceMismatchAttribute(AttributeCreationArgs e) {
            return Ice.MismatchAttribute.FromAttributeValue(e.Value);
        }

        private static Attribute CreateSDPIceOptionsAttribute(AttributeCreationArgs e) {
            return Ice.OptionsAttribute.FromAttributeValue(e.Value);
        }

        private static Attribute CreateSDPIcePasswordAttribute(AttributeCreationArgs e) {
            return Ice.PasswordAttribute.FromAttributeValue(e.Value);
        }

        private static Attribute CreateSDPIceUfragAttribute(AttributeCreationArgs e) {
            return Ice.UfragAttribute.FromAttributeValue(e.Value);
        }

        private static Attribute CreateSDPRemoteCandidatesAttribute(AttributeCreationArgs e) {
            return Ice.RemoteCandidatesAttribute.FromAttributeValue(e.Value);
        }

        private static Attribute CreateSDPRtpMapAttribute(AttributeCreationArgs e) {
            return Rtp.MapAttribute.FromAttributeValue(e.Value);
        }

        private static Attribute CreateSDPExtMapAttribute(AttributeCreationArgs e) {
            return Rtp.ExtMapAttribute.FromAttributeValue(e.Value);
        }

        private static Attribute CreateSDPRidAttribute(AttributeCreationArgs e) {
            return Rtp.RidAttribute.FromAttributeValue(e.Value);
        }

        private static Attribute CreateSDPSimulcastAttribute(AttributeCreationArgs e) {
            return Rtp.SimulcastAttribute.FromAttributeValue(e.Value);
        }

        private static Attribute CreateSDPRtcpAttribute(AttributeCreationArgs e) {
            return Rtcp.Attribute.FromAttributeValue(e.Value);
        }

        private static Attribute CreateSDPRtcpFeedbackAttribute(AttributeCreationArgs e) {
            return Rtcp.FeedbackAttribute.FromAttributeValue(e.Value);
        }

        private static Attribute CreateSDPRtcpMuxAttribute(AttributeCreationArgs e) {
            return Rtcp.MuxAttribute.FromAttributeValue(e.Value);
        }

        private static Attribute CreateSDPSctpMaxMessageSizeAttribute(AttributeCreationArgs e) {
            return Sctp.MaxMessageSizeAttribute.FromAttributeValue(e.Value);
        }

        private static Attribute CreateSDPSctpPortAttribute(AttributeCreationArgs e) {
            return Sctp.PortAttribute.FromAttributeValue(e.Value);
        }

        private static Attribute CreateSDPSctpMapAttribute(AttributeCreationArgs e) {
            return Sctp.MapAttribute.FromAttributeValue(e.Value);
        }

        private static Attribute CreateSDPMutedAttribute(AttributeCreationArgs e) {
            return MutedAttribute.FromAttributeValue(e.Value);
        }

        /// <summary>
        /// Uses the indexer rather than Add, so registering the same type again replaces its entry
        /// instead of throwing. The SDP name is not a key, so CreateAttribute relies on names being
        /// distinct across entries, which holds for the 44 registrations in the static constructor.
        /// </summary>
        private static void RegisterAttribute(Type type, string name, bool sessionLevel, bool mediaLevel, Func<AttributeCreationArgs, Attribute> creationDelegate) {
            lock (RegisteredAttributesLock) {
                RegisteredAttributes[type.FullName] = new AttributeRegistration(name, sessionLevel, mediaLevel, creationDelegate);
            }
        }

        /// <summary>
        /// Returns false if the type had no entry; once removed, lines with its name parse as
        /// UnknownAttribute and GetTypeName falls back to the type's base classes.
        /// </summary>
        private static bool UnregisterAttribute(Type type) {
            lock (RegisteredAttributesLock) {
                return RegisteredAttributes.Remove(type.FullName);
            }
        }

        /// <summary>
        /// Key under which AttributeCollection files this attribute; it is publicly settable, but
        /// changing it while the attribute sits in a collection leaves it in the old bucket, where
        /// Remove(Attribute) will no longer look.
        /// </summary>
        public AttributeType AttributeType { get; set; }
        /// <summary>
        /// The subclasses in this document all set AttributeCategory.Normal.
        /// </summary>
        public AttributeCategory MultiplexingCategory { get; protected set; }

        /// <summary>
        /// Returns the SDP name written after "a=". If the exact type is not registered it recurses
        /// up BaseType, so a subclass of a registered attribute serializes under its parent's name;
        /// it returns null after reaching object. The lock is released before recursing.
        /// </summary>
        public static string GetTypeName(Type type) {
            lock (RegisteredAttributesLock) {
                AttributeRegistration registration = null;
                if (RegisteredAttributes.TryGetValue(type.FullName, out registration)) {
                    return registration.Name;
                }
            }
            Type baseType = type.BaseType;
            if (baseType != null) {
                return GetTypeName(baseType);
            }
            return null;
        }

        /// <summary>
        /// True if this type may appear at session level. UnknownAttribute counts as allowed at
        /// both levels, so an unrecognized name passes the check anywhere. Unlike GetTypeName, only
        /// the exact type is looked up, so a subclass of a registered attribute gets false.
        /// </summary>
        public static bool IsSessionLevel(Type type) {
            if (type.FullName == UnknownAttributeTypeName) {
                return true;
            }
            lock (RegisteredAttributesLock) {
                AttributeRegistration registration = null;
                if (RegisteredAttributes.TryGetValue(type.FullName, out registration)) {
                    return registration.SessionLevel;
                }
            }
            return false;
        }

        /// <summary>
        /// Media-level counterpart of IsSessionLevel with the same rules: true for
        /// UnknownAttribute, exact-type lookup only, false for anything unregistered.
        /// </summary>
        public static bool IsMediaLevel(Type type) {
            if (type.FullName == UnknownAttributeTypeName) {
                return true;
            }
            lock (RegisteredAttributesLock) {
                AttributeRegistration registration = null;
                if (RegisteredAttributes.TryGetValue(type.FullName, out registration)) {
                    return registration.MediaLevel;
                }
            }
            return false;
        }

        /// <summary>
        /// Scans every entry comparing Name with ordinal, case-sensitive equality, so "SendRecv"
        /// does not match "sendrecv" and becomes an UnknownAttribute. The name is used as given,
        /// while the value is trimmed by AttributeCreationArgs.
        /// </summary>
        public static Attribute CreateAttribute(string name, string value) {
            lock (RegisteredAttributesLock) {
                foreach (string key in RegisteredAttributes.Keys) {
                    var registration = RegisteredAttributes[key];
                    if (registration.Name == name) {
                        // The factory runs while the lock is held; an exception from a
                        // FromAttributeValue, such as CategoryAttribute rejecting the null value
                        // of a bare "a=cat", leaves the lock through the lock statement and
                        // reaches the caller.
                        return registration.CreationDelegate(new AttributeCreationArgs(value));
                    }
                }
            }
            // No registration matched: the name and the value as passed, not trimmed, go into an
            // UnknownAttribute, whose Name ToString writes back out.
            return new UnknownAttribute(name, value);
        }

        /// <summary>
        /// Text after the colon, or null for flag attributes such as BundleOnlyAttribute, in which
        /// case ToString writes no colon.
        /// </summary>
        protected abstract string GetAttributeValue();

        /// <summary>
        /// A CategoryAttribute with Category "x" renders as "a=cat:x"; a BundleOnlyAttribute
        /// renders as "a=bundle-only".
        /// </summary>
        public override string ToString() {
            StringBuilder sdp = new StringBuilder();

            sdp.Append("a=");

            Type type = GetType();
            // UnknownAttribute has no registry entry, so its stored name is used instead of
            // GetTypeName.
            if (type.FullName == UnknownAttributeTypeName) {
                sdp.Append(((UnknownAttribute)this).Name);
            } else {
                sdp.Append(GetTypeName(type));
            }

            string value = GetAttributeValue();
            if (value != null) {
                sdp.Append(":");
                sdp.Append(value);
            }

            return sdp.ToString();
        }

        /// <summary>
        /// The first two characters are dropped without checking that they are "a="; a string
        /// shorter than two characters makes Substring throw ArgumentOutOfRangeException.
        /// </summary>
        public static Attribute Parse(string s) {
            s = s.Substring(2);

            string name, value;
            // Splits at the first colon only, so the value may contain colons:
            // "a=fingerprint:sha-256 AB:CD" gives name "fingerprint" and value "sha-256 AB:CD";
            // "a=rtcp-mux" has no colon and gives a null value; "a=x:" gives an empty, non-null
            // value.
            int ci = s.IndexOf(":");
            if (ci == -1) {
                name = s;
                value = null;
            } else {
                name = s.Substring(0, ci);
                value = s.Substring(ci + 1);
            }

            return Attribute.CreateAttribute(name, value);
        }
    }


    /// <summary>
    /// Maps the string form of each AttributeType to a list of attributes in insertion order. A key
    /// whose list would become empty is removed, so a present key always has at least one
    /// attribute.
    /// </summary>
    class AttributeCollection {

        #region Fields

        private Dictionary<string, List<Attribute>> _Attributes = new Dictionary<string, List<Attribute>>();

        #endregion

        #region Constructors

        public AttributeCollection() {
        }

        #endregion

        #region Methods

        /// <summary>
        /// Creates the list on first use of a type; duplicates are allowed, including the same
        /// instance added twice.
        /// </summary>
        public void AddAttribute(Attribute attribute) {
            var key = attribute.AttributeType.ToString();

            List<Attribute> attributes = null;
            if (!_Attributes.TryGetValue(key, out attributes)) {
                attributes = new List<Attribute>();
                attributes.Add(attribute);
                _Attributes.Add(key, attributes);
            } else {
                attributes.Add(attribute);
            }
        }

        /// <summary>
        /// Drops every attribute of that type at once; returns false when none were present.
        /// </summary>
        public bool Remove(AttributeType attributeType) {
            return _Attributes.Remove(attributeType.ToString());
        }

        /// <summary>
        /// List.Remove takes out only the first element equal to the argument by Equals. An emptied
        /// list is dropped so TryGetAttributes then reports false instead of returning an empty
        /// array.
        /// </summary>
        public bool Remove(Attribute attribute) {
            var removed = false;
            List<Attribute> attributes = null;
            if (_Attributes.TryGetValue(attribute.AttributeType.ToString(), out attributes) && attributes != null) {
                removed = attributes.Remove(attribute);

                if (attributes.Count == 0) {
                    _Attributes.Remove(attribute.AttributeType.ToString());
                }
            }

            return removed;
        }

        /// <summary>
        /// Leaves exactly one attribute for this type and discards any earlier ones; it works
        /// whether or not the type was present, because Dictionary.Remove returns false rather than
        /// throwing.
        /// </summary>
        public void ReplaceAttribute(Attribute attribute) {
            var type = attribute.AttributeType;

            _Attributes.Remove(type.ToString());
            var attributes = new List<Attribute>();
            attributes.Add(attribute);
            _Attributes.Add(type.ToString(), attributes);
        }

        /// <summary>
        /// Returns the earliest-added attribute of the type still present; a missing type or an
        /// empty array gives false and null.
        /// </summary>
        public bool TryGetAttribute(AttributeType type, out Attribute attribute) {
            Attribute[] attributes = null;
            if (TryGetAttributes(type, out attributes)) {
                if (attributes.Length > 0) {
                    attribute = attributes[0];
                    return true;
                } else {
                    attribute = null;
                    return false;
                }
            } else {
                attribute = null;
                return false;
            }
        }

        /// <summary>
        /// Copies the list into a new array, so changes to the returned array do not affect the
        /// collection, though the attribute objects are shared. On a miss the out value is an empty
        /// array, not null.
        /// </summary>
        public bool TryGetAttributes(AttributeType type, out Attribute[] attributes) {
            List<Attribute> list = null;
            if (_Attributes.TryGetValue(type.ToString(), out list)) {
                var count = list.Count;
                attributes = new Attribute[count];
                for (var i = 0; i < count; i++) {
                    attributes[i] = list[i];
                }
                return true;
            } else {
                attributes = new Attribute[0];
                return false;
            }
        }

        /// <summary>
        /// Attributes of one type stay together in insertion order; the order of the type groups
        /// follows Dictionary enumeration, which is not guaranteed.
        /// </summary>
        public Attribute[] ToArray() {
            var attributes = new List<Attribute>();
            foreach (var list in _Attributes.Values) {
                attributes.AddRange(list);
            }
            return attributes.ToArray();
        }

        #endregion

    }


    /// <summary>
    /// Carries the value to a registry factory. Trimming strips surrounding whitespace, so
    /// "a=ptime: 20 " yields "20", while null from a line with no colon passes through unchanged.
    /// </summary>
    class AttributeCreationArgs {

        #region Properties

        public string Value { get; private set; }

        #endregion

        #region Constructors

        public AttributeCreationArgs(string value) {
            if (value != null) {
                value = value.Trim();
            }
            this.Value = value;
        }

        #endregion

    }


    /// <summary>
    /// Registry record for one attribute class: its SDP name, the levels it may appear at, and the
    /// factory CreateAttribute invokes.
    /// </summary>
    class AttributeRegistration {

        #region Properties

        public string Name { get; set; }
        public bool SessionLevel { get; set; }
        public bool MediaLevel { get; set; }
        public Func<AttributeCreationArgs, Attribute> CreationDelegate { get; set; }

        #endregion

        #region Constructors

        public AttributeRegistration(string name, bool sessionLevel, bool mediaLevel, Func<AttributeCreationArgs, Attribute> creationDelegate) {
            this.Name = name;
            this.SessionLevel = sessionLevel;
            this.MediaLevel = mediaLevel;
            this.CreationDelegate = creationDelegate;
        }

        #endregion

    }

}
