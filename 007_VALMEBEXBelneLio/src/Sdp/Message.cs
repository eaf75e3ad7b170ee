using VALMEBEX.BelneLio.Sdp.Ice;
using System;
using System.Collections.Generic;
using System.Text;

namespace VALMEBEX.BelneLio.Sdp
{
    /// <summary>
    /// Represents an SDP message.
    /// </summary>
    /// <seealso cref="http://tools.ietf.org/html/rfc4566"/>
    public class Message
    {
        /// <summary>
        /// Gets the protocol version for the message.
        /// </summary>
        public string ProtocolVersion { get; private set; }

        /// <summary>
        /// Gets the session name for the message.
        /// </summary>
        public string SessionName { get; private set; }

        readonly List<Bandwidth> _Bandwidths = new List<Bandwidth>();

        List<TimeDescription> _TimeDescriptions = new List<TimeDescription>();

        readonly AttributeCollection _SessionAttributes = new AttributeCollection();

        readonly List<MediaDescription> _MediaDescriptions = new List<MediaDescription>();

        /// <summary>
        /// Gets the origin field for the message.
        /// </summary>
        public Origin Origin { get; private set; }

        /// <summary>
        /// Gets or sets the session information field for the message.
        /// </summary>
        public string SessionInformation { get; set; }

        /// <summary>
        /// Gets or sets the URI field for the message.
        /// </summary>
        public Uri Uri { get; set; }

        /// <summary>
        /// Gets or sets the email address field for the message.
        /// </summary>
        public string EmailAddress { get; set; }

        /// <summary>
        /// Gets or sets the phone number field for the message.
        /// </summary>
        public string PhoneNumber { get; set; }

        /// <summary>
        /// Gets or sets the connection data for the message.
        /// </summary>
        public ConnectionData ConnectionData { get; set; }

        /// <summary>
        /// Gets an array of bandwidth associated with this message.
        /// </summary>            
        public Bandwidth[] Bandwidths
        {
            // Each read allocates a new array copy, so changing the returned array does not change
            // the message.
            get { return _Bandwidths.ToArray(); }
        }

        /// <summary>
        /// Gets an array of time descriptions associated with this message.
        /// </summary>                        
        public TimeDescription[] TimeDescriptions
        {
            get { return _TimeDescriptions.ToArray(); }
        }

        /// <summary>
        /// Gets or sets the time zone adjustments associated with this message.
        /// </summary>                        
        public TimeZones TimeZoneAdjustments { get; set; }

        /// <summary>
        /// Gets or sets the encryption key associated with this message.
        /// </summary>
        public EncryptionKey EncryptionKey { get; set; }

        /// <summary>
        /// Gets an array of session attributes associated with this message.
        /// </summary>            
        public Attribute[] SessionAttributes
        {
            get { return _SessionAttributes.ToArray(); }
        }

        /// <summary>
        /// Returns the first media description whose mid equals the given value, using
        /// case-sensitive ordinal string equality. Descriptions without a mid are skipped, and null
        /// means no match.
        /// </summary>
        internal MediaDescription FindMediaDescription(string mid)
        {
            foreach (MediaDescription mediaDescription in MediaDescriptions)
            {
                MediaStreamIdAttribute attr = mediaDescription.GetMediaStreamIdentifierAttribute();
                if (attr != null && attr.IdentificationTag == mid)
                {
                    return mediaDescription;
                }
            }

            return null;
        }

        /// <summary>
        /// Gets an array of media descriptions contained within the message.
        /// </summary>
        public MediaDescription[] MediaDescriptions
        {
            get { return _MediaDescriptions.ToArray(); }
        }

        /// <summary>
        /// Gets the audio media description.
        /// </summary>
        /// <remarks>
        /// In the case multiple media descriptions exist for a given media type, this property
        /// will return the first one in the list.
        /// </remarks>
        public MediaDescription AudioDescription
        {
            get { return GetFirstMediaDescription(AudioDescriptions); }
        }

        /// <summary>
        /// Gets all audio media descriptions.
        /// </summary>
        public MediaDescription[] AudioDescriptions
        {
            get { return FindMediaDescriptions(MediaType.Audio); }
        }

        /// <summary>
        /// Gets the video media description.
        /// </summary>
        /// <remarks>
        /// In the case multiple media descriptions exist for a given media type, this property
        /// will return the first one in the list.
        /// </remarks>
        public MediaDescription VideoDescription
        {
            get { return GetFirstMediaDescription(VideoDescriptions); }
        }

        /// <summary>
        /// Gets all video media descriptions.
        /// </summary>
        public MediaDescription[] VideoDescriptions
        {
            get { return FindMediaDescriptions(MediaType.Video); }
        }

        /// <summary>
        /// Gets the application media description.
        /// </summary>
        /// <remarks>
        /// In the case multiple media descriptions exist for a given media type, this property
        /// will return the first one in the list.
        /// </remarks>
        public MediaDescription ApplicationDescription
        {
            get { return GetFirstMediaDescription(ApplicationDescriptions); }
        }

        /// <summary>
        /// Gets all application media descriptions.
        /// </summary>
        public MediaDescription[] ApplicationDescriptions
        {
            get { return FindMediaDescriptions(MediaType.Application); }
        }

        /// <summary>
        /// Gets the text media description.
        /// </summary>
        /// <remarks>
        /// In the case multiple media descriptions exist for a given media type, this property
        /// will return the first one in the list.
        /// </remarks>
        public MediaDescription TextDescription
        {
            get { return GetFirstMediaDescription(TextDescriptions); }
        }

        /// <summary>
        /// Gets all text media descriptions.
        /// </summary>
        public MediaDescription[] TextDescriptions
        {
            get { return FindMediaDescriptions(MediaType.Text); }
        }

        /// <summary>
        /// Gets the message media description.
        /// </summary>
        /// <remarks>
        /// In the case multiple media descriptions exist for a given media type, this property
        /// will return the first one in the list.
        /// </remarks>
        public MediaDescription MessageDescription
        {
            get { return GetFirstMediaDescription(MessageDescriptions); }
        }

        /// <summary>
        /// Gets all message media descriptions.
        /// </summary>
        public MediaDescription[] MessageDescriptions
        {
            get { return FindMediaDescriptions(MediaType.Message); }
        }

        /// <summary>
        /// Group ids are matched to media descriptions by mid. Ids with no matching media
        /// description are dropped, so a bundle group may end up empty but is still returned. A
        /// fresh set of groups is built on every call.
        /// </summary>
        internal BundleGroup[] FindBundleGroups()
        {
            GroupSemanticsType bundleGroupType = GroupSemanticsType.Bundling;
            GroupAttribute[] groupAttributes = MediaDescription.GetGroupAttributesFromCollection(_SessionAttributes);

            if (groupAttributes == null)
            {
                return null;
            }

            // do a deep copy of all the group attributes - only include the bundle ones
            List<BundleGroup> bundleGroups = new List<BundleGroup>();
            for (int i = 0; i < groupAttributes.Length; i++)
            {
                GroupAttribute ga = groupAttributes[i];
                if (bundleGroupType == ga.Semantics)
                {
                    BundleGroup bundleGroup = new BundleGroup(bundleGroupType);
                    foreach (string mid in ga.Ids)
                    {
                        MediaDescription mediaDescription = FindMediaDescription(mid);
                        if (mediaDescription != null)
                        {
                            bundleGroup.AddMediaDescription(mediaDescription);
                        }
                    }

                    bundleGroups.Add(bundleGroup);
                }
            }

            // Callers get null, never an empty array, both when there are no group attributes and
            // when none of them are bundle groups.
            return bundleGroups.Count == 0 ? null : bundleGroups.ToArray();
        }

        /// <summary>
        /// Gets an array of bundle group objects.
        /// </summary>
        /// <remarks>
        /// Returns null if no bundle group attribute is found on the SDP.
        /// </remarks>
        public BundleGroup[] BundleGroups
        {
            get { return FindBundleGroups(); }
        }

        /// <summary>
        /// Null or empty input gives null. Otherwise the first element is returned, which is the
        /// first match in document order.
        /// </summary>
        MediaDescription GetFirstMediaDescription(MediaDescription[] mediaDescriptions)
        {
            if (mediaDescriptions == null || mediaDescriptions.Length == 0)
            {
                return null;
            }

            return mediaDescriptions[0];
        }

        /// <summary>
        /// Descriptions whose Media is null are skipped. The result is an empty array, never null,
        /// when nothing matches.
        /// </summary>
        MediaDescription[] FindMediaDescriptions(string mediaType)
        {
            List<MediaDescription> mediaDescriptions = new List<MediaDescription>();
            foreach (MediaDescription mediaDescription in MediaDescriptions)
            {
                Media media = mediaDescription.Media;
                if (media != null && media.MediaType == mediaType)
                {
                    mediaDescriptions.Add(mediaDescription);
                }
            }

            return mediaDescriptions.ToArray();
        }

        /// <summary>
        /// Instantiates a new <see cref="Message"/>.
        /// </summary>
        /// <param name="origin">The origin of the message.</param>
        public Message(Origin origin)
            : this(origin, (string) null)
        { }

        /// <summary>
        /// Instantiates a new <see cref="Message"/>.
        /// </summary>
        /// <param name="origin">The origin of the message.</param>
        /// <param name="sessionName">The session name for the message.</param>
        public Message(Origin origin, string sessionName)
            : this(origin, sessionName, null)
        {
        }

        /// <summary>
        /// Instantiates a new <see cref="Message"/>.
        /// </summary>
        /// <param name="origin">The origin of the message.</param>
        /// <param name="sessionName">The session name for the message.</param>
        /// <param name="timeDescriptions">The time descriptions associated with the message.</param>
        public Message(Origin origin, string sessionName, TimeDescription[] timeDescriptions)
        {
            // check all required parameters
            if (origin == null)
            {
                throw new Exception("origin cannot be null.");
            }

            if (timeDescriptions == null)
            {
                // SDP requires at least one t= line, so a single default time description is
                // supplied when none is given.
                timeDescriptions = new TimeDescription[] { new TimeDescription(new Timing()) };
            }

            // handle session name defaults
            if (sessionName == null || String.IsNullOrEmpty(sessionName.Trim()))
            {
                sessionName = "-";
            }

            // store params
            ProtocolVersion = "0";
            // Origin is checked for null above and has a private setter, so ToString can call
            // Origin.ToString without a check.
            Origin = origin;
            SessionName = sessionName.Trim();
            _TimeDescriptions.AddRange(timeDescriptions);
        }

        /// <summary>
        /// Adds a bandwidth for the message.
        /// </summary>
        /// <param name="bandwidth">The bandwidth to add.</param>
        public void AddBandwidth(Bandwidth bandwidth)
        {
            // Duplicates are allowed. Removing by value drops only the first entry equal to the
            // argument.
            _Bandwidths.Add(bandwidth);
        }

        /// <summary>
        /// Removes a bandwidth from the message.
        /// </summary>
        /// <param name="bandwidth">The bandwidth to remove.</param>
        /// <returns>Returns true if the bandwidth is removed, otherwise false.</returns>
        public bool RemoveBandwidth(Bandwidth bandwidth)
        {
            return _Bandwidths.Remove(bandwidth);
        }

        /// <summary>
        /// Adds a time description for the message.
        /// </summary>
        /// <param name="timeDescription">The time description to add.</param>
        public void AddTimeDescription(TimeDescription timeDescription)
        {
            _TimeDescriptions.Add(timeDescription);
        }

        /// <summary>
        /// Removes a time description from the message.
        /// </summary>
        /// <param name="timeDescription">The time description to remove.</param>
        /// <returns>Returns true if the time description is removed, otherwise false.</returns>
        public bool RemoveTimeDescription(TimeDescription timeDescription)
        {
            return _TimeDescriptions.Remove(timeDescription);
        }

        /// <summary>
        /// Removes all time descriptions from the message.
        /// </summary>
        public void RemoveTimeDescriptions()
        {
            // The list is replaced rather than cleared, which is why this field is not readonly.
            // Arrays already returned by TimeDescriptions are copies and are not affected.
            _TimeDescriptions = new List<TimeDescription>();
        }

        /// <summary>
        /// Adds a session level attribute to the message.
        /// </summary>
        /// <param name="attribute">The attribute to be added.</param>
        public void AddSessionAttribute(Attribute attribute)
        {
            // check if this is a session attribute
            if (Attribute.IsSessionLevel(attribute.GetType()))
            {
                _SessionAttributes.AddAttribute(attribute);
                return;
            }

            if (Attribute.IsMediaLevel(attribute.GetType()))
            {
                throw new Exception("Attribute is media-only.");
            }

            throw new Exception("Attribute is not registered.");
        }

        /// <summary>
        /// Removes a session level attribute from the message.
        /// </summary>
        /// <param name="attributeType">The attribute type to remove.</param>
        /// <returns>Returns true if the attribute is removed, otherwise false.</returns>
        public bool RemoveSessionAttribute(AttributeType attributeType)
        {
            // Removal is by attribute type, not by instance.
            return _SessionAttributes.Remove(attributeType);
        }

        /// <summary>
        /// Gets the session-level direction is on the SDP message.
        /// </summary>
        /// <returns>The direction of the stream from a session-level perspective.</returns>
        public StreamDirection GetSessionLevelDirection()
        {
            // This and the getters below read only session-level attributes; media-level
            // attributes are not consulted.
            return MediaDescription.GetStreamDirectionFromCollection(_SessionAttributes);
        }

        /// <summary>
        /// Determines if the support for RTCP muxing is on the SDP message.
        /// </summary>
        /// <returns>Whether or not the SDP message has RTCP muxing support.</returns>
        public bool GetSessionLevelRtcpMultiplexingSupport()
        {
            return MediaDescription.GetRtcpMultiplexingSupportFromCollection(_SessionAttributes);
        }

        /// <summary>
        /// Bundling at session level makes SupportsRtcpMultiplexing true regardless of the
        /// individual media sections.
        /// </summary>
        private bool GetBundlingSupport()
        {
            return MediaDescription.GetBundlingSupportFromCollection(_SessionAttributes);
        }

        /// <summary>
        /// Gets the session-level crypto attributes on the SDP message.
        /// </summary>
        /// <returns>The array of crrypto attributes on the SDP message.</returns>
        public CryptoAttribute[] GetSessionLevelCryptoAttributes()
        {
            return MediaDescription.GetCryptoAttributesFromCollection(_SessionAttributes);
        }

        /// <summary>
        /// Gets the session-level fingerprint attribute on the SDP message.
        /// </summary>
        /// <returns>The fingerprint attribute on the SDP message.</returns>
        public FingerprintAttribute GetSessionLevelFingerprintAttribute()
        {
            return MediaDescription.GetFingerprintAttributeFromCollection(_SessionAttributes);
        }

        /// <summary>
        /// Gets the session-level ICE option attributes on the SDP message.
        /// </summary>
        /// <returns>The array of ICE option attributes on the SDP message.</returns>
        public Attribute[] GetSessionLevelIceOptionAttributes()
        {
            return MediaDescription.GetIceOptionAttributesFromCollection(_SessionAttributes);
        }

        /// <summary>
        /// Gets the session-level rtp ext map attributes on the SDP message.
        /// </summary>
        /// <returns>The array of rtp ext map attributes on the SDP message.</returns>        
        public Attribute[] GetSessionLevelRtpExtMapAttributes()
        {
            return MediaDescription.GetRtpExtMapAttributesFromCollection(_SessionAttributes);
        }

        /// <summary>
        /// Gets the session-level ice password attribute on the SDP message.
        /// </summary>
        /// <returns>The ice password attribute on the SDP message.</returns>
        public PasswordAttribute GetSessionLevelIcePasswordAttribute()
        {
            return MediaDescription.GetIcePasswordAttributeFromCollection(_SessionAttributes);
        }

        /// <summary>
        /// Gets the session-level ice ufrag attribute on the SDP message.
        /// </summary>
        /// <returns>The ice ufrag attribute on the SDP message.</returns>
        public UfragAttribute GetSessionLevelIceUfragAttribute()
        {
            return MediaDescription.GetIceUfragAttributeFromCollection(_SessionAttributes);
        }

        /// <summary>
        /// Gets the session-level setup attribute on the SDP message.
        /// </summary>
        /// <returns>The setup attribute on the SDP message.</returns>
        public SetupAttribute GetSessionLevelSetupAttribute()
        {
            return MediaDescription.GetSetupAttributeFromCollection(_SessionAttributes);
        }

        /// <summary>
        /// Adds a media description for the message.
        /// </summary>
        /// <param name="mediaDescription">The media description to add.</param>
        public void AddMediaDescription(MediaDescription mediaDescription)
        {
            _MediaDescriptions.Add(mediaDescription);
        }

        /// <summary>
        /// Inserts a media description for the message in the specified index.
        /// </summary>
        /// <param name="index">The position in the list.</param>
        /// <param name="mediaDescription">The media description to add.</param>
        public void InsertMediaDescription(int index, MediaDescription mediaDescription)
        {
            // List.Insert throws ArgumentOutOfRangeException when index is negative or greater
            // than the current count. An index equal to the count appends.
            _MediaDescriptions.Insert(index, mediaDescription);
        }

        /// <summary>
        /// Removes a media description from the message.
        /// </summary>
        /// <param name="mediaDescription">The media description to remove.</param>
        /// <returns>Returns true if the media description is removed, otherwise false.</returns>
        public bool RemoveMediaDescription(MediaDescription mediaDescription)
        {
            return _MediaDescriptions.Remove(mediaDescription);
        }

        /// <summary>
        /// Updates the session-level setup attribute in the SDP message
        /// to the given <paramref name="setupValue"/>.
        /// </summary>
        /// <param name="setupValue">The new setup attribute value.</param>
        public void UpdateSetupValue(string setupValue)
        {
            // find and remove existing value
            RemoveSessionAttribute(AttributeType.SetupAttribute);

            // add new one
            SetupAttribute setup = new SetupAttribute(setupValue);
            AddSessionAttribute(setup);
        }

        /// <summary>
        /// Returns a <see cref="System.String"/> that represents the current <see cref="Message"/>.
        /// </summary>
        /// <returns>A <see cref="System.String"/> that represents the current <see cref="Message"/>.</returns>
        public override string ToString()
        {
            StringBuilder builder = new StringBuilder();

            // required parts first in order
            // v=
            builder.Append("v=" + ProtocolVersion + "\r\n");
            // o=
            builder.Append("o=" + Origin.ToString() + "\r\n");
            // s=
            builder.Append("s=" + SessionName + "\r\n");

            // optional parts second in order
            // i=*
            if (SessionInformation != null)
            {
                builder.Append("i=" + SessionInformation + "\r\n");
            }

            // u=*
            if (Uri != null)
            {
                builder.Append("u=" + Uri.ToString() + "\r\n");
            }

            // e=*
            if (EmailAddress != null)
            {
                builder.Append("e=" + EmailAddress + "\r\n");
            }

            // p=*
            if (PhoneNumber != null)
            {
                builder.Append("p=" + PhoneNumber + "\r\n");
            }

            // c=*
            if (ConnectionData != null)
            {
                // ConnectionData, Bandwidth, TimeZones, EncryptionKey and Attribute write their
                // own letter prefix in ToString. Only the line ending is added here.
                builder.Append(ConnectionData.ToString() + "\r\n");
            }

            // b=*
            foreach (Bandwidth b in Bandwidths)
            {
                builder.Append(b.ToString() + "\r\n");
            }

            // t=
            foreach (TimeDescription t in TimeDescriptions)
            {
                // TimeDescription and MediaDescription write their own line endings, so nothing is
                // appended after them. With no time descriptions, no t= line is written.
                builder.Append(t.ToString());
            }

            // z=*
            if (TimeZoneAdjustments != null)
            {
                builder.Append(TimeZoneAdjustments.ToString() + "\r\n");
            }

            // k=*
            if (EncryptionKey != null)
            {
                builder.Append(EncryptionKey.ToString() + "\r\n");
            }

            // a=*
            foreach (Attribute a in SessionAttributes)
            {
                builder.Append(a.ToString() + "\r\n");
            }

            // media descriptions
            // m=*
            foreach (MediaDescription m in MediaDescriptions)
            {
                builder.Append(m.ToString());
            }

            return builder.ToString();
        }

        /// <summary>
        /// Parses the specified string.
        /// </summary>
        /// <param name="s">The string to parse.</param>
        /// <returns>The message.</returns>
        public static Message Parse(string s)
        {
            // At least three lines are required and every line must be non-empty, since each is
            // indexed at [0]. Fewer lines or an empty line throws IndexOutOfRangeException instead
            // of returning null.
            string[] lines = Utility.SplitAndClean(s);

            // validate that the first lines are correct
            if (lines[0][0] != 'v' || lines[1][0] != 'o' || lines[2][0] != 's')
            {
                // A first three lines not starting with v, o and s gives null, not an exception.
                return null;
            }

            // Origin.Parse and the session name get the text after the two-character prefix. The
            // c=, b=, z= and k= parsers further down get the whole line, prefix included.
            Origin origin = Origin.Parse(lines[1].Substring(2));
            string sessionName = lines[2].Substring(2);
            // Passing no time descriptions makes the constructor add one default entry. The call
            // below clears it, so the message holds only the t= blocks found in the input, and may
            // hold none.
            Message message = new Message(origin, sessionName);

            // remove any existing time descriptions
            message.RemoveTimeDescriptions();

            for (int i = 3; i < lines.Length; i++)
            {
                string line = lines[i];

                // Lines whose first character matches no branch are skipped without error.
                if (line[0] == 'i')
                {
                    message.SessionInformation = line.Substring(2);
                }
                else if (line[0] == 'u')
                {
                    // A u= value that Uri cannot parse is dropped, and Uri keeps its previous
                    // value.
                    try
                    {
                        message.Uri = new Uri(line.Substring(2));
                    }
                    catch (Exception)
                    { }
                }
                else if (line[0] == 'e')
                {
                    message.EmailAddress = line.Substring(2);
                }
                else if (line[0] == 'p')
                {
                    message.PhoneNumber = line.Substring(2);
                }
                else if (line[0] == 'c')
                {
                    message.ConnectionData = ConnectionData.Parse(line);
                }
                else if (line[0] == 'b')
                {
                    message.AddBandwidth(Bandwidth.Parse(line));
                }
                else if (line[0] == 't')
                {
                    string timeDescriptionString = line;

                    // Only r= lines that directly follow a t= line are joined to it, separated by
                    // "\n". Advancing i makes the outer loop skip them, and the first non-r line
                    // ends the block.
                    for (int j = i + 1; j < lines.Length; j++)
                    {
                        string possibleRepeatLine = lines[j];
                        if (possibleRepeatLine[0] != 'r')
                        {
                            break;
                        }

                        timeDescriptionString = timeDescriptionString + "\n" + possibleRepeatLine;
                        i++;
                    }

                    message.AddTimeDescription(TimeDescription.Parse(timeDescriptionString));
                }
                else if (line[0] == 'z')
                {
                    message.TimeZoneAdjustments = TimeZones.Parse(line);
                }
                else if (line[0] == 'k')
                {
                    message.EncryptionKey = EncryptionKey.Parse(line);
                }
                else if (line[0] == 'a')
                {
                    // This throws when the parsed attribute's type is media-level only or not
                    // registered, so such an a= line before the first m= line fails the whole
                    // parse.
                    message.AddSessionAttribute(Attribute.Parse(line));
                }
                else if (line[0] == 'm')
                {
                    string mediaDescriptionString = line;

                    // Everything up to the next m= line belongs to this media description,
                    // including its a= lines. So a session-level field that appears after the
                    // first m= line is never seen as session-level.
                    for (int j = i + 1; j < lines.Length; j++)
                    {
                        string possibleLine = lines[j];
                        if (possibleLine[0] == 'm')
                        {
                            break;
                        }

                        mediaDescriptionString = mediaDescriptionString + "\n" + possibleLine;
                        i++;
                    }

                    message.AddMediaDescription(MediaDescription.Parse(mediaDescriptionString));
                }
            }

            return message;
        }

        /// <summary>
        /// Gets whether the message supports RTCP muxing.
        /// </summary>
        /// <returns>Whether the message has RTCP muxing support.</returns>
        public bool SupportsRtcpMultiplexing
        {
            get
            {
                // if required RTCP mux present on flattened SDP
                if (GetSessionLevelRtcpMultiplexingSupport())
                {
                    return true;
                }

                // if bundling present on flattened SDP
                if (GetBundlingSupport())
                {
                    return true;
                }

                // any audio or video sections must say RTCP mux ok in order to be true
                // if no audio or video sections then always return true;
                bool supportsRequired = true;
                // Only audio and video sections are checked; application, text and message
                // sections do not count. Example: audio supports mux and video does not, so the
                // result is false. With no audio or video sections the result is true.
                foreach (MediaDescription mediaDescription in _MediaDescriptions)
                {
                    if (mediaDescription.IsAudio || mediaDescription.IsVideo)
                    {
                        supportsRequired = supportsRequired && mediaDescription.RtcpMultiplexingSupported;
                    }
                }
                return supportsRequired;
            }
        }

        /// <summary>
        /// Gets or sets whether the message supports TRICKLE ICE option.
        /// </summary>
        /// <returns>Whether the message has TRICKLE ICE option support.</returns>
        public bool SupportsTrickleIce
        {
            get
            {
                // if any session is TRICKLE then just say we are TRICKLE
                Attribute sessionIceOptions = null;
                // A session-level ice-options attribute with trickle set is enough on its own.
                // Every attribute of that type must be an OptionsAttribute or the cast throws.
                bool sessionLevel = _SessionAttributes.TryGetAttribute(AttributeType.IceOptionsAttribute, out sessionIceOptions);
                if (sessionLevel)
                {
                    OptionsAttribute optionsAttribute = (OptionsAttribute) sessionIceOptions;
                    if (optionsAttribute.TrickleOptionSet)
                    {
                        return true;
                    }
                }

                // check for trickle at the mline level
                bool allTrickleOnMlines = true;
                foreach (MediaDescription md in MediaDescriptions)
                {
                    bool anyTrickleOnMline = false;
                    // The foreach casts each element to OptionsAttribute, so a differently typed
                    // ice-options attribute throws InvalidCastException.
                    foreach (OptionsAttribute attr in md.GetIceOptionAttributes())
                    {
                        anyTrickleOnMline = anyTrickleOnMline || attr.TrickleOptionSet;
                    }

                    allTrickleOnMlines &= anyTrickleOnMline;

                }

                return allTrickleOnMlines;
            }
            set
            {
                // Holds the session-level ice-options attribute if one exists.
                Attribute attrRef = null;

                // first remove any trickle option statements from all mlines
                foreach (MediaDescription md in MediaDescriptions)
                {
                    Attribute[] mLineIceOptionsAttrs = md.GetIceOptionAttributes();

                    List<Attribute> toRemove = new List<Attribute>();
                    foreach (OptionsAttribute attr in mLineIceOptionsAttrs)
                    {
                        // in all cases remove the option from the attribute object
                        attr.TrickleOptionSet = false;

                        // if the tags list is empty I also have to remove the whole attribute
                        if (attr.Tags.Count == 0)
                        {
                            toRemove.Add(attr);
                        }
                    }

                    foreach (Attribute attr in toRemove)
                    {
                        md.RemoveMediaAttribute(attr);
                    }
                }


                // now handle the session level options (add or remove)
                if (_SessionAttributes.TryGetAttribute(AttributeType.IceOptionsAttribute, out attrRef))
                {
                    OptionsAttribute attr = (OptionsAttribute) attrRef;
                    attr.TrickleOptionSet = value;

                    // if the tags is empty I have to remove the whole attribute
                    List<OptionTag> attrTags = attr.Tags;
                    if (attrTags == null || attrTags.Count == 0)
                    {
                        _SessionAttributes.Remove(attr);
                        return;
                    }
                }
                else
                {
                    // With no existing session attribute, false adds nothing. True adds a new
                    // attribute carrying just the trickle tag, and AddSessionAttribute throws if
                    // that type is not registered at session level.
                    if (value)
                    {
                        List<OptionTag> trickleOption = new List<OptionTag>() { new TrickleIceOptionTag() };
                        AddSessionAttribute(new OptionsAttribute(trickleOption));
                        return;
                    }
                }
            }
        }
    }
}
