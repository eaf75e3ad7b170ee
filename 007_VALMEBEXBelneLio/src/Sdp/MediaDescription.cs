/*
 * Models one media section of an SDP body: the media line, an optional title, connection data,
 * bandwidths, an encryption key and an ordered attribute collection, with parsing from text and
 * serialization back to it. RTCP feedback and format-parameter attributes are not kept in the main
 * collection; they are attached to the RTP map attribute whose payload type they name, and those
 * that arrive before their map wait in a side list until it is added. Parse, AddMediaAttribute,
 * ToString and MediaAttributes all rely on that linking, so feedback and fmtp lines are written
 * right after their owning rtpmap. Most other members look up a single attribute type in the
 * collection, and a set of internal static helpers do the same lookups on any collection, so
 * session-level code can reuse them.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace VALMEBEX.BelneLio.Sdp
{
    /// <summary>
    /// Holds the state of one "m=" section; the media line is required at construction and the
    /// other parts are filled by Parse or by the add and set members.
    /// </summary>
    public class MediaDescription
    {
        /// <summary>
        /// Set only by the constructor, which rejects null, so it is non-null for instances built
        /// through it.
        /// </summary>
        public Media Media { get; private set; }

        /// <summary>
        /// Each of these flags compares the media line's type with one MediaType value through
        /// IsMediaType.
        /// </summary>
        public bool IsAudio { get { return IsMediaType(MediaType.Audio); } }

        public bool IsVideo { get { return IsMediaType(MediaType.Video); } }

        public bool IsApplication { get { return IsMediaType(MediaType.Application); } }

        public bool IsText { get { return IsMediaType(MediaType.Text); } }

        public bool IsMessage { get { return IsMediaType(MediaType.Message); } }

        /// <summary>
        /// Reads Media into a local once, then checks it for null before comparing the type string
        /// with ==, which is an ordinal comparison, so case must match exactly.
        /// </summary>
        private bool IsMediaType(string mediaType)
        {
            var m = Media;
            return m != null && m.MediaType == mediaType;
        }

        public string MediaTitle { get; set; }

        public ConnectionData ConnectionData { get; set; }

        /// <summary>
        /// Returns a new array on every read, so callers who change the array do not change the
        /// stored list; use AddBandwidth and RemoveBandwidth for that.
        /// </summary>
        public Bandwidth[] Bandwidths { get { return _Bandwidths.ToArray(); } }
        /// <summary>
        /// Kept in insertion order, which is the order ToString writes the "b=" lines.
        /// </summary>
        private List<Bandwidth> _Bandwidths = new List<Bandwidth>();

        public EncryptionKey EncryptionKey { get; set; }

        /// <summary>
        /// Rebuilds a flat view on each read: each stored attribute in collection order, and right
        /// after each rtpmap its related RTCP feedback attributes and then its format parameters.
        /// Attributes still waiting in the orphan list are not part of this view.
        /// </summary>
        public Attribute[] MediaAttributes
        {
            get
            {
                var list = new List<Attribute>();
                var attrs = _MediaAttributes.ToArray();

                foreach (var attr in attrs)
                {
                    list.Add(attr);

                    // Feedback and fmtp attributes live only on their rtpmap, so they have to be
                    // pulled back in here to appear in the flat list.
                    if (attr.AttributeType == AttributeType.RtpMapAttribute)
                    {
                        var rm = (VALMEBEX.BelneLio.Sdp.Rtp.MapAttribute)attr;
                        var feedbackAttributes = rm.RelatedRtcpFeedbackAttributes;
                        if (feedbackAttributes != null)
                        {
                            foreach (var feedbackAttribute in feedbackAttributes)
                            {
                                list.Add(feedbackAttribute);
                            }
                        }

                        var formatParametersAttribute = rm.RelatedFormatParametersAttribute;
                        if (formatParametersAttribute != null)
                        {
                            list.Add(formatParametersAttribute);
                        }
                    }
                }

                return list.ToArray();
            }
        }
        /// <summary>
        /// Holds every attribute except RTCP feedback and format parameters, which
        /// AddMediaAttribute routes to rtpmaps or to the orphan list instead.
        /// </summary>
        private AttributeCollection _MediaAttributes = new AttributeCollection();
        /// <summary>
        /// Feedback and fmtp attributes whose rtpmap has not been added yet, plus generic feedback
        /// (payload type -1) so that rtpmaps added later also receive it; drained in
        /// AddMediaAttribute when a matching rtpmap arrives.
        /// </summary>
        private List<Attribute> _OrphanedAttributes = new List<Attribute>();

        /// <summary>
        /// The only constructor; a null media line throws a plain Exception rather than an
        /// ArgumentNullException.
        /// </summary>
        public MediaDescription(Media media)
        {
            if (media == null) { throw new Exception("media cannot be null."); }

            Media = media;
        }

        public void AddBandwidth(Bandwidth bandwidth)
        {
            _Bandwidths.Add(bandwidth);
        }

        public bool RemoveBandwidth(Bandwidth bandwidth)
        {
            return _Bandwidths.Remove(bandwidth);
        }

        /// <summary>
        /// True when at least one bundle-only attribute is stored; only its presence is checked,
        /// not its value.
        /// </summary>
        public bool BundleOnly { get { return GetBundleOnlyAttributeFromCollection(_MediaAttributes) != null; } }

        /// <summary>
        /// Validates the attribute's registration level, then either links a feedback or fmtp
        /// attribute to the matching rtpmaps or stores any other attribute in the collection; when
        /// the new attribute is an rtpmap, it also adopts pending feedback and fmtp attributes that
        /// carry its payload type.
        /// </summary>
        public void AddMediaAttribute(Attribute attribute)
        {
            var type = attribute.GetType();
            var mediaLevel = Attribute.IsMediaLevel(type);
            var sessionLevel = Attribute.IsSessionLevel(type);

            // An attribute registered for neither level throws, and one registered only at session
            // level throws; types registered at media level pass whether or not they are also
            // allowed at session level.
            if (mediaLevel == false && sessionLevel == false) { throw new Exception("Attribute is not registered."); }
            else if (mediaLevel == false && sessionLevel) { throw new Exception("Attribute is session-only."); }

            // Feedback and fmtp attributes are never put into _MediaAttributes; they reach output
            // only through the rtpmap they are linked to.
            if (attribute.AttributeType == AttributeType.RtcpFeedbackAttribute ||
                attribute.AttributeType == AttributeType.FormatParametersAttribute)
            {
                var payloadType = -1;
                VALMEBEX.BelneLio.Sdp.Rtcp.FeedbackAttribute rtcpFeedbackAttribute = null;
                FormatParametersAttribute formatParametersAttribute = null;

                if (attribute.AttributeType == AttributeType.RtcpFeedbackAttribute)
                {
                    rtcpFeedbackAttribute = (VALMEBEX.BelneLio.Sdp.Rtcp.FeedbackAttribute)attribute;
                    payloadType = rtcpFeedbackAttribute.PayloadType;
                }
                else
                {
                    formatParametersAttribute = (FormatParametersAttribute)attribute;
                    payloadType = formatParametersAttribute.Format;
                }

                // Set true only when an attribute with a specific payload type finds a matching
                // rtpmap; while it stays false the attribute is kept in the orphan list for
                // rtpmaps that come later.
                var orphaned = false;

                // A payload type of -1 indicates that the feedback is generic, and applies to all payload types.
                if (payloadType >= -1)
                {
                    foreach (var rtpMap in GetRtpMapAttributes())
                    {
                        // Generic feedback (-1) matches every rtpmap, while an fmtp attribute
                        // matches only an rtpmap with equal payload type. Example: with rtpmaps 96
                        // and 97 present, feedback for 96 attaches to 96 only and sets the flag;
                        // generic feedback attaches to both but leaves the flag false, because -1
                        // > -1 is false.
                        if ((payloadType == -1 && rtcpFeedbackAttribute != null) || payloadType == rtpMap.PayloadType)
                        {
                            // The flag keeps the value from the last matching rtpmap, so for a
                            // specific payload type it ends true once any match is found.
                            orphaned = payloadType > -1;
                            if (rtcpFeedbackAttribute != null)
                            {
                                rtpMap.AddRelatedRtcpFeedbackAttribute(rtcpFeedbackAttribute);
                            }
                            if (formatParametersAttribute != null)
                            {
                                rtpMap.RelatedFormatParametersAttribute = formatParametersAttribute;
                            }
                        }
                    }
                }

                // Unmatched specific attributes and all generic feedback land here; a specific
                // attribute is taken out again when its rtpmap is added.
                if (!orphaned)
                {
                    _OrphanedAttributes.Add(attribute);
                }
            }
            else
            {
                // Every attribute other than feedback and fmtp, rtpmaps included, is stored here
                // before the rtpmap step below runs.
                _MediaAttributes.AddAttribute(attribute);
            }

            // Runs after storing, so a newly added rtpmap collects attributes that arrived before
            // it. Example: fmtp for 111 added first sits in the orphan list; adding rtpmap 111
            // links it and removes it from the list.
            if (attribute.AttributeType == AttributeType.RtpMapAttribute)
            {
                var rtpMap = (VALMEBEX.BelneLio.Sdp.Rtp.MapAttribute)attribute;
                var payloadType = rtpMap.PayloadType;
                // Iterates a snapshot array because matching entries are removed from the list
                // inside the loop.
                var attributes = _OrphanedAttributes.ToArray();

                // Matching specific feedback and fmtp are removed from the list, while generic
                // feedback is linked but left in place so each later rtpmap also gets it.
                foreach (var orphanAttribute in attributes)
                {
                    if (orphanAttribute.AttributeType == AttributeType.RtcpFeedbackAttribute)
                    {
                        var rtcpFeedbackAttribute = (VALMEBEX.BelneLio.Sdp.Rtcp.FeedbackAttribute)orphanAttribute;
                        if (rtcpFeedbackAttribute.PayloadType == payloadType)
                        {
                            rtpMap.AddRelatedRtcpFeedbackAttribute(rtcpFeedbackAttribute);
                            _OrphanedAttributes.Remove(orphanAttribute);
                        }
                        else if (rtcpFeedbackAttribute.PayloadType == -1)
                        {
                            rtpMap.AddRelatedRtcpFeedbackAttribute(rtcpFeedbackAttribute);
                        }
                    }
                    else if (orphanAttribute.AttributeType == AttributeType.FormatParametersAttribute)
                    {
                        var formatParametersAttribute = (FormatParametersAttribute)orphanAttribute;
                        // Only one fmtp is linked per rtpmap; if more than one pending fmtp
                        // carries this payload type, the last one in list order wins.
                        if (formatParametersAttribute.Format == payloadType)
                        {
                            rtpMap.RelatedFormatParametersAttribute = formatParametersAttribute;
                            _OrphanedAttributes.Remove(orphanAttribute);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Routes through AddMediaAttribute, so the same level checks and rtpmap linking apply.
        /// </summary>
        public void InsertMediaAttribute(Attribute attribute, int index)
        {
            AddMediaAttribute(attribute);
        }

        /// <summary>
        /// Feedback and fmtp attributes are removed from the rtpmap they are linked to, and
        /// anything else from the collection. Returns true on the first removal and false when
        /// nothing matched.
        /// </summary>
        public bool RemoveMediaAttribute(Attribute attribute)
        {
            var type = attribute.AttributeType;
            if (type == AttributeType.FormatParametersAttribute)
            {
                var fmtpA = (FormatParametersAttribute)attribute;
                foreach (var rtpMap in GetRtpMapAttributes())
                {
                    if (rtpMap.RelatedFormatParametersAttribute != null)
                    {
                        // Matches by format number, not by reference, so any fmtp with the same
                        // payload type as the argument unlinks the rtpmap's fmtp.
                        var removed = rtpMap.RelatedFormatParametersAttribute.Format == fmtpA.Format;
                        if (removed)
                        {
                            rtpMap.RelatedFormatParametersAttribute = null;
                            return removed;
                        }
                    }
                }
            }
            else if (type == AttributeType.RtcpFeedbackAttribute)
            {
                var rtcpFeedbackAttribute = (VALMEBEX.BelneLio.Sdp.Rtcp.FeedbackAttribute)attribute;
                foreach (var rtpMap in GetRtpMapAttributes())
                {
                    if (rtpMap.RelatedRtcpFeedbackAttributes != null)
                    {
                        // Stops after the first rtpmap that reports a removal, so a generic
                        // feedback linked to several rtpmaps is detached from only one of them per
                        // call.
                        var removed = rtpMap.RemoveRelatedRtcpFeedbackAttribute(rtcpFeedbackAttribute);
                        if (removed)
                        {
                            return removed;
                        }
                    }
                }
            }
            else
            {
                // Covers rtpmaps and all other stored attributes; this is the path
                // PurgeRtpMapAttribute uses to drop an rtpmap.
                return _MediaAttributes.Remove(attribute);
            }

            // Reached when a feedback or fmtp attribute was not found on any rtpmap.
            return false;
        }

        /// <summary>
        /// Writes lines in the order m=, i=, c=, b=, k=, a=, each ended by CRLF; feedback and then
        /// fmtp lines follow their rtpmap, and pending orphan attributes are not written.
        /// </summary>
        public override string ToString()
        {
            var result = new StringBuilder();
            // Media is assumed non-null here, which the constructor ensures.
            result.Append(Media.ToString() + "\r\n");
            if (MediaTitle != null)
            {
                result.Append("i=" + MediaTitle + "\r\n");
            }
            if (ConnectionData != null)
            {
                result.Append(ConnectionData.ToString() + "\r\n");
            }
            foreach (var bandwidth in Bandwidths)
            {
                result.Append(bandwidth.ToString() + "\r\n");
            }
            if (EncryptionKey != null)
            {
                result.Append(EncryptionKey.ToString() + "\r\n");
            }
            // Takes a snapshot of the collection as an array and walks it in stored order, which
            // becomes the output attribute order.
            var originalAttributes = _MediaAttributes.ToArray();
            foreach (var attribute in originalAttributes)
            {
                result.Append(attribute.ToString() + "\r\n");
                // Feedback lines go before the fmtp line for each rtpmap, the same order the
                // MediaAttributes getter uses.
                if (attribute.AttributeType == AttributeType.RtpMapAttribute)
                {
                    var rtpMap = (VALMEBEX.BelneLio.Sdp.Rtp.MapAttribute)attribute;
                    var relatedAttributes = rtpMap.RelatedRtcpFeedbackAttributes;
                    if (relatedAttributes != null)
                    {
                        foreach (var relatedAttribute in relatedAttributes)
                        {
                            result.Append(relatedAttribute.ToString() + "\r\n");
                        }
                    }
                    var relatedFormatParametersAttribute = rtpMap.RelatedFormatParametersAttribute;
                    if (relatedFormatParametersAttribute != null)
                    {
                        result.Append(relatedFormatParametersAttribute.ToString() + "\r\n");
                    }
                }
            }
            return result.ToString();
        }

        /// <summary>
        /// Builds a description from an SDP media section whose first line is the "m=" line,
        /// linking feedback and fmtp lines to their rtpmaps whichever order they appear in.
        /// </summary>
        public static MediaDescription Parse(string s)
        {
            // Splits the text into lines; the first character of each line decides how it is
            // handled.
            var lines = Utility.SplitAndClean(s);

            // Returns null instead of throwing when the first line is not a media line.
            if (lines[0][0] != 'm') { return null; }

            var md = new MediaDescription(Media.Parse(lines[0]));
            // Lookup tables keyed by payload type as a decimal string, used to join rtpmaps with
            // fmtp and feedback lines that came earlier or later in the text.
            var formatParameters = new Dictionary<string, FormatParametersAttribute>();
            var rtpMaps = new Dictionary<string, VALMEBEX.BelneLio.Sdp.Rtp.MapAttribute>();
            var rtcpFeedbacks = new Dictionary<string, List<VALMEBEX.BelneLio.Sdp.Rtcp.FeedbackAttribute>>();

            for (int l = 1; l < lines.Length; l++)
            {
                var line = lines[l];

                if (line[0] == 'a')
                {
                    var attribute = Attribute.Parse(line);
                    // Feedback and fmtp lines are linked by hand below instead of going through
                    // AddMediaAttribute, so they never enter the orphan list during parsing.
                    if (attribute.AttributeType != AttributeType.RtcpFeedbackAttribute &&
                        attribute.AttributeType != AttributeType.FormatParametersAttribute)
                    {
                        md.AddMediaAttribute(attribute);

                        if (attribute.AttributeType == AttributeType.RtpMapAttribute)
                        {
                            var rtpMap = (VALMEBEX.BelneLio.Sdp.Rtp.MapAttribute)attribute;
                            var payloadType = rtpMap.PayloadType.ToString();
                            // A later rtpmap with the same payload type replaces the earlier one
                            // in this table, so lines after it link to the newer map.
                            rtpMaps[payloadType] = rtpMap;

                            FormatParametersAttribute payloadTypeFormatParameters = null;
                            List<VALMEBEX.BelneLio.Sdp.Rtcp.FeedbackAttribute> payloadTypeRtcpFeedbacks = null;

                            // Handles fmtp and feedback lines that came before this rtpmap in the
                            // text.
                            if (formatParameters.TryGetValue(payloadType, out payloadTypeFormatParameters))
                            {
                                rtpMap.RelatedFormatParametersAttribute = payloadTypeFormatParameters;
                            }
                            // Hands over the full list of feedback seen so far for this payload
                            // type.
                            if (rtcpFeedbacks.TryGetValue(payloadType, out payloadTypeRtcpFeedbacks))
                            {
                                rtpMap.ResetRtcpFeedbackAttributes(payloadTypeRtcpFeedbacks.ToArray());
                            }
                        }
                    }
                    else if (attribute.AttributeType == AttributeType.RtcpFeedbackAttribute)
                    {
                        var feedback = (VALMEBEX.BelneLio.Sdp.Rtcp.FeedbackAttribute)attribute;
                        var payloadType = feedback.PayloadType.ToString();

                        List<VALMEBEX.BelneLio.Sdp.Rtcp.FeedbackAttribute> payloadTypeRtcpFeedbacks = null;
                        // The first feedback for a payload type creates its list; later ones
                        // append to it, and the table entry is written back either way.
                        if (!rtcpFeedbacks.TryGetValue(payloadType, out payloadTypeRtcpFeedbacks))
                        {
                            payloadTypeRtcpFeedbacks = new List<VALMEBEX.BelneLio.Sdp.Rtcp.FeedbackAttribute>();
                        }
                        payloadTypeRtcpFeedbacks.Add(feedback);
                        rtcpFeedbacks[payloadType] = payloadTypeRtcpFeedbacks;

                        // Generic feedback attaches to every rtpmap already parsed; the payload
                        // type string is compared with "-1" because the keys are strings.
                        if (payloadType == "-1")
                        {
                            foreach (var rtpMap in rtpMaps.Keys)
                            {
                                rtpMaps[rtpMap].AddRelatedRtcpFeedbackAttribute(feedback);
                            }
                        }
                        else
                        {
                            VALMEBEX.BelneLio.Sdp.Rtp.MapAttribute rtpMap = null;
                            // When the rtpmap is already known, its feedback is reset to the whole
                            // accumulated list, including this new entry.
                            if (rtpMaps.TryGetValue(payloadType, out rtpMap))
                            {
                                rtpMap.ResetRtcpFeedbackAttributes(payloadTypeRtcpFeedbacks.ToArray());
                            }
                        }
                    }
                    else if (attribute.AttributeType == AttributeType.FormatParametersAttribute)
                    {
                        var formatParametersAttribute = (FormatParametersAttribute)attribute;
                        var payloadType = formatParametersAttribute.Format.ToString();
                        // The last fmtp line for a payload type overwrites earlier ones in the
                        // table.
                        formatParameters[payloadType] = formatParametersAttribute;

                        VALMEBEX.BelneLio.Sdp.Rtp.MapAttribute rtpMap = null;
                        if (rtpMaps.TryGetValue(payloadType, out rtpMap))
                        {
                            rtpMap.RelatedFormatParametersAttribute = formatParametersAttribute;
                        }
                    }
                }

                // Checked after the attribute branch; a line that starts with 'a' matches none of
                // these, and line types not listed here are skipped.
                if (line[0] == 'i')
                {
                    // Drops the two-character "i=" prefix; for example "i=Main feed" gives "Main
                    // feed".
                    md.MediaTitle = line.Substring(2);
                }
                else if (line[0] == 'c')
                {
                    md.ConnectionData = ConnectionData.Parse(line);
                }
                else if (line[0] == 'b')
                {
                    md.AddBandwidth(Bandwidth.Parse(line));
                }
                else if (line[0] == 'k')
                {
                    md.EncryptionKey = EncryptionKey.Parse(line);
                }
            }

            return md;
        }

        #region Multiplexing

        /// <summary>
        /// Returns the stored rtcp-mux attribute, or null when there is none.
        /// </summary>
        internal Attribute GetRtcpMuxAttribute()
        {
            Attribute attribute = null;
            if (_MediaAttributes.TryGetAttribute(AttributeType.RtcpMuxAttribute, out attribute))
            {
                return attribute;
            }
            return null;
        }

        /// <summary>
        /// Presence of an rtcp-mux attribute is the only test.
        /// </summary>
        internal static bool GetRtcpMultiplexingSupportFromCollection(AttributeCollection attributes)
        {
            Attribute attribute = null;
            if (attributes.TryGetAttribute(AttributeType.RtcpMuxAttribute, out attribute))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// True when any group attribute in the collection uses bundling semantics; other group
        /// semantics are ignored.
        /// </summary>
        internal static bool GetBundlingSupportFromCollection(AttributeCollection attributes)
        {
            Attribute[] bundleAttributes = null;
            if (attributes.TryGetAttributes(AttributeType.GroupAttribute, out bundleAttributes))
            {
                foreach (var bundleAttribute in bundleAttributes)
                {
                    if (((GroupAttribute)bundleAttribute).Semantics == GroupSemanticsType.Bundling)
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        #endregion

        #region MediaDescription

        /// <summary>
        /// The getter also reports true when a bundle-only attribute exists, even without rtcp-mux;
        /// the setter looks only at rtcp-mux itself.
        /// </summary>
        public bool RtcpMultiplexingSupported
        {
            get
            {
                // Checks rtcp-mux first and falls back to bundle-only only when it is absent.
                var result = GetRtcpMultiplexingSupportFromCollection(_MediaAttributes);
                if (!result)
                {
                    var bundleOnlyAttribute = GetBundleOnlyAttributeFromCollection(_MediaAttributes);
                    result = bundleOnlyAttribute != null;
                }
                return result;
            }
            // Setting true adds a fresh rtcp-mux attribute only when none is stored; setting false
            // removes it by type; other cases do nothing.
            set
            {
                var alreadySet = GetRtcpMultiplexingSupportFromCollection(_MediaAttributes);
                if (value)
                {
                    if (!alreadySet)
                    {
                        var ber = new VALMEBEX.BelneLio.Sdp.Rtcp.MuxAttribute();
                        AddMediaAttribute(ber);
                    }
                }
                else if (alreadySet)
                {
                    // Uses the by-type overload of Remove on the collection, unlike
                    // RemoveMediaAttribute, which takes an attribute instance.
                    _MediaAttributes.Remove(AttributeType.RtcpMuxAttribute);
                }
            }
        }

        public BelneLio.Sdp.Sctp.MapAttribute SctpMapAttribute
        {
            get
            {
                Attribute attribute = null;
                if (_MediaAttributes.TryGetAttribute(AttributeType.SctpMapAttribute, out attribute))
                {
                    return (VALMEBEX.BelneLio.Sdp.Sctp.MapAttribute)attribute;
                }
                return null;
            }
        }

        public BelneLio.Sdp.Sctp.PortAttribute SctpPortAttribute
        {
            get
            {
                Attribute attribute = null;
                if (_MediaAttributes.TryGetAttribute(AttributeType.SctpPortAttribute, out attribute))
                {
                    return (VALMEBEX.BelneLio.Sdp.Sctp.PortAttribute)attribute;
                }
                return null;
            }
        }

        public BelneLio.Sdp.Sctp.MaxMessageSizeAttribute SctpMaxMessageSizeAttribute
        {
            get
            {
                Attribute attribute = null;
                if (_MediaAttributes.TryGetAttribute(AttributeType.SctpMaxMessageSizeAttribute, out attribute))
                {
                    return (VALMEBEX.BelneLio.Sdp.Sctp.MaxMessageSizeAttribute)attribute;
                }
                return null;
            }
        }

        /// <summary>
        /// Returns Unset when no direction attribute is stored.
        /// </summary>
        public StreamDirection StreamDirection
        {
            get
            {
                return GetStreamDirectionFromCollection(_MediaAttributes);
            }
            set
            {
                // The setter builds a new direction attribute from the value and stores it through
                // ReplaceAttribute, which bypasses the level checks in AddMediaAttribute.
                var directionAttribute = DirectionAttribute.GenerateDirectionAttribute(value);
                _MediaAttributes.ReplaceAttribute(directionAttribute);
            }
        }

        /// <summary>
        /// Muted state is the presence of a muted attribute, not a value inside it.
        /// </summary>
        public bool IsMuted
        {
            get
            {
                return GetIsMutedFromCollection(_MediaAttributes);
            }
            set
            {
                // Setting true stores a new muted attribute through ReplaceAttribute; setting
                // false removes each stored muted attribute.
                if (value)
                {
                    var mutedAttribute = new MutedAttribute(value);
                    _MediaAttributes.ReplaceAttribute(mutedAttribute);
                }
                else
                {
                    // Removal goes through RemoveMediaAttribute, which sends non-feedback,
                    // non-fmtp attributes to the collection's Remove.
                    Attribute[] attributes = null;
                    if (_MediaAttributes.TryGetAttributes(AttributeType.MutedAttribute, out attributes))
                    {
                        foreach (var attribute in attributes)
                        {
                            RemoveMediaAttribute(attribute);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Unlike most helpers here, this one and GetIsMutedFromCollection accept a null collection
        /// and return the default.
        /// </summary>
        internal static StreamDirection GetStreamDirectionFromCollection(AttributeCollection attributes)
        {
            Attribute attribute = null;
            if (attributes != null &&
                attributes.TryGetAttribute(AttributeType.DirectionAttribute, out attribute))
            {
                return ((DirectionAttribute)attribute).StreamDirection;
            }
            return StreamDirection.Unset;
        }

        /// <summary>
        /// True as soon as one muted attribute is found.
        /// </summary>
        internal static bool GetIsMutedFromCollection(AttributeCollection attributes)
        {
            Attribute attribute = null;
            if (attributes != null &&
                attributes.TryGetAttribute(AttributeType.MutedAttribute, out attribute))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Returns an empty array rather than null when there are no candidates.
        /// </summary>
        public Attribute[] GetCandidateAttributes()
        {
            Attribute[] candidates = null;
            if (_MediaAttributes.TryGetAttributes(AttributeType.IceCandidateAttribute, out candidates))
            {
                return candidates;
            }
            return new Attribute[0];
        }

        public Attribute[] GetIceOptionAttributes()
        {
            return GetIceOptionAttributesFromCollection(_MediaAttributes);
        }

        /// <summary>
        /// Returns an empty array when the collection has no ICE options attributes.
        /// </summary>
        internal static Attribute[] GetIceOptionAttributesFromCollection(AttributeCollection attributes)
        {
            Attribute[] iceOptions = null;
            if (attributes.TryGetAttributes(AttributeType.IceOptionsAttribute, out iceOptions))
            {
                return iceOptions;
            }
            return new Attribute[0];
        }

        internal static Attribute[] GetRtpExtMapAttributesFromCollection(AttributeCollection attributes)
        {
            Attribute[] rtpExtMaps = null;
            if (attributes.TryGetAttributes(AttributeType.RtpExtMapAttribute, out rtpExtMaps))
            {
                return rtpExtMaps;
            }
            return new Attribute[0];
        }

        /// <summary>
        /// Returns the first bundle-only attribute, or null when there are none or the returned
        /// array is empty.
        /// </summary>
        internal static Attribute GetBundleOnlyAttributeFromCollection(AttributeCollection attributes)
        {
            Attribute[] bundleOnlyAttributes = null;
            if (attributes.TryGetAttributes(AttributeType.BundleOnlyAttribute, out bundleOnlyAttributes) && bundleOnlyAttributes.Length > 0)
            {
                return bundleOnlyAttributes[0];
            }
            return null;
        }

        /// <summary>
        /// The getter returns null when no RTCP attribute is stored; the setter stores the value
        /// through ReplaceAttribute.
        /// </summary>
        public BelneLio.Sdp.Rtcp.Attribute RtcpAttribute
        {
            get
            {
                Attribute attribute = null;
                if (_MediaAttributes.TryGetAttribute(AttributeType.RtcpAttribute, out attribute))
                {
                    return (BelneLio.Sdp.Rtcp.Attribute)attribute;
                }
                return null;
            }
            set
            {
                // The value is passed as is, with no null check or level check.
                _MediaAttributes.ReplaceAttribute(value);
            }
        }

        public BelneLio.Sdp.Ice.FingerprintAttribute FingerprintAttribute
        {
            get
            {
                return GetFingerprintAttributeFromCollection(_MediaAttributes);
            }
        }

        /// <summary>
        /// Returns null when the collection has no fingerprint attribute.
        /// </summary>
        internal static BelneLio.Sdp.Ice.FingerprintAttribute GetFingerprintAttributeFromCollection(AttributeCollection attributes)
        {
            Attribute attribute = null;
            if (attributes.TryGetAttribute(AttributeType.IceFingerprintAttribute, out attribute))
            {
                return (BelneLio.Sdp.Ice.FingerprintAttribute)attribute;
            }
            return null;
        }

        public bool SupportsIce
        {
            get
            {
                return GetSupportsIceFromCollection(_MediaAttributes);
            }
        }

        /// <summary>
        /// ICE counts as supported only when both the ufrag and the password attribute are present;
        /// either alone gives false.
        /// </summary>
        internal static bool GetSupportsIceFromCollection(AttributeCollection attributes)
        {
            if (GetIceUfragAttributeFromCollection(attributes) != null &&
                GetIcePasswordAttributeFromCollection(attributes) != null)
            {
                return true;
            }
            return false;
        }

        public BelneLio.Sdp.Ice.UfragAttribute IceUfragAttribute
        {
            get
            {
                return GetIceUfragAttributeFromCollection(_MediaAttributes);
            }
        }

        internal static BelneLio.Sdp.Ice.UfragAttribute GetIceUfragAttributeFromCollection(AttributeCollection attributes)
        {
            Attribute attribute = null;
            if (attributes.TryGetAttribute(AttributeType.IceUfragAttribute, out attribute))
            {
                return (BelneLio.Sdp.Ice.UfragAttribute)attribute;
            }
            return null;
        }

        public BelneLio.Sdp.Ice.PasswordAttribute IcePasswordAttribute
        {
            get
            {
                return GetIcePasswordAttributeFromCollection(_MediaAttributes);
            }
        }

        internal static BelneLio.Sdp.Ice.PasswordAttribute GetIcePasswordAttributeFromCollection(AttributeCollection attributes)
        {
            Attribute attribute = null;
            if (attributes.TryGetAttribute(AttributeType.IcePasswordAttribute, out attribute))
            {
                return (BelneLio.Sdp.Ice.PasswordAttribute)attribute;
            }
            return null;
        }

        /// <summary>
        /// Casts each group attribute and returns an empty array when there are none.
        /// </summary>
        internal static GroupAttribute[] GetGroupAttributesFromCollection(AttributeCollection collection)
        {
            Attribute[] attributes = null;
            var groups = new List<GroupAttribute>();
            if (collection.TryGetAttributes(AttributeType.GroupAttribute, out attributes))
            {
                foreach (var attribute in attributes)
                {
                    groups.Add((GroupAttribute)attribute);
                }
            }
            return groups.ToArray();
        }

        public SetupAttribute SetupAttribute
        {
            get
            {
                return GetSetupAttributeFromCollection(_MediaAttributes);
            }
            set
            {
                _MediaAttributes.ReplaceAttribute(value);
            }
        }

        public QualityAttribute QualityAttribute
        {
            get
            {
                return GetQualityAttributeFromCollection(_MediaAttributes);
            }
            set
            {
                _MediaAttributes.ReplaceAttribute(value);
            }
        }

        /// <summary>
        /// The int is cast to byte in an unchecked context, so values outside 0..255 wrap; for
        /// example 300 becomes 44 and -1 becomes 255.
        /// </summary>
        public void UpdateQualityAttributeValue(int quality)
        {
            // Always creates a new attribute and stores it through ReplaceAttribute.
            _MediaAttributes.ReplaceAttribute(new QualityAttribute((byte)quality));
        }

        internal static SetupAttribute GetSetupAttributeFromCollection(AttributeCollection attributes)
        {
            Attribute attribute = null;
            if (attributes.TryGetAttribute(AttributeType.SetupAttribute, out attribute))
            {
                return (SetupAttribute)attribute;
            }
            return null;
        }

        internal static QualityAttribute GetQualityAttributeFromCollection(AttributeCollection attributes)
        {
            Attribute attribute = null;
            if (attributes.TryGetAttribute(AttributeType.QualityAttribute, out attribute))
            {
                return (QualityAttribute)attribute;
            }
            return null;
        }

        public CryptoAttribute[] CryptoAttributes
        {
            get
            {
                return GetCryptoAttributesFromCollection(_MediaAttributes);
            }
        }

        /// <summary>
        /// Returns null, not an empty array, when no crypto attribute is stored, so callers must
        /// check for null.
        /// </summary>
        internal static CryptoAttribute[] GetCryptoAttributesFromCollection(AttributeCollection attributes)
        {
            Attribute[] attributeList = null;
            if (attributes.TryGetAttributes(AttributeType.CryptoAttribute, out attributeList))
            {
                var result = new CryptoAttribute[attributeList.Length];
                int i = 0;
                foreach (var attribute in attributeList)
                {
                    result[i] = (CryptoAttribute)attribute;
                    i++;
                }
                return result;
            }
            // This null return differs from the empty arrays of the candidate and ICE-option
            // getters.
            return null;
        }

        public BelneLio.Sdp.Rtp.MapAttribute GetRtpMapAttribute(int payloadType)
        {
            var rtpMapAttributeIndex = -1;
            return GetRtpMapAttribute(payloadType, out rtpMapAttributeIndex);
        }

        /// <summary>
        /// Linear search over the rtpmaps in stored order; the index is the position among rtpmap
        /// attributes only, not among all media attributes, and -1 when there is no match.
        /// </summary>
        public BelneLio.Sdp.Rtp.MapAttribute GetRtpMapAttribute(int payloadType, out int rtpMapAttributeIndex)
        {
            rtpMapAttributeIndex = -1;
            var rtpMaps = GetRtpMapAttributes();
            BelneLio.Sdp.Rtp.MapAttribute rtpMap = null;
            for (int r = 0; r < rtpMaps.Length; r++)
            {
                rtpMap = rtpMaps[r];
                if (payloadType == rtpMap.PayloadType)
                {
                    rtpMapAttributeIndex = r;
                    return rtpMap;
                }
            }
            return null;
        }

        public BelneLio.Sdp.Rtp.MapAttribute GetRtpMapAttribute(string formatName, int clockRate)
        {
            return GetRtpMapAttribute(formatName, clockRate, null);
        }

        public BelneLio.Sdp.Rtp.MapAttribute GetRtpMapAttribute(string formatName, int clockRate, string formatParameters)
        {
            var rtpMapAttributeIndex = -1;
            return GetRtpMapAttribute(formatName, clockRate, formatParameters, out rtpMapAttributeIndex);
        }

        /// <summary>
        /// All three fields must match exactly with ordinal string equality; a null
        /// formatParameters matches only rtpmaps whose FormatParameters is also null.
        /// </summary>
        public BelneLio.Sdp.Rtp.MapAttribute GetRtpMapAttribute(string formatName, int clockRate, string formatParameters, out int rtpMapAttributeIndex)
        {
            rtpMapAttributeIndex = -1;
            var rtpMaps = GetRtpMapAttributes();
            BelneLio.Sdp.Rtp.MapAttribute rtpMap = null;
            for (int r = 0; r < rtpMaps.Length; r++)
            {
                rtpMap = rtpMaps[r];
                // The first match in stored order wins; GetRtpMapAttributes with the same
                // arguments returns all matches.
                if (rtpMap.FormatName == formatName && rtpMap.ClockRate == clockRate && rtpMap.FormatParameters == formatParameters)
                {
                    rtpMapAttributeIndex = r;
                    return rtpMap;
                }
            }
            return null;
        }

        /// <summary>
        /// Gets the RTP map attributes.
        /// </summary>
        public BelneLio.Sdp.Rtp.MapAttribute[] GetRtpMapAttributes()
        {
            var attributes = new List<BelneLio.Sdp.Rtp.MapAttribute>();
            Attribute[] rtpMaps = null;
            if (_MediaAttributes.TryGetAttributes(AttributeType.RtpMapAttribute, out rtpMaps))
            {
                foreach (var rtpMap in rtpMaps)
                {
                    attributes.Add((BelneLio.Sdp.Rtp.MapAttribute)rtpMap);
                }
            }
            return attributes.ToArray();
        }

        /// <summary>
        /// Lists codecs in the order of the media line's format list; IDs with no rtpmap fall back
        /// to GetIanaMapAttribute, and IDs that do not parse as integers are skipped.
        /// </summary>
        public BelneLio.Sdp.Rtp.MapAttribute[] GetPreferredRtpMapAttributes()
        {
            var media = Media;
            if (media == null)
            {
                return new BelneLio.Sdp.Rtp.MapAttribute[0];
            }
            var rtpMaps = new List<BelneLio.Sdp.Rtp.MapAttribute>();
            var formatDescription = media.FormatDescription;
            if (formatDescription != null)
            {
                // Splits on single spaces, so a double space yields an empty token, which the
                // integer parse rejects.
                var formatIdStrs = formatDescription.Split(' ');
                foreach (var formatIdStr in formatIdStrs)
                {
                    int formatId;
                    if (ParseAssistant.TryParseIntegerValue(formatIdStr, out formatId))
                    {
                        // A stored rtpmap takes priority over the static table entry for the same
                        // payload type.
                        var rtpMapAttribute = GetRtpMapAttribute(formatId) ?? BelneLio.Sdp.Rtp.MapAttribute.GetIanaMapAttribute(formatId);
                        rtpMaps.Add(rtpMapAttribute);
                    }
                }
            }
            return rtpMaps.ToArray();
        }

        /// <summary>
        /// Returns an empty array when no ext-map attribute is stored.
        /// </summary>
        public Attribute[] GetRtpExtMapAttributes()
        {
            Attribute[] rtpExtMapAttributes = null;
            _MediaAttributes.TryGetAttributes(AttributeType.RtpExtMapAttribute, out rtpExtMapAttributes);
            if (rtpExtMapAttributes != null)
            {
                return rtpExtMapAttributes;
            }
            return new Rtp.ExtMapAttribute[0];
        }

        /// <summary>
        /// Discards the indices and returns only the matching rtpmaps.
        /// </summary>
        public BelneLio.Sdp.Rtp.MapAttribute[] GetRtpMapAttributes(string formatName, int clockRate, string formatParameters)
        {
            var rtpMapAttributeIndices = new int[0];
            return GetRtpMapAttributes(formatName, clockRate, formatParameters, out rtpMapAttributeIndices);
        }

        /// <summary>
        /// Collects every rtpmap matching name, clock rate and parameters, with their positions
        /// among the rtpmap attributes; when nothing matches, both results are empty arrays.
        /// </summary>
        public BelneLio.Sdp.Rtp.MapAttribute[] GetRtpMapAttributes(string formatName, int clockRate, string formatParameters, out int[] rtpMapAttributeIndices)
        {
            var rtpMaps = GetRtpMapAttributes();
            BelneLio.Sdp.Rtp.MapAttribute rtpMap = null;
            var rtpMapMatches = new List<BelneLio.Sdp.Rtp.MapAttribute>();
            var rtpMapMatchIndices = new List<int>();
            for (int r = 0; r < rtpMaps.Length; r++)
            {
                rtpMap = rtpMaps[r];
                if (rtpMap.FormatName == formatName && rtpMap.ClockRate == clockRate && rtpMap.FormatParameters == formatParameters)
                {
                    rtpMapMatches.Add(rtpMap);
                    rtpMapMatchIndices.Add(r);
                }
            }
            // With no match, both outputs are fresh empty arrays.
            if (rtpMapMatchIndices.Count == 0)
            {
                rtpMapAttributeIndices = new int[0];
                return new BelneLio.Sdp.Rtp.MapAttribute[0];
            }
            rtpMapAttributeIndices = new int[rtpMapMatchIndices.Count];
            for (int i = 0; i < rtpMapMatchIndices.Count; i++)
            {
                rtpMapAttributeIndices[i] = rtpMapMatchIndices[i];
            }
            return rtpMapMatches.ToArray();
        }

        public PacketTimeAttribute GetPacketTimeAttribute()
        {
            Attribute attribute = null;
            if (_MediaAttributes.TryGetAttribute(AttributeType.PacketTimeAttribute, out attribute))
            {
                return (PacketTimeAttribute)attribute;
            }
            return null;
        }

        /// <summary>
        /// Reads the fmtp linked to the first rtpmap with this payload type, because fmtp
        /// attributes are not stored in the collection itself.
        /// </summary>
        public FormatParametersAttribute GetFormatParametersAttribute(int payloadType)
        {
            Attribute[] attributes = null;
            if (_MediaAttributes.TryGetAttributes(AttributeType.RtpMapAttribute, out attributes))
            {
                if (attributes != null)
                {
                    foreach (var attr in attributes)
                    {
                        var rtpMap = (BelneLio.Sdp.Rtp.MapAttribute)attr;
                        if (rtpMap.PayloadType == payloadType)
                        {
                            return rtpMap.RelatedFormatParametersAttribute;
                        }
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Finds the first rtpmap with this payload type and lets it search its linked feedback by
        /// type and subtype; returns null when no rtpmap matches.
        /// </summary>
        public BelneLio.Sdp.Rtcp.FeedbackAttribute GetRtcpFeedbackAttribute(int payloadType, string type, string subType)
        {
            Attribute[] attributes = null;
            if (_MediaAttributes.TryGetAttributes(AttributeType.RtpMapAttribute, out attributes))
            {
                if (attributes != null)
                {
                    foreach (var attr in attributes)
                    {
                        var rtpMap = (BelneLio.Sdp.Rtp.MapAttribute)attr;
                        if (rtpMap.PayloadType == payloadType)
                        {
                            // The search stops at the first rtpmap with this payload type even if
                            // the feedback is not found on it.
                            return rtpMap.GetRelatedRtcpFeedbackAttribute(payloadType, type, subType);
                        }
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// The NACK and CCM helpers below are fixed type and subtype pairs over
        /// GetRtcpFeedbackAttribute; plain NACK passes a null subtype.
        /// </summary>
        public BelneLio.Sdp.Rtcp.FeedbackAttribute GetNackFeedbackAttribute(int payloadType)
        {
            return GetRtcpFeedbackAttribute(payloadType, Rtcp.FeedbackAttributeType.Nack, null);
        }

        public BelneLio.Sdp.Rtcp.FeedbackAttribute GetNackPliFeedbackAttribute(int payloadType)
        {
            return GetRtcpFeedbackAttribute(payloadType, Rtcp.FeedbackAttributeType.Nack, Rtcp.FeedbackAttributeSubType.Pli);
        }

        public BelneLio.Sdp.Rtcp.FeedbackAttribute GetNackSliFeedbackAttribute(int payloadType)
        {
            return GetRtcpFeedbackAttribute(payloadType, Rtcp.FeedbackAttributeType.Nack, Rtcp.FeedbackAttributeSubType.Sli);
        }

        public BelneLio.Sdp.Rtcp.FeedbackAttribute GetNackRpsiFeedbackAttribute(int payloadType)
        {
            return GetRtcpFeedbackAttribute(payloadType, Rtcp.FeedbackAttributeType.Nack, Rtcp.FeedbackAttributeSubType.Rpsi);
        }

        public BelneLio.Sdp.Rtcp.FeedbackAttribute GetCcmFirFeedbackAttribute(int payloadType)
        {
            return GetRtcpFeedbackAttribute(payloadType, Rtcp.FeedbackAttributeType.Ccm, Rtcp.FeedbackAttributeSubType.Fir);
        }

        public BelneLio.Sdp.Rtcp.FeedbackAttribute GetCcmLrrFeedbackAttribute(int payloadType)
        {
            return GetRtcpFeedbackAttribute(payloadType, Rtcp.FeedbackAttributeType.Ccm, Rtcp.FeedbackAttributeSubType.Lrr);
        }

        public ContentAttribute GetContentAttribute()
        {
            Attribute attribute = null;
            if (_MediaAttributes.TryGetAttribute(AttributeType.ContentAttribute, out attribute))
            {
                return (ContentAttribute)attribute;
            }
            return null;
        }

        public MaxPacketTimeAttribute GetMaxPacketTimeAttribute()
        {
            Attribute attribute = null;
            if (_MediaAttributes.TryGetAttribute(AttributeType.MaxPacketTimeAttribute, out attribute))
            {
                return (MaxPacketTimeAttribute)attribute;
            }
            return null;
        }

        public MediaStreamIdAttribute GetMediaStreamIdentifierAttribute()
        {
            Attribute attribute = null;
            if (_MediaAttributes.TryGetAttribute(AttributeType.MediaStreamIdAttribute, out attribute))
            {
                return (MediaStreamIdAttribute)attribute;
            }
            return null;
        }

        public BelneLio.Sdp.Rtp.SimulcastAttribute GetSimulcastAttribute()
        {
            Attribute attribute = null;
            if (_MediaAttributes.TryGetAttribute(AttributeType.SimulcastAttribute, out attribute))
            {
                return (BelneLio.Sdp.Rtp.SimulcastAttribute)attribute;
            }
            return null;
        }

        /// <summary>
        /// Returns the first rid attribute whose Id equals the argument exactly, or null.
        /// </summary>
        public BelneLio.Sdp.Rtp.RidAttribute GetRidAttribute(string rid)
        {
            Attribute[] attributes = null;
            if (_MediaAttributes.TryGetAttributes(AttributeType.RtpRidAttribute, out attributes))
            {
                foreach (var attribute in attributes)
                {
                    var ridAttribute = (BelneLio.Sdp.Rtp.RidAttribute)attribute;
                    if (ridAttribute.Id == rid)
                    {
                        return ridAttribute;
                    }
                }
            }
            return null;
        }

        public BelneLio.Sdp.Rtp.RidAttribute[] GetRidAttributes()
        {
            var attributes = new List<BelneLio.Sdp.Rtp.RidAttribute>();
            Attribute[] ridAttributes = null;
            if (_MediaAttributes.TryGetAttributes(AttributeType.RtpRidAttribute, out ridAttributes))
            {
                foreach (var ridAttribute in ridAttributes)
                {
                    attributes.Add((BelneLio.Sdp.Rtp.RidAttribute)ridAttribute);
                }
            }

            return attributes.ToArray();
        }

        /// <summary>
        /// Filters by exact, case-sensitive match on the direction string.
        /// </summary>
        public BelneLio.Sdp.Rtp.RidAttribute[] GetRidAttributes(string direction)
        {
            var attributes = new List<BelneLio.Sdp.Rtp.RidAttribute>();
            var ridAttributes = GetRidAttributes();
            foreach (var ridAttribute in ridAttributes)
            {
                if (ridAttribute.Direction == direction)
                {
                    attributes.Add(ridAttribute);
                }
            }
            return attributes.ToArray();
        }

        /// <summary>
        /// Returns an empty array when no ssrc attribute is stored.
        /// </summary>
        public BelneLio.Sdp.Rtp.SsrcAttribute[] GetSsrcAttributes()
        {
            Attribute[] ssrcAttributes = null;
            _MediaAttributes.TryGetAttributes(AttributeType.RtpSsrcAttribute, out ssrcAttributes);
            var attributes = new List<BelneLio.Sdp.Rtp.SsrcAttribute>();
            if (ssrcAttributes != null)
            {
                foreach (var ssrcAttribute in ssrcAttributes)
                {
                    attributes.Add((BelneLio.Sdp.Rtp.SsrcAttribute)ssrcAttribute);
                }
            }
            return attributes.ToArray();
        }

        public BelneLio.Sdp.Rtp.SsrcAttribute[] GetSsrcAttributes(string name)
        {
            var attributes = new List<BelneLio.Sdp.Rtp.SsrcAttribute>();
            var ssrcAttributes = GetSsrcAttributes();
            foreach (var ssrcAttribute in ssrcAttributes)
            {
                if (ssrcAttribute.Name == name)
                {
                    attributes.Add(ssrcAttribute);
                }
            }
            return attributes.ToArray();
        }

        public BelneLio.Sdp.Rtp.SsrcGroupAttribute[] GetSsrcGroupAttributes()
        {
            Attribute[] ssrcAttributes = null;
            _MediaAttributes.TryGetAttributes(AttributeType.RtpSsrcGroupAttribute, out ssrcAttributes);
            var attributes = new List<BelneLio.Sdp.Rtp.SsrcGroupAttribute>();
            if (ssrcAttributes != null)
            {
                foreach (var ssrcAttribute in ssrcAttributes)
                {
                    attributes.Add((BelneLio.Sdp.Rtp.SsrcGroupAttribute)ssrcAttribute);
                }
            }
            return attributes.ToArray();
        }

        /// <summary>
        /// Returns the sources of the first ssrc-group with matching semantics, or null when none
        /// matches.
        /// </summary>
        public long[] GetSsrcGroupSsrcs(string semantics)
        {
            foreach (var ssrcGroupAttribute in GetSsrcGroupAttributes())
            {
                if (ssrcGroupAttribute.Semantics == semantics)
                {
                    return ssrcGroupAttribute.SynchronizationSources;
                }
            }
            return null;
        }

        /// <summary>
        /// Filters all ssrc attributes by synchronization source, keeping stored order.
        /// </summary>
        public BelneLio.Sdp.Rtp.SsrcAttribute[] GetSsrcAttributes(long ssrc)
        {
            var attributes = new List<BelneLio.Sdp.Rtp.SsrcAttribute>();
            foreach (var ssrcAttribute in GetSsrcAttributes())
            {
                if (ssrcAttribute.SynchronizationSource == ssrc)
                {
                    attributes.Add(ssrcAttribute);
                }
            }
            return attributes.ToArray();
        }

        /// <summary>
        /// Returns the first ssrc attribute for this source and name, or null when there is none.
        /// </summary>
        public BelneLio.Sdp.Rtp.SsrcAttribute GetSsrcAttribute(long ssrc, string name)
        {
            var ssrcAttributes = GetSsrcAttributes(ssrc, name);
            for (int i = 0; i < ssrcAttributes.Length; i++)
            {
                return ssrcAttributes[i];
            }
            return null;
        }

        /// <summary>
        /// Narrows the per-source list by exact attribute name.
        /// </summary>
        public BelneLio.Sdp.Rtp.SsrcAttribute[] GetSsrcAttributes(long ssrc, string name)
        {
            var attributes = new List<BelneLio.Sdp.Rtp.SsrcAttribute>();
            foreach (var ssrcAttribute in GetSsrcAttributes(ssrc))
            {
                if (ssrcAttribute.Name == name)
                {
                    attributes.Add(ssrcAttribute);
                }
            }
            return attributes.ToArray();
        }

        /// <summary>
        /// Returns the first attribute whose source, name and value all match exactly, or null.
        /// </summary>
        public BelneLio.Sdp.Rtp.SsrcAttribute GetSsrcAttribute(long ssrc, string name, string value)
        {
            foreach (var ssrcAttribute in GetSsrcAttributes(ssrc, name))
            {
                if (ssrcAttribute.Value == value)
                {
                    return ssrcAttribute;
                }
            }
            return null;
        }

        /// <summary>
        /// Returns null when there is no rtpmap for the payload type, no linked fmtp, or no such
        /// parameter; a parameter missing from the fmtp also yields null.
        /// </summary>
        public string GetFormatParameterValue(int payloadType, string formatParameterName)
        {
            var rtpMap = GetRtpMapAttribute(payloadType);
            if (rtpMap == null)
            {
                return null;
            }
            var formatParameters = rtpMap.RelatedFormatParametersAttribute;
            if (formatParameters == null)
            {
                // Fallback lookup through the rtpmap list; any fmtp it finds is linked to this
                // rtpmap for later calls.
                formatParameters = GetFormatParametersAttribute(payloadType);
                if (formatParameters == null)
                {
                    return null;
                }
                // Links the found fmtp so later reads take the fast path.
                rtpMap.RelatedFormatParametersAttribute = formatParameters;
            }
            string formatParameterValue = null;
            formatParameters.TryGetFormatSpecificParameter(formatParameterName, out formatParameterValue);
            return formatParameterValue;
        }

        /// <summary>
        /// Returns false only when no rtpmap exists for the payload type; otherwise it finds or
        /// creates an fmtp for it and sets the named parameter.
        /// </summary>
        public bool SetFormatParameterValue(int payloadType, string formatParameterName, string formatParameterValue)
        {
            var rtpMapAttributeIndex = -1;
            var rtpMap = GetRtpMapAttribute(payloadType, out rtpMapAttributeIndex);
            if (rtpMap == null)
            {
                return false;
            }
            var formatParameters = rtpMap.RelatedFormatParametersAttribute;
            if (formatParameters == null)
            {
                formatParameters = GetFormatParametersAttribute(payloadType);
                if (formatParameters == null)
                {
                    formatParameters = new FormatParametersAttribute(payloadType);
                    // The new fmtp goes through AddMediaAttribute, which links it to the matching
                    // rtpmap; the next line links it as well.
                    InsertMediaAttribute(formatParameters, rtpMapAttributeIndex + 1);
                }
                rtpMap.RelatedFormatParametersAttribute = formatParameters;
            }
            formatParameters.SetFormatSpecificParameter(formatParameterName, formatParameterValue);
            return true;
        }

        /// <summary>
        /// Passes -1 as a wildcard for clock rate and channel count.
        /// </summary>
        public bool PurgeFormat(string name)
        {
            return PurgeFormat(name, -1);
        }

        public bool PurgeFormat(string name, int clockRate)
        {
            return PurgeFormat(name, clockRate, -1);
        }

        /// <summary>
        /// Purges every rtpmap whose name matches case-insensitively, with -1 acting as "any" for
        /// clock rate and channel count; the channel count is compared as a string with
        /// FormatParameters, so 2 matches "2". Returns true when at least one rtpmap was purged.
        /// </summary>
        public bool PurgeFormat(string name, int clockRate, int channelCount)
        {
            var anyRemovals = false;
            var rtpMaps = GetRtpMapAttributes();
            foreach (var rtpMap in rtpMaps)
            {
                if (rtpMap.FormatName.Equals(name, StringComparison.InvariantCultureIgnoreCase))
                {
                    if (clockRate == -1 || clockRate == rtpMap.ClockRate)
                    {
                        // A channel count other than -1 never matches an rtpmap whose
                        // FormatParameters is null.
                        if (channelCount == -1 || channelCount.ToString() == rtpMap.FormatParameters)
                        {
                            if (PurgeRtpMapAttribute(rtpMap))
                            {
                                anyRemovals = true;
                            }
                        }
                    }
                }
            }
            return anyRemovals;
        }

        /// <summary>
        /// Removes the rtpmap, tries to remove its linked feedback and fmtp, drops its payload type
        /// from the media line's format list, and then purges any rtx rtpmap whose "apt" parameter
        /// points at that payload type.
        /// </summary>
        private bool PurgeRtpMapAttribute(VALMEBEX.BelneLio.Sdp.Rtp.MapAttribute rtpMapAttribute)
        {
            var media = Media;
            if (media == null)
            {
                return false;
            }

            // If the rtpmap is not in the collection, nothing else is touched and false is
            // returned.
            if (RemoveMediaAttribute(rtpMapAttribute) == false)
            {
                return false;
            }

            // The payload type is compared as a string with format-list tokens and with the rtx
            // "apt" value.
            var payload = rtpMapAttribute.PayloadType.ToString();
            var relatedRtcpFeedbackAttributes = rtpMapAttribute.RelatedRtcpFeedbackAttributes;
            if (relatedRtcpFeedbackAttributes != null)
            {
                foreach (var rtcpFeedbackAttribute in relatedRtcpFeedbackAttributes)
                {
                    RemoveMediaAttribute(rtcpFeedbackAttribute);
                }
            }
            var relatedFormatParametersAttribute = rtpMapAttribute.RelatedFormatParametersAttribute;
            if (relatedFormatParametersAttribute != null)
            {
                RemoveMediaAttribute(relatedFormatParametersAttribute);
            }

            // Rebuilds the format list without this payload type; for example "96 97 98" purging
            // 97 gives "96 98".
            var formatDescription = media.FormatDescription;
            if (formatDescription != null)
            {
                var formatIds = new List<string>();
                var formatDescriptionParts = formatDescription.Split(' ');
                foreach (var formatDescriptionPart in formatDescriptionParts)
                {
                    if (formatDescriptionPart != payload)
                    {
                        formatIds.Add(formatDescriptionPart);
                    }
                }
                // Joins with single spaces, so empty tokens from doubled spaces stay in the list.
                media.FormatDescription = string.Join(" ", formatIds.ToArray());
            }

            // Runs after this rtpmap is already removed, so the list read here holds only the
            // remaining rtpmaps.
            var rtpMaps = GetRtpMapAttributes();
            if (rtpMaps != null)
            {
                foreach (var rtpMap in rtpMaps)
                {
                    if (rtpMap.FormatName.Equals("rtx", StringComparison.InvariantCultureIgnoreCase))
                    {
                        var formatParameters = rtpMap.RelatedFormatParametersAttribute;
                        if (formatParameters != null && formatParameters.GetFormatSpecificParameter("apt") == payload)
                        {
                            // Recursive call, so each dependent rtx map also loses its own format
                            // ID and any rtx maps that point at it.
                            PurgeRtpMapAttribute(rtpMap);
                        }
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Rewrites the media line's format list so that codecs named in names come first, in the
        /// order of names, followed by the remaining known codecs in their original order. Example:
        /// "0 8 111" with names ["opus"], where 111 maps to opus, gives "111 0 8".
        /// </summary>
        public bool OrderFormats(string[] names)
        {
            var media = Media;
            if (media == null)
            {
                return false;
            }
            // FormatDescription is split without a null check here, unlike
            // GetPreferredRtpMapAttributes.
            var formatIdStrs = media.FormatDescription.Split(' ');
            var formatIds = new List<string>();
            var rtpMaps = new List<BelneLio.Sdp.Rtp.MapAttribute>();
            foreach (var formatIdStr in formatIdStrs)
            {
                int formatId;
                if (ParseAssistant.TryParseIntegerValue(formatIdStr, out formatId))
                {
                    // IDs with neither a stored rtpmap nor a table entry are left out of rtpMaps
                    // and so drop out of the rebuilt list.
                    var rtpMap = GetRtpMapAttribute(formatId) ?? BelneLio.Sdp.Rtp.MapAttribute.GetIanaMapAttribute(formatId);
                    if (rtpMap != null)
                    {
                        rtpMaps.Add(rtpMap);
                    }
                }
            }
            // The outer loop follows the order of names; several rtpmaps with the same name keep
            // their format-list order among themselves.
            foreach (var name in names)
            {
                foreach (var rtpMap in rtpMaps)
                {
                    if (rtpMap.FormatName.Equals(name, StringComparison.InvariantCultureIgnoreCase))
                    {
                        formatIds.Add(rtpMap.PayloadType.ToString());
                    }
                }
            }
            // Appends each remaining codec once; the linear search over formatIds keeps IDs that
            // were already promoted from being added twice.
            foreach (var rtpMap in rtpMaps)
            {
                var exists = false;
                foreach (var formatId in formatIds)
                {
                    if (formatId == rtpMap.PayloadType.ToString())
                    {
                        exists = true;
                        break;
                    }
                }
                if (exists == false)
                {
                    formatIds.Add(rtpMap.PayloadType.ToString());
                }
            }
            // Returns true whenever a media line exists, even when the order does not change.
            media.FormatDescription = string.Join(" ", formatIds.ToArray());
            return true;
        }

        /// <summary>
        /// Filters the stored attributes in order by their multiplexing category; feedback and fmtp
        /// attributes are not in the collection, so they never appear in this result.
        /// </summary>
        private Attribute[] GetCategoryAttributes(AttributeCategory category)
        {
            var attributes = new List<Attribute>();
            var originalAttributes = _MediaAttributes.ToArray();
            foreach (var attribute in originalAttributes)
            {
                if (attribute.MultiplexingCategory == category)
                {
                    attributes.Add(attribute);
                }
            }
            return attributes.ToArray();
        }

        public Attribute[] IdenticalCategoryAttributes
        {
            get
            {
                return GetCategoryAttributes(AttributeCategory.Identical);
            }
        }

        /// <summary>
        /// Removes from a snapshot array, so removing entries does not disturb the iteration.
        /// </summary>
        internal void RemoveIdenticalCategoryAttributes()
        {
            var identicalCategoryAttributes = IdenticalCategoryAttributes;
            foreach (var attribute in identicalCategoryAttributes)
            {
                _MediaAttributes.Remove(attribute);
            }
        }

        public Attribute[] TransportCategoryAttributes
        {
            get
            {
                return GetCategoryAttributes(AttributeCategory.Transport);
            }
        }

        internal void RemoveTransportCategoryAttributes()
        {
            var originalAttributes = TransportCategoryAttributes;
            foreach (var attribute in originalAttributes)
            {
                _MediaAttributes.Remove(attribute);
            }
        }

        /// <summary>
        /// Removes transport-category attributes first, then identical-category ones, leaving other
        /// categories in place.
        /// </summary>
        public void RemoveBundleCategoryAttributes()
        {
            RemoveTransportCategoryAttributes();
            RemoveIdenticalCategoryAttributes();
        }

        /// <summary>
        /// Adds the content attribute only for video media, only when the argument is not null, and
        /// only when none is stored yet; returns false in every other case.
        /// </summary>
        public bool TryAddContentAttribute(ContentAttribute contentAttribute)
        {
            if (IsVideo == false)
            {
                return false;
            }
            if (contentAttribute == null || GetContentAttribute() != null)
            {
                return false;
            }
            AddMediaAttribute(contentAttribute);
            return true;
        }

        #endregion
    }
}
