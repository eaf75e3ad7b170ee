/*
 * Builds local SDP offers and answers from the managed streams, and keeps RTP payload type and
 * header extension numbering consistent between local and remote descriptions. CreateOffer and
 * CreateAnswer both run CreateOfferAnswer. It raises the origin session version, asks each stream
 * in _StreamIndex for a media description, reorders the sections, then runs SynchronisePayloads
 * against the shared payload maps before resolving the promise. SetDescription stores local and
 * remote descriptions and drops a remote one whose session version is not newer. For an accepted
 * remote offer it rebuilds the payload maps from that offer without renumbering it.
 * ProcessSdpMediaDescriptionForStream collects remote candidates and records which streams can
 * drop their secondary component under negotiated multiplexing.
 */
using System;
using System.Collections.Generic;
using VALMEBEX.BelneLio.Sdp;
using VALMEBEX.BelneLio.Sdp.Ice;
using VALMEBEX.BelneLio.Sdp.Rtp;
using VALMEBEX.BelneLio.Sdp.Rtcp;

namespace VALMEBEX.BelneLio
{
    /// <summary>
    /// Binds the generic base to the concrete stream types; _StreamIndex, the per-type indexes and
    /// helpers such as AddMediaDescriptions come from that base, because this class declares none
    /// of them.
    /// </summary>
    internal class SessionDescriptionManager : SessionDescriptionManagerBase<Stream, AudioStream, VideoStream, DataStream, DataChannel>
    {
        private static readonly ILog _log = Log.GetLogger(typeof(SessionDescriptionManager));

        private const string _UnicastOriginIP = "127.0.0.1";

        /// <summary>
        /// Pre-incremented each time a description is built, so the first one carries version 1 and
        /// every later offer or answer goes up by one.
        /// </summary>
        private long _LocalSignallingSessionVersion;

        private SessionDescription _LocalDescription = null;
        private SessionDescription _RemoteDescription = null;

        #region Streams

        private readonly Dictionary<string, Stream> _Streams = new Dictionary<string, Stream>();

        /// <summary>
        /// Copied into a new array on every read, so callers cannot alter the underlying index list
        /// through the result.
        /// </summary>
        internal Stream[] StreamsByIndex => _StreamIndex.ToArray();

        protected override Stream[] AudioStreams => _AudioStreamIndex.ToArray();

        protected override Stream[] VideoStreams => _VideoStreamIndex.ToArray();

        protected override Stream[] DataStreams => _DataStreamIndex.ToArray();

        protected override Dictionary<string, Stream> Streams => _Streams;

        /// <summary>
        /// Snapshot of every stream in the dictionary, in the dictionary's enumeration order rather
        /// than by Index; CreateOfferAnswer hands it to the bundle update.
        /// </summary>
        private Stream[] StreamArray
        {
            get
            {
                List<Stream> all = new List<Stream>();
                foreach (Stream stream in Streams.Values)
                {
                    all.Add(stream);
                }
                return all.ToArray();
            }
        }

        #endregion Streams

        /// <summary>
        /// Set by SetDescription when any non-offer description arrives. While true, new
        /// descriptions are marked as renegotiations, reuse the first origin session ID and decide
        /// SDES differently.
        /// </summary>
        public bool OriginalSignallingExchangeComplete { get; set; }

        /// <summary>
        /// Overwritten from the requirements each time a description is built;
        /// ProcessSdpMediaDescriptionForStream reads it to judge each remote media section.
        /// </summary>
        public MultiplexPolicy MultiplexPolicy { get; set; }

        #region ICE

        /// <summary>
        /// Filled by ProcessSdpMediaDescriptionForStream with one entry per remote candidate
        /// attribute, each tagged with its SDP media index; emptied by Clear.
        /// </summary>
        private readonly List<Candidate> _RemoteCandidates = new List<Candidate>();

        // Match up the lists as stream specific objects with respect to order
        private readonly List<Pair<Stream, int>> _DisablePrimaryComponents = new List<Pair<Stream, int>>();
        /// <summary>
        /// Stream and SDP media index pairs recorded when the remote section supports multiplexing
        /// and the policy is Negotiated.
        /// </summary>
        private readonly List<Pair<Stream, int>> _DisableSecondaryComponents = new List<Pair<Stream, int>>();

        public Candidate[] RemoteCandidates => _RemoteCandidates.ToArray();

        public Pair<Stream, int>[] DisablePrimaryComponents => _DisablePrimaryComponents.ToArray();

        public Pair<Stream, int>[] DisableSecondaryComponents => _DisableSecondaryComponents.ToArray();

        #endregion ICE

        /// <summary>
        /// -1 until the first description is built; from then on it holds that description's origin
        /// session ID so renegotiations can repeat it.
        /// </summary>
        private long _LocalSignallingSessionId = -1;

        /// <summary>
        /// Inserts before the first entry with a larger Index, keeping the list ascending; an equal
        /// Index goes after existing ones, so ties keep arrival order. Example: inserting Index 2
        /// into [1,3] stops at position 1 and gives [1,2,3]; inserting into an empty list simply
        /// appends.
        /// </summary>
        private void InsertInto(List<Stream> list, Stream stream)
        {
            bool added = false;
            var i = 0;
            while (!added)
            {
                if (i == list.Count)
                {
                    list.Add(stream);
                    added = true;
                    continue;
                }
                else if (list[i].Index > stream.Index)
                {
                    list.Insert(i, stream);
                    added = true;
                    continue;
                }
                i++;
            }
        }

        // We need to update the MIDs.
        // Peers generally expect stream types to be ordered as AUDIO,VIDEO then DATA
        internal void SetMediaStreamIdentifications(AudioStream[] audioStreams, VideoStream[] videoStreams, DataStream[] dataStreams)
        {
            // Only streams without a MID get one. When a type has several streams, the stream's
            // position in its array is appended to the type string; a lone stream gets the bare
            // string. The counter advances for every stream, including those that already have a
            // MID, so the suffix is always the array position. Example: two audio streams without
            // MIDs get the audio string plus 0 and plus 1.
            var i = 0;
            foreach (AudioStream audioStream in audioStreams)
            {
                if (audioStream.MediaStreamIdentification == null)
                {
                    audioStream.MediaStreamIdentification = (audioStreams.Length > 1) ? CommonConstants.ObtainAudioString() + i : CommonConstants.ObtainAudioString();
                }
                i++;
            }

            i = 0;
            foreach (VideoStream videoStream in videoStreams)
            {
                if (videoStream.MediaStreamIdentification == null)
                {
                    videoStream.MediaStreamIdentification = (videoStreams.Length > 1) ? CommonConstants.ObtainVideoString() + i : CommonConstants.ObtainVideoString();
                }
                i++;
            }

            i = 0;
            foreach (DataStream dataStream in dataStreams)
            {
                if (dataStream.MediaStreamIdentification == null)
                {
                    dataStream.MediaStreamIdentification = (dataStreams.Length > 1) ? CommonConstants.ObtainDataString() + i : CommonConstants.ObtainDataString();
                }
                i++;
            }
        }

        /// <summary>
        /// Orders each type's streams ascending by Index through InsertInto, then passes them with
        /// the remote description to ParseSessionDescriptionForStreamChangesAndUpdateMids and
        /// returns that result unchanged.
        /// </summary>
        internal Pair<StreamDescription[], object[]> UpdateMediaStreamIdentifications(SessionDescription remoteDescription, AudioStream[] audioStreams, VideoStream[] videoStreams, DataStream[] dataStreams)
        {
            var sortedAudioStreams = new List<Stream>();
            foreach (AudioStream audioStream in audioStreams)
            {
                InsertInto(sortedAudioStreams, audioStream);
            }

            var sortedVideoStreams = new List<Stream>();
            foreach (VideoStream videoStream in videoStreams)
            {
                InsertInto(sortedVideoStreams, videoStream);
            }

            var sortedDataStreams = new List<Stream>();
            foreach (DataStream dataStream in dataStreams)
            {
                InsertInto(sortedDataStreams, dataStream);
            }

            // as the offerer, we want to always order things by type
            return ParseSessionDescriptionForStreamChangesAndUpdateMids(remoteDescription,
                                                                        sortedAudioStreams.ToArray(),
                                                                        sortedVideoStreams.ToArray(),
                                                                        sortedDataStreams.ToArray());

        }

        public void CreateOffer(SessionDescriptionRequirements sessionInfo, Promise<SessionDescription> promise)
        {
            CreateOfferAnswer(true, sessionInfo, promise);
        }

        public void CreateAnswer(SessionDescriptionRequirements sessionInfo, Promise<SessionDescription> promise)
        {
            CreateOfferAnswer(false, sessionInfo, promise);
        }

        /// <summary>
        /// Reports only through the promise, never by return value or thrown exception. Any
        /// exception inside the try rejects it. A stream whose format list is empty rejects it and
        /// returns before later streams are added.
        /// </summary>
        private void CreateOfferAnswer(bool isOffer, SessionDescriptionRequirements sessionInfo, Promise<SessionDescription> promise)
        {
            SessionDescription description = null;
            Sdp.Message message = null;

            if (isOffer)
            {
                // clear payload maps prior to sending offer. This ensures our new offer only has one payload for each mime/sample rate combination
                _PayloadsByPT.Clear();
                _PayloadsByDescription.Clear();
                // A full priority queue makes every PT free again, so SynchronisePayloads below
                // numbers the new offer from scratch.
                _AvailablePayloadsPriority = CreateDynamicPayloadPriorityQueue();
            }

            try
            {
                description = new SessionDescription
                {
                    Type = isOffer ? SessionDescriptionType.Offer : SessionDescriptionType.Answer,
                    TieBreaker = sessionInfo.TieBreaker,
                    Renegotiation = OriginalSignallingExchangeComplete
                };

                // Every call raises the version, even when the description is later rejected or
                // never sent.
                var origin = new Origin(_UnicastOriginIP) { SessionVersion = ++_LocalSignallingSessionVersion };
                // Before the first exchange completes, each call records its new origin's own
                // SessionId. After that the stored ID is forced onto the origin, so the session ID
                // stays fixed across renegotiations.
                if (OriginalSignallingExchangeComplete)
                {
                    origin.SessionId = _LocalSignallingSessionId;
                }
                else
                {
                    _LocalSignallingSessionId = origin.SessionId;
                }

                MultiplexPolicy = sessionInfo.MultiplexPolicy;

                message = new Sdp.Message(origin, "Sample Media");

                UpdateTrickleIcePolicy(message, sessionInfo.TrickleIcePolicy);

                foreach (Stream stream in _StreamIndex)
                {
                    // SDES is considered only for non-application streams whose SDES policy is
                    // Negotiated and whose encryption is not disabled.
                    bool streamUseSdesNegotiated = (stream.Type != StreamType.Application &&
                                                    stream.SdesPolicy == SdesPolicy.Negotiated &&
                                                    stream.EncryptionPolicy != EncryptionPolicy.Disabled);

                    // In a renegotiation SDES survives only when the stream is not using DTLS. In
                    // the first exchange an offer may carry SDES regardless of DTLS, while an
                    // answer carries it only when DTLS is off.
                    bool streamUseSdesForSignallingNegotiation = OriginalSignallingExchangeComplete && !stream.UseDtls;
                    bool streamUseSdesForOfferAnswerExchange = !OriginalSignallingExchangeComplete && (isOffer || !stream.UseDtls);
                    // The trailing stream.UseSdes test means this step can only switch SDES off,
                    // never on. Once false is written back to UseSdes, every later description
                    // built here keeps it false.
                    bool streamUseSdesForExchange = streamUseSdesNegotiated && (streamUseSdesForSignallingNegotiation || streamUseSdesForOfferAnswerExchange) && stream.UseSdes;
                    stream.UseSdes = streamUseSdesForExchange;

                    // Create MediaDescription
                    MediaDescription mediaDescription = stream.CreateSdpMediaDescription(message, streamUseSdesForExchange, isOffer, OriginalSignallingExchangeComplete, sessionInfo.BundlePolicy);

                    // An empty format list means the stream produced no codec to put on its media
                    // line. The rejection message differs between offer and answer.
                    if (String.IsNullOrEmpty(mediaDescription.Media.FormatDescription))
                    {
                        if (isOffer)
                        {
                            promise.Reject(new Exception(String.Format("No codecs in {0} stream.", stream.Type.ToString())));
                        }
                        else
                        {
                            promise.Reject(new Exception(String.Format("No matching codecs in {0} stream.", stream.Type.ToString())));
                        }

                        return;
                    }

                    // Add MediaDescription
                    message.AddMediaDescription(mediaDescription);
                }

                // Sections are re-added in the order AddMediaDescriptions gives them before
                // payload synchronisation, so the numbering pass below walks them in that final
                // order.
                SortMediaDescriptions(message);

                // For an offer nosync is false, so codecs already registered take their registered
                // PT and clashing ones take free PTs. For an answer nosync is true: the maps built
                // from the remote offer in SetDescription are kept and local numbers are left as
                // they are, unless a clash leaves no free PT, in which case the codec is removed.
                _AvailablePayloadsPriority = SynchronisePayloads(message, _PayloadsByPT, _PayloadsByDescription, _AvailablePayloadsPriority, !isOffer);
                if (description != null)
                {
                    description.SdpMessage = message;

                    // Bundling runs only when it isn't disabled, and it receives the stored remote
                    // description, which is null until SetDescription accepts one.
                    if (sessionInfo.BundlePolicy != BundlePolicy.Disabled)
                    {
                        BundleDescriptionManager.UpdateDescription(description, sessionInfo.BundlePolicy, RemoteDescription, StreamArray);
                    }

                    promise.Resolve(description);
                }
            }
            catch (Exception ex)
            {
                promise.Reject(ex);
            }
        }


        /// <summary>
        /// Payload registry shared across calls. The key is the PT as a decimal string and the
        /// value is the rtpmap attribute that claimed it.
        /// </summary>
        private readonly Dictionary<string, MapAttribute> _PayloadsByPT = new Dictionary<string, MapAttribute>();
        /// <summary>
        /// The same attributes keyed by GetAttributeDescription, so one codec configuration maps to
        /// one PT.
        /// </summary>
        private readonly Dictionary<string, MapAttribute> _PayloadsByDescription = new Dictionary<string, MapAttribute>();
        /// <summary>
        /// PTs still free for renumbering, in preference order; replaced by whatever
        /// SynchronisePayloads returns.
        /// </summary>
        private int[] _AvailablePayloadsPriority = new int[0];

        /// <summary>
        /// Preference order is 96–127 first, then 35–63, then 20–24, and finally 27, 29 and 30,
        /// giving 32 + 29 + 5 + 3 = 69 entries.
        /// </summary>
        internal static int[] CreateDynamicPayloadPriorityQueue()
        {
            var payloadTypes = new List<int>();

            for (var dynamicPT = 96; dynamicPT <= 127; dynamicPT++)
            {
                payloadTypes.Add(dynamicPT);
            }

            for (var staticPt = 35; staticPt <= 63; staticPt++)
            {
                payloadTypes.Add(staticPt);
            }

            for (var staticPt = 20; staticPt <= 24; staticPt++)
            {
                payloadTypes.Add(staticPt);
            }

            // from RFCs 3551, and 5765
            payloadTypes.Add(27);
            payloadTypes.Add(29);
            payloadTypes.Add(30);

            return Utility.ToIntArray(payloadTypes);
        }

        /// <summary>
        /// Returns the strings "1" through "14" in ascending order, the free-ID queue form that
        /// SynchroniseRtpHeaderExtensions takes.
        /// </summary>
        internal static string[] CreateRtpheaderExtensionIdPriorityQueue()
        {
            string[] result = new string[14];
            for (int id = 1; id <= 14; id++)
            {
                result[id - 1] = id.ToString();
            }
            return result;
        }

        // Synchronise our RTP header extension IDs for every media stream in a message.
        // Remove any remaining headerExtensions that cannot be synchronised
        internal static string[] SynchroniseRtpHeaderExtensions(Sdp.Message message,
                                                                Dictionary<string, string> headerExtensionsByIdToUri,
                                                                Dictionary<string, string> headerExtensionByUriToId,
                                                                string[] availableRtpHeaderPriorityQueue, bool nosync)
        {
            // Works on a copy, so the caller's array is untouched; the shortened copy is returned
            // as the new queue.
            List<string> availableQueue = new List<string>();
            foreach (string id in availableRtpHeaderPriorityQueue)
            {
                availableQueue.Add(id);
            }

            MediaDescription[] mediaDescriptions = message.MediaDescriptions;
            for (var i = 0; i < mediaDescriptions.Length; i++)
            {
                Sdp.Attribute[] attributes = mediaDescriptions[i].GetRtpExtMapAttributes();
                List<Sdp.Attribute> attributesToRemove = new List<Sdp.Attribute>();
                foreach (Sdp.Attribute attribute in attributes)
                {
                    // check if we already have it and the ID hasn't changed. 
                    string registeredId = null;
                    ExtMapAttribute extMapAttribute = (ExtMapAttribute)attribute;
                    string attributeUri = extMapAttribute.Uri;
                    int attributeId = extMapAttribute.Id;
                    string attributeIdString = attributeId.ToString();
                    string currentUri = null;

                    // Known URI: in sync mode its ID is rewritten to the registered one, while in
                    // nosync mode the differing remote ID is kept. Either way the maps stay as
                    // they are and no free ID is consumed.
                    if (headerExtensionByUriToId.TryGetValue(attributeUri, out registeredId))
                    {
                        // the id doesn't match. Replace it with the new ID!
                        if (registeredId != attributeIdString)
                        {
                            if (!nosync)
                            {
                                Log.Debug(string.Format("RTP Header extension with URI {0} is already registered with id {1}. Updating id from {2} to {1}.",
                                                     attributeUri, registeredId, attributeId));
                                extMapAttribute.Id = ParseAssistant.ParseIntegerValue(registeredId);
                            }
                            else
                            {
                                Log.Debug(string.Format("RTP Header extension with URI {0} is already registered with id {1}. Will retain the mapping to {2} to respect remote offer, but this assignment is not efficient.",
                                                     attributeUri, registeredId, attributeId));
                            }
                        }
                        continue;
                    }

                    // Check if our ID is taken - if the ID is taken then generate a new one to replace the old.
                    if (headerExtensionsByIdToUri.TryGetValue(attributeIdString, out currentUri))
                    {
                        // ID is already taken, so let's try assigning a new one
                        if (availableQueue.Count == 0)
                        {
                            // With no free ID left, the extension is collected here and removed
                            // from its media description after the attribute loop.
                            attributesToRemove.Add(attribute);
                            Log.Debug(string.Format("RTP Header extension with URI {0} is already registered with id {1}. RTP Header extension with URI {2} cannot be registered with a new id because all values from the cvalid range 1-14 are in use. Extended range as per RFC 5285 Section 6 has not yet been implemented.", currentUri, attributeIdString, attributeUri));
                        }
                        else
                        {
                            string nextAvailableId;
                            if (!nosync)
                            {
                                // Takes the front of the free queue and registers the URI under
                                // that new ID in both maps.
                                nextAvailableId = availableQueue[0];
                                availableQueue.RemoveAt(0);
                                // Set the new ID, store the new extension
                                extMapAttribute.Id = ParseAssistant.ParseIntegerValue(nextAvailableId);
                                headerExtensionsByIdToUri.Add(nextAvailableId, attributeUri);
                                headerExtensionByUriToId.Add(attributeUri, nextAvailableId);
                                Log.Debug(string.Format("RTP Header extension with URI {0} is already registered with id {1}. RTP Header extension with URI {2} has been registered with id {3}.", currentUri, attributeIdString, attributeUri, nextAvailableId));
                            }
                            else
                            {
                                // Only the URI-to-ID map is updated, so two URIs now share one ID
                                // while the ID map still names the first URI; no ID is consumed.
                                headerExtensionByUriToId.Add(attributeUri, attributeIdString);
                                Log.Warn(string.Format("RTP Header extension with URI {0} is already registered with id {1}. RTP Header extension with URI {2} is also registered with the same id. This may have uninteneded consequences.", currentUri, attributeIdString, attributeUri));
                            }
                        }
                    }
                    else
                    {
                        // ID not taken. We want to keep it since the extensionID isn't in use. Add it to our stream and move on.
                        headerExtensionsByIdToUri.Add(attributeIdString, attributeUri);
                        headerExtensionByUriToId.Add(attributeUri, attributeIdString);
                        // Dropping the kept ID from the free queue stops a later extension from
                        // being moved onto it. Example: a new URI at ID 3 removes "3" from a
                        // "1".."14" queue, leaving 13 entries.
                        availableQueue.Remove(attributeIdString);
                    }
                }

                // clear any headerExtensions that could not be synchronised 
                foreach (Sdp.Attribute attribute in attributesToRemove)
                {
                    mediaDescriptions[i].RemoveMediaAttribute(attribute);
                }
                attributesToRemove.Clear();
            }

            return availableQueue.ToArray();
        }

        /// <summary>
        /// Renumbers one codec everywhere it appears in its section: the rtpmap, its related fmtp,
        /// every related rtcp-fb, and the PT list on the media line. Example: moving 100 to 97
        /// turns the format list "100 101" into "97 101".
        /// </summary>
        internal static void AssignNewPayloadType(MapAttribute attribute, int newPT, Sdp.Media mediaFormatDescription)
        {
            var oldPT = attribute.PayloadType;
            attribute.PayloadType = newPT;

            // Fix up a=fmtp parameter's PT if needed
            if (attribute.RelatedFormatParametersAttribute != null)
            {
                attribute.RelatedFormatParametersAttribute.Format = newPT;
            }

            // Fix up the rtcp-fb: parameter's PT if needed
            var rtcpFeedbackAttributes = attribute.RelatedRtcpFeedbackAttributes;
            if (rtcpFeedbackAttributes != null)
            {
                foreach (FeedbackAttribute attr in rtcpFeedbackAttributes)
                {
                    attr.PayloadType = newPT;
                }
            }

            if (mediaFormatDescription != null && mediaFormatDescription.FormatDescription != null)
            {
                var formatDescriptionPTs = mediaFormatDescription.FormatDescription.Split(' ');
                for (int j = 0, n = formatDescriptionPTs.Length; j < n; j++)
                {
                    // Whole tokens are compared, so 100 does not match 1000; every matching token
                    // is replaced and the list is rejoined after each replacement.
                    if (formatDescriptionPTs[j] == oldPT.ToString())
                    {
                        formatDescriptionPTs[j] = newPT.ToString();
                        mediaFormatDescription.FormatDescription = String.Join(" ", formatDescriptionPTs);
                    }
                }
            }
        }

        // Synchronise our payload types for every media stream in a message.
        // Will also assign new payload type IDs.
        // If nosync == true, then this session description is not from the peer
        // In this case, discard any received payload type mappings even if they would not otherwise conflict with any existing known assignments.
        internal static int[] SynchronisePayloads(Sdp.Message message,
                                                  Dictionary<string, MapAttribute> payloadsByPT,
                                                  Dictionary<string, MapAttribute> payloadsByDescription,
                                                  int[] availablePayloadPriorityQueue,
                                                  bool nosync)

        {
            // Works on a list built from the caller's array, which stays untouched; what remains
            // is returned as a new array.
            List<IntegerHolder> availablePayloadsQueue = new List<IntegerHolder>();
            foreach (var payload in availablePayloadPriorityQueue)
            {
                availablePayloadsQueue.Add(new IntegerHolder(payload));
            }

            MediaDescription[] mediaDescriptions = message.MediaDescriptions;
            for (var i = 0; i < mediaDescriptions.Length; i++)
            {
                MapAttribute[] attributes = mediaDescriptions[i].GetRtpMapAttributes();
                List<MapAttribute> attributesToRemove = new List<MapAttribute>();
                foreach (MapAttribute attribute in attributes)
                {
                    // check if we already have it and if we already have it, check if the PT has changed. 
                    MapAttribute currentPayload = null;
                    // The key combines name, clock rate, parameters and codec-specific fmtp
                    // values, so two H264 entries that differ only in packetization-mode count as
                    // different codecs.
                    string payloadDescription = GetAttributeDescription(attribute);

                    // Codec already registered: in sync mode the attribute takes the registered
                    // PT, while in nosync mode it keeps its own. Neither path changes the maps or
                    // the free queue.
                    if (payloadsByDescription.TryGetValue(payloadDescription, out currentPayload))
                    {
                        if (currentPayload.PayloadType != attribute.PayloadType) // We have a conflict!
                        {
                            if (!nosync)
                            {
                                Log.Debug(String.Format("Media Format {0} is already registered with payload type {2}. Updating payload type from {1} to {2}.",
                                            payloadDescription, attribute.PayloadType.ToString(), currentPayload.PayloadType.ToString()));
                                AssignNewPayloadType(attribute, currentPayload.PayloadType, mediaDescriptions[i].Media);
                            }
                            else
                            {
                                Log.Debug(String.Format("Media Format {0} is already registered with payload type {2}. Will retain the mapping to {1} to respect remote offer, but this assignment is not efficient.",
                                            payloadDescription, attribute.PayloadType.ToString(), currentPayload.PayloadType.ToString()));
                            }
                        }

                        continue;
                    }

                    var pt = attribute.PayloadType.ToString();

                    // check if our payload type is being used by a different type of media - if so, use a free dynamic PT!
                    if (payloadsByPT.TryGetValue(pt, out currentPayload))
                    {
                        var payloadDescription2 = GetAttributeDescription(currentPayload);

                        // We know the attribute exists in the payload list, and both PTs do not match (from our if statements above)

                        if (availablePayloadsQueue.Count == 0)
                        {
                            // With no free PT left, the codec is dropped from its media section,
                            // and this happens even when nosync is true.
                            attributesToRemove.Add(attribute);
                            Log.Debug(String.Format("Media Format {0} is already registered with payload type {1}. Media Format {2} cannot be registered with a new payload type because the dynamic payload types have been exhausted (are in use for other codecs). Consider decreasing the number of supported formats. Dynamic mapping reserved types of 1,2,9, 64 and 65 as per RFCs 3551 and RFC 5761 is currently not supported. Overriding static payloads types of 0, 3-18, 25, 26, 28 and 31-34 is also currently not supported. Usage of RTCP-specific payload types in the range 66-95 is not currently supported for multiplexed or non-multiplexed connections.",
                                payloadDescription2, pt, payloadDescription));
                        }
                        else
                        {
                            if (!nosync)
                            {
                                // Takes the front of the free queue, renumbers the attribute, and
                                // registers it under both the new PT and its description.
                                int nextAvailablePT = availablePayloadsQueue[0].Value;
                                string nextAvailablePTString = nextAvailablePT.ToString();

                                availablePayloadsQueue.RemoveAt(0);
                                AssignNewPayloadType(attribute, nextAvailablePT, mediaDescriptions[i].Media);
                                payloadsByPT.Add(nextAvailablePTString, attribute);
                                payloadsByDescription.Add(payloadDescription, attribute);
                                Log.Debug(String.Format("Media Format {0} is already registered with payload type {1}. Media Format {2} has been registered with payload type {3}.",
                                        payloadDescription2, pt, payloadDescription, nextAvailablePTString));
                            }
                            else
                            {
                                // The earlier codec's description entry is replaced by this one
                                // while the PT map still points at the earlier attribute. This
                                // attribute keeps its PT and no free PT is consumed.
                                payloadsByDescription.Remove(payloadDescription2);
                                payloadsByDescription.Add(payloadDescription, attribute);
                                Log.Debug(String.Format("Media Format {0} is already registered with payload type {1}. Media Format updated to {2}.",
                                            payloadDescription2, pt, payloadDescription));
                            }
                        }
                    }
                    else // can't find PT
                    {
                        // First add it to our map of registered PTs, so that we don't try to reassign it later on.

                        payloadsByPT.Add(pt, attribute);

                        payloadsByDescription.Add(payloadDescription, attribute);

                        // Remove any mention of this in the priority queue so it's harder to accidentally reassign against it in the future
                        List<IntegerHolder> availablePayloadsToRemove = new List<IntegerHolder>();
                        foreach (IntegerHolder availablePayload in availablePayloadsQueue)
                        {
                            // if found payload is already assigned to a known Static or Dynamic PT, then remove it from the available queue assets, so it is not immediately reassigned on later offer/answer exchanges.
                            if (attribute.PayloadType == availablePayload.Value)
                            {
                                availablePayloadsToRemove.Add(availablePayload);
                            }
                        }

                        // Removal runs as a second pass because a List cannot be modified while a
                        // foreach over it is running.
                        foreach (IntegerHolder currentAvailablePayload in availablePayloadsToRemove)
                        {
                            availablePayloadsQueue.Remove(currentAvailablePayload);
                        }
                    }
                }

                // clear any payloads that could not be synchronised 
                foreach (MapAttribute attribute in attributesToRemove)
                {
                    mediaDescriptions[i].RemoveMediaAttribute(attribute);
                }
                attributesToRemove.Clear();
            }

            // Returns the remaining queue in its original order. Example: if a full 69-entry queue
            // loses only 96, the result starts at 97 and has 68 entries.
            int[] result = new int[availablePayloadsQueue.Count];

            for (var i = 0; i < result.Length; i++)
            {
                result[i] = availablePayloadsQueue[i].Value;
            }

            return result;
        }

        /// <summary>
        /// Builds the _PayloadsByDescription key: name/clockrate, then /parameters when set, then
        /// the codec-specific values joined with ';'. Example: an H264 attribute at clock rate
        /// 90000 with no parameters and no fmtp gives a key ending
        /// "/90000;packetization-mode=0;profile-level-id=42000A".
        /// </summary>
        internal static string GetAttributeDescription(MapAttribute attribute)
        {
            var payloadDescription = attribute.FormatName + "/" + attribute.ClockRate.ToString();
            if (attribute.FormatParameters != null)
            {
                payloadDescription += "/" + attribute.FormatParameters;
            }
            var formatSpecificParameters = ExtractFormatSpecificParametersFromAttribute(attribute);
            if (formatSpecificParameters.Length == 0)
            {
                return payloadDescription;
            }
            return payloadDescription + ";" + String.Join(";", formatSpecificParameters);
        }

        /// <summary>
        /// Empties the remote candidate list and the secondary-component list only; descriptions,
        /// payload maps and session counters are left as they are.
        /// </summary>
        public void Clear()
        {
            _RemoteCandidates.Clear();
            _DisableSecondaryComponents.Clear();
        }

        /// <summary>
        /// Reduces fmtp values to the pieces that tell codec configurations apart. H264, H265 and
        /// VP9 keep only their listed keys and fill in defaults when those keys are absent. The
        /// VP8, Opus, PCMA, PCMU and L16 names contribute nothing, and any other codec keeps every
        /// ';'-separated piece as written.
        /// </summary>
        public static string[] ExtractFormatSpecificParametersFromAttribute(MapAttribute attribute)
        {
            var result = new List<String>();
            var formatSpecificParameters = new String[0];
            var formatParametersAttribute = attribute.RelatedFormatParametersAttribute;

            // With no fmtp, or no parameters in it, the split stays empty: the listed codecs then
            // get only their defaults and other codecs get nothing.
            if (formatParametersAttribute != null && formatParametersAttribute.FormatSpecificParameters != null)
            {
                formatSpecificParameters = formatParametersAttribute.FormatSpecificParameters.Split(';');
            }

            if (attribute.FormatName.Equals(VideoFormat.H264Name, StringComparison.InvariantCultureIgnoreCase))
            {
                var packetizationMode = "packetization-mode=0";
                var profileLevelId = "profile-level-id=42000A";

                foreach (var param in formatSpecificParameters)
                {
                    // Pieces without '=' are ignored. Keys are compared exactly and untrimmed, so
                    // " packetization-mode=1" with a leading space leaves the default in place.
                    if (!String.IsNullOrEmpty(param) && param.IndexOf("=", StringComparison.InvariantCultureIgnoreCase) != -1)
                    {
                        var keyValue = param.Split('=');
                        if (keyValue[0] == "packetization-mode")
                        {
                            // The whole piece is kept, and a later duplicate key overwrites an
                            // earlier one.
                            packetizationMode = param;
                        }
                        else if (keyValue[0] == "profile-level-id")
                        {
                            profileLevelId = param;
                        }
                    }
                }

                // Output order is fixed whatever the input order, so equal configurations always
                // produce equal keys.
                result.Add(packetizationMode);
                result.Add(profileLevelId);
            }
            else if (attribute.FormatName.Equals(VideoFormat.H265Name, StringComparison.InvariantCultureIgnoreCase))
            {
                var profileId = "profile-id=1";
                var levelId = "level-id=93";
                var tierFlag = "tier-flag=0";

                foreach (var param in formatSpecificParameters)
                {
                    if (!String.IsNullOrEmpty(param) && param.IndexOf("=") != -1)
                    {
                        var keyValue = param.Split('=');
                        if (keyValue[0] == "profile-id")
                        {
                            profileId = param;
                        }
                        else if (keyValue[0] == "level-id")
                        {
                            levelId = param;
                        }
                        else if (keyValue[0] == "tier-flag")
                        {
                            tierFlag = param;
                        }
                    }
                }

                // Fixed order of profile-id, level-id, then tier-flag, with the defaults above
                // filling any key that is missing.
                result.Add(profileId);
                result.Add(levelId);
                result.Add(tierFlag);
            }
            else if (attribute.FormatName.Equals(VideoFormat.Vp9Name, StringComparison.InvariantCultureIgnoreCase))
            {
                var profileId = "profile-id=0";

                foreach (var param in formatSpecificParameters)
                {
                    if (!String.IsNullOrEmpty(param) && param.IndexOf("=") != -1)
                    {
                        var keyValue = param.Split('=');
                        if (keyValue[0] == "profile-id")
                        {
                            profileId = param;
                        }
                    }
                }

                result.Add(profileId);
            }
            else if (!attribute.FormatName.Equals(VideoFormat.Vp8Name, StringComparison.InvariantCultureIgnoreCase) &&
                     !attribute.FormatName.Equals(AudioFormat.OpusName, StringComparison.InvariantCultureIgnoreCase) &&
                     !attribute.FormatName.Equals(AudioFormat.PcmaName, StringComparison.InvariantCultureIgnoreCase) &&
                     !attribute.FormatName.Equals(AudioFormat.PcmuName, StringComparison.InvariantCultureIgnoreCase) &&
                     !attribute.FormatName.Equals(AudioFormat.L16Name, StringComparison.InvariantCultureIgnoreCase))
            {
                // Every piece is kept in input order, including empty ones from ";;", so
                // reordering the same values yields a different key.
                foreach (var param in formatSpecificParameters)
                {
                    result.Add(param);
                }
            }

            return result.ToArray();
        }

        #region ISessionDescriptionManager Members

        /// <summary>
        /// Local sections return null at once. For remote sections, candidates are added before the
        /// policy check, so they stay recorded even when an Error is returned; a null result means
        /// success.
        /// </summary>
        protected override Error ProcessSdpMediaDescriptionForStream(
            Stream stream, MediaDescription sdpMediaDescription, int sdpMediaIndex, bool isLocalDescription, bool isRenegotiation)
        {
            if (isLocalDescription)
            {
                return null;
            }

            var bothMultiplexed = sdpMediaDescription.RtcpMultiplexingSupported;

            Sdp.Attribute[] candidateAttributes = sdpMediaDescription.GetCandidateAttributes();
            if (candidateAttributes != null)
            {
                foreach (Sdp.Ice.CandidateAttribute candidateAttribute in candidateAttributes)
                {
                    Candidate candidate = new Candidate();
                    candidate.SdpMediaIndex = sdpMediaIndex;
                    candidate.SdpCandidateAttribute = candidateAttribute;

                    _RemoteCandidates.Add(candidate);
                }
            }

            // Application streams skip the multiplexing checks entirely.
            if (stream.Type != StreamType.Application) // don't care about multiplexing if we only have a data stream
            {
                if (!bothMultiplexed && MultiplexPolicy == MultiplexPolicy.Required)
                {
                    return new Error(
                        ErrorCode.ConnectionInvalidArchitecture,
                        new Exception("Local policy requires Rtcp component multiplexing, but peer does not support it."));
                }
                // Under Required with multiplexing supported nothing is recorded; only Negotiated
                // adds the stream to the secondary-component list.
                if (bothMultiplexed && MultiplexPolicy == MultiplexPolicy.Negotiated)
                {
                    _DisableSecondaryComponents.Add(new Pair<Stream, int>(stream, sdpMediaIndex));
                }
            }

            return null;
        }

        #endregion

        /// <summary>
        /// Removes every media description, then re-adds the same descriptions through
        /// AddMediaDescriptions, which decides their final order.
        /// </summary>
        private void SortMediaDescriptions(Sdp.Message msg)
        {
            MediaDescription[] mds = msg.MediaDescriptions;
            foreach (MediaDescription md in mds)
            {
                msg.RemoveMediaDescription(md);
            }
            AddMediaDescriptions(msg, mds);
        }

        public SessionDescription RemoteDescription => _RemoteDescription;

        public SessionDescription LocalDescription => _LocalDescription;

        /// <summary>
        /// Returns true only when this call accepted the description and both a local and a remote
        /// description are now stored. Any description that is not an offer, local or remote and
        /// even a discarded one, sets OriginalSignallingExchangeComplete.
        /// </summary>
        public bool SetDescription(SessionDescription description, bool local)
        {
            bool readyForMediaConnection = false;

            if (local)
            {
                _LocalDescription = description;
                readyForMediaConnection = true;
            }
            else
            {
                var oldSessionInfo = _RemoteDescription;
                // incomingSessionId holds the stored remote's ID, or -1 when none is stored, and
                // newSessionId holds the arriving one; a change between two known IDs is logged
                // and the description is not stored.
                long incomingSessionId = oldSessionInfo == null ? -1 : oldSessionInfo.SessionId;
                long newSessionId = description.SdpMessage == null ? -1 : description.SessionId;

                long incomingSessionVersion = description.SdpMessage == null ? -1 : description.SessionVersion;
                long oldSessionVersion = oldSessionInfo == null ? -1 : oldSessionInfo.SessionVersion;

                if (incomingSessionId != -1 && incomingSessionId != newSessionId)
                {
                    _log.Error("SDP session ID changed in remote description. Cannot renegotiate.");
                }
                else if (incomingSessionVersion > oldSessionVersion)
                {
                    // Only a strictly newer version replaces the stored remote. Example: with
                    // version 2 stored, an arriving 2 is discarded as stale and an arriving 3 is
                    // stored. A first remote with an SdpMessage passes whenever its version is 0
                    // or more, against the -1 default.
                    _RemoteDescription = description;
                    readyForMediaConnection = true;
                }
                else
                {
                    _log.Debug(String.Format("Received SDP message with Id {0} and version {1}, but existing remote description has version {2}. Discarding stale received description.",
                        newSessionId.ToString(), incomingSessionVersion.ToString(), oldSessionVersion.ToString()));
                }
            }

            // get the PT mappings straight for remote offers only
            if (!description.IsOffer)
                OriginalSignallingExchangeComplete = true;
            else if (!local && readyForMediaConnection)
            {
                // Create empty payload maps and a new dynamic priority queue to fill for the remote offer
                // We need this to be empty, and these need to start empty when we call SynchroniseRtpHeaderExtensions,
                // because some of the offerer's payload IDs are going to be the same as ours, and just going to get overwritten.
                // We can handle this by removing everything from our caches, starting empty and reinitialising everything from the remote offer.

                _PayloadsByDescription.Clear();
                _PayloadsByPT.Clear();
                _AvailablePayloadsPriority = CreateDynamicPayloadPriorityQueue();
                // nosync true keeps the offer's own numbers and drops a codec only when a clash
                // leaves no free PT. The following CreateAnswer synchronises against these maps
                // without clearing them.
                _AvailablePayloadsPriority = SynchronisePayloads(description.SdpMessage, _PayloadsByPT, _PayloadsByDescription, _AvailablePayloadsPriority, true);
            }

            if (readyForMediaConnection && _LocalDescription != null && RemoteDescription != null)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Removes the L16 format from a local audio description when the stream has L16 disabled;
        /// otherwise the description is left unchanged.
        /// </summary>
        protected override void UpdateLocalAudioDescription(MediaDescription mediaDescription, AudioStream audioStream)
        {
            if (audioStream.L16Disabled)
            {
                mediaDescription.PurgeFormat(AudioFormat.L16Name);
            }
        }
    }
}
