/*
 * Keeps SDP BUNDLE grouping and stream transports consistent during offer/answer.
 * UpdateDescription is the entry point when a local description is built: an initial offer gets
 * new group attributes from UpdateLocalOfferDescription, while an answer or later offer copies the
 * groups found in the reference description through ExtractBundleGroups and
 * UpdateLocalAnswerOrSubsequentOfferDescription. ProcessRemoteAnswer checks a remote answer's
 * groups against the local offer and, through BundleStreams and MakeMediaBundleOnly, rewrites
 * non-tagged media sections to carry the tagged section's transport attributes.
 * ReassignTransportsAndUpdateProperties then moves bundled streams onto the tagged stream's
 * transports and reports which transports were replaced and which streams stayed outside any
 * group.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using VALMEBEX.BelneLio.Sdp;
using VALMEBEX.BelneLio.Sdp.Ice;
using VALMEBEX.BelneLio.Rtp;

namespace VALMEBEX.BelneLio
{
    /// <summary>
    /// This class manages bundling in a Connection.
    /// </summary>
    internal class BundleDescriptionManager
    {
        /// <summary>
        /// Modifies description in place. A null referenceDescription on an offer marks the initial
        /// offer; in every other case the reference description's groups are mapped onto streams by
        /// mid and reused.
        /// </summary>
        public static void UpdateDescription(SessionDescription description, BundlePolicy policy, SessionDescription referenceDescription, Stream[] streams)
        {
            BundleGroup[] referenceBundleGroups = null;
            if (description.IsOffer && referenceDescription == null)
            {
                // The offer being generated at the moment is the initial offer (RFC 8843).
                UpdateLocalOfferDescription(description, policy);
            }
            else
            {
                // The offer being generated at the moment is is either an updated local offer or remote answer.
                // This method will not modify the description if bundling policy is "Disabled" or
                // policy is "MaxBundle" in which case non bundled streams will be removed.

                referenceBundleGroups = ExtractBundleGroups(referenceDescription, streams);
                // IsOffer is passed on only to pick the wording of the errors and log messages
                // raised under the Disabled policy.
                UpdateLocalAnswerOrSubsequentOfferDescription(description, policy, referenceBundleGroups, description.IsOffer);
            }
        }

        /// <summary>
        /// Reads the group attributes already present in description and returns a pair. The first
        /// item holds one triple per redundant core transport of each rewritten non-tagged stream:
        /// the transport being dropped, the tagged stream's RTP core transport that replaces it,
        /// and the stream's index. The second item holds the streams that matched no group.
        /// Streams, transports and candidates are changed in place along the way.
        /// </summary>
        internal static Pair<Triple<CoreTransport, CoreTransport, IntegerHolder>[], Stream[]> ReassignTransportsAndUpdateProperties(SessionDescription description, Stream[] streams, bool isLocal)
        {
            VALMEBEX.BelneLio.Sdp.BundleGroup[] bundleGroups = description.SdpMessage.BundleGroups;

            // Retarget transports of all bundled streams to the transports of the tagged m-section in their bundles
            List<Stream> bundleStreams = new List<Stream>();
            Stream taggedStream = null;

            var coreTransportsToReplace = new List<Triple<CoreTransport, CoreTransport, IntegerHolder>>();

            // Starts with every stream, and each one matched into a group is removed, so what
            // remains at the end is the unbundled set.
            var leftoverStreams = new List<Stream>(streams);

            // The first mid listed in each group is treated as the tagged m-section whose
            // transports the other members will share.
            foreach (VALMEBEX.BelneLio.Sdp.BundleGroup group in bundleGroups)
            {
                // Prepare the streams in the bundle
                string taggedMediaStreamIdentification = group.Mids[0];

                // Every stream is checked against the group. The one with the tagged mid is
                // remembered, and each stream whose mid appears anywhere in the group, the tagged
                // one included, is collected.
                foreach (Stream stream in streams)
                {
                    if (stream.MediaStreamIdentification == taggedMediaStreamIdentification)
                    {
                        taggedStream = stream;
                    }

                    bool found = false;
                    int i = 0;
                    // Linear search over the group's mids that stops at the first match, so a
                    // stream is added at most once per group.
                    while (!found && i < group.Mids.Length)
                    {
                        if (stream.MediaStreamIdentification == group.Mids[i])
                        {
                            found = true;
                            bundleStreams.Add(stream);

                            leftoverStreams.Remove(stream);
                        }
                        else
                        {
                            i++;
                        }
                    }
                }

                // Configure the header extension registry for the header extension unification
                var headerExtensionRegistry = taggedStream.CoreTransportRtp.BundleTransport.HeaderExtensionRegistry;
                foreach (Stream st in bundleStreams)
                {
                    // The tagged stream keeps its own transports; only the other members are
                    // rewritten.
                    if (st.MediaStreamIdentification != taggedStream.MediaStreamIdentification)
                    {
                        // In an offer whose group is not bundle-only, the members keep their own
                        // transports and settings. They are moved only when the group is
                        // bundle-only or the description is an answer.
                        if (group.BundleOnly || !description.IsOffer)
                        {
                            // We take these properties from the tagged media description when he bundled description
                            // is processed for the first time.
                            st.UseDtls = taggedStream.UseDtls;

                            // Application streams keep their own SDES setting, while DTLS use and
                            // encryption modes are copied for every stream type.
                            if (st.Type != StreamType.Application)
                            {
                                st.UseSdes = taggedStream.UseSdes;
                            }

                            st.EncryptionModes = taggedStream.EncryptionModes;

                            // Each redundant core transport of the stream is queued for
                            // replacement by the tagged stream's RTP core transport, together with
                            // the stream's index.
                            var redundantCoreTransports = st.RedundantCoreTransports;
                            foreach (CoreTransport coreTransport in redundantCoreTransports)
                            {
                                if (st.Type == StreamType.Audio || st.Type == StreamType.Video)
                                {
                                    // For audio and video, the header extension registries of the
                                    // stream's transports are passed to Unify on the tagged
                                    // transport's registry. Nothing is unified when the tagged
                                    // transport has no registry.
                                    if (headerExtensionRegistry != null)
                                    {
                                        foreach (var ct in redundantCoreTransports)
                                        {
                                            var her = ct.BundleTransport.HeaderExtensionRegistry;
                                            if (her != null)
                                            {
                                                headerExtensionRegistry.Unify(her);
                                            }
                                        }
                                    }
                                }

                                coreTransportsToReplace.Add(new Triple<CoreTransport, CoreTransport, IntegerHolder>(coreTransport, taggedStream.CoreTransportRtp, new IntegerHolder(st.Index)));
                            }

                            // The stream's own component 1 local candidates are erased before it
                            // is switched to the tagged stream's RTP and RTCP core transports and
                            // local parameters.
                            st.EraseLocalCandidatesForComponent(1);
                            st.Bundled = true;
                            st.CoreTransportRtp = taggedStream.CoreTransportRtp;
                            st.CoreTransportRtcp = taggedStream.CoreTransportRtcp;
                            st.CopyLocalParameters(taggedStream);

                            if (st.Type == StreamType.Audio)
                            {
                                // if transports are already bundled, retarget to new transports
                                var audioBasedTransport = ((AudioStream)st).RtpTransport;
                                // RTP and RTCP are both pointed at the RTP core transport's ICE
                                // transport, so both flow over the single bundled path. A stream
                                // with no RTP transport yet is left alone.
                                if (audioBasedTransport != null)
                                {
                                    audioBasedTransport.RtpTransport = st.CoreTransportRtp.IceTransport;
                                    audioBasedTransport.RtcpTransport = st.CoreTransportRtp.IceTransport;
                                }
                            }
                            else if (st.Type == StreamType.Video)
                            {
                                // if transports are already bundled, retarget to new transports
                                var videoBasedTransport = ((VideoStream)st).RtpTransport;
                                // This is the same retargeting as for audio: RTP and RTCP share
                                // the bundled ICE transport.
                                if (videoBasedTransport != null)
                                {
                                    videoBasedTransport.RtpTransport = st.CoreTransportRtp.IceTransport;
                                    videoBasedTransport.RtcpTransport = st.CoreTransportRtp.IceTransport;
                                }
                            }
                            else if (st.Type == StreamType.Application)
                            {
                                ((DataStream)st).SctpTransport.InnerTransport = st.CoreTransportRtp.BundleTransport;
                            }
                        }
                    }
                }

                // Per-group state is reset so that the members and tagged stream of one group
                // never carry over into the next.
                bundleStreams.Clear();
                taggedStream = null;
            }

            // With an empty group list, no transports are replaced and every stream is returned as
            // a leftover.
            return new Pair<Triple<CoreTransport, CoreTransport, IntegerHolder>[], Stream[]>(coreTransportsToReplace.ToArray(), leftoverStreams.ToArray());
        }

        private static void ClearConnectionAddress(ConnectionData connectionData)
        {
            // Clear the connection address to avoid comparison failure that occurs when Ice gets enabled
            // after the connection gets estabilished or iceTransport switches from one connection to another.
            if (connectionData != null)
            {
                if (connectionData.AddressType == "IP4")
                {
                    connectionData.ConnectionAddress = "0.0.0.0";
                }
                else if(connectionData.AddressType == "IP6")
                {
                    connectionData.ConnectionAddress = "::";
                }
                else
                {
                    connectionData.ConnectionAddress = "0.0.0.0";
                }
            }
        }

        /// <summary>
        /// Validates the remote answer's bundle groups against the local offer under the given
        /// policy and rewrites localOffer where bundling is accepted. It returns true whenever it
        /// does not throw.
        /// </summary>
        public static bool ProcessRemoteAnswer(SessionDescription localOffer, SessionDescription remoteAnswer,
            BundlePolicy policy, Stream[] streams)
        {         
            // This method handles the following cases:
            //     1) local bundling policy is set to "MaxBundle", remote negotiated bundling with another remote peer
            //     2) local bundling policy is set to "MaxBundle", remote negotiated some streams individually
            //     3) local description contains the same media streams (mids) as remote description
            // It throws an exception in following cases:
            //     1) local bundling policy is set to "MaxBundle" and remote did not negotiate bundling at all or negotiated
            //        a different number of bundles than local description
            //     2) local bundling policy is set to "Balanced"
            // In other cases the description is not modified.
			
            BundleGroup[] bundleGroupsLocal = ExtractBundleGroups(localOffer, streams);
            // Both descriptions are mapped onto the same local streams by mid. Either result is
            // null when its description has no bundle groups.
            BundleGroup[] bundleGroupsRemote = ExtractBundleGroups(remoteAnswer, streams);

            if (policy == BundlePolicy.MaxBundle)
            {
                // MaxBundle requires the answer to keep bundling with exactly as many groups as
                // the offer. For example, two local groups against one remote group, or against
                // none, throws.
                if (bundleGroupsRemote == null || bundleGroupsRemote.Length != bundleGroupsLocal.Length)
                {
                    throw new Exception("Local bundling policy is MaxBundle, but remote eother does not support bundling or changed the number of bundles.");
                }

                // local description already has optimized bundle as result of generating offer so there's nothing to be done here
                return true;
            }
            else if (policy == BundlePolicy.Balanced)
            {
                throw new Exception("Balanced bubndling policy is not supported.");
            }
            else
            {
                // Will be executed in following cases:
                // 1) local bundling policy is set to "MaxCompatibility", or
                // 2) local bundling policy is Disabled and remote indicated support for optional bundling (BUNDLE entity is missing)

                if (bundleGroupsRemote == null || bundleGroupsRemote.Length == 0)
                {
                    /* Remote peer refused bundling. */

                    // We don't consider remote refusal of bundling as a fatal error and continue with unbundled media.

                    if (bundleGroupsLocal != null && bundleGroupsLocal.Length > 0)
                    {
                        Log.Debug("Remote peer indicated it does not support bundling. Bundling will be disabled on this connection.");
                    }

                    // Removing the session-level group attribute leaves the local offer unbundled,
                    // which matches the peer's choice.
                    localOffer.SdpMessage.RemoveSessionAttribute(AttributeType.GroupAttribute);
                }
                else if (bundleGroupsLocal != null && bundleGroupsLocal.Length == bundleGroupsRemote.Length)
                {
                    // Remote peer supports bundling.
                    // Number of bundle groups is expecter to remain the same in the answer.
                    // The groups are expected to appear in the same order as it is expected that peer will make no modifications.

                    for (int bundleIndex = 0; bundleIndex < bundleGroupsLocal.Length; bundleIndex++)
                    {
                        bool found = false;
                        int i = 0;

                        var bundleGroupLocal = bundleGroupsLocal[bundleIndex];
                        var bundleGroupLocalMediaStreamIdentificationTag = bundleGroupLocal.TaggedMSection.MediaStreamIdentification;

                        // Groups are paired by tagged mid rather than by position, so local groups
                        // tagged "0" and "2" still match remote groups listed as "2" then "0".
                        while (!found && i < bundleGroupsRemote.Length)
                        {
                            var bundleGroupRemote = bundleGroupsRemote[i];
                            var bundleGroupRemoteMediaStreamIdentificationTag = bundleGroupRemote.TaggedMSection.MediaStreamIdentification;

                            if (bundleGroupLocalMediaStreamIdentificationTag == bundleGroupRemoteMediaStreamIdentificationTag)
                            {
                                found = true;

                                // Once the tagged mids match, BundleStreams checks the members and
                                // rewrites the local offer's non-tagged media sections.
                                BundleStreams(bundleGroupLocal, bundleGroupRemote, localOffer);
                            }
                            else
                            {
                                i++;
                            }
                        }

                        // A local group whose tagged mid has no counterpart in the answer stops
                        // processing.
                        if (!found)
                        {
                            throw new Exception("Remote peer appears to have mofified tagged m-section for one of th bundle groups. This case is invalid.");
                        }
                    }
                }
                else
                {
                    // Reached when both sides have groups but in different numbers, or when the
                    // local offer has none while the answer has some.
                    throw new Exception("Remote peer modified the number of bundle groups in its answer. Handling this case is not supported.");
                }

                return true;
            }
        }

        /// <summary>
        /// Turns a media section into one that relies on mainBundlingMedia for transport. Its
        /// bundle-category attributes are removed, then rtcp-mux, the ICE ufrag and password, the
        /// DTLS fingerprint and the setup role are copied over from the main section, and its
        /// connection address is cleared. It does not change the port or add a bundle-only
        /// attribute.
        /// </summary>
        internal static void MakeMediaBundleOnly(MediaDescription media, MediaDescription mainBundlingMedia)
        {
            bool isRtcpMultiplexingSupported = false;

            if (mainBundlingMedia.Media.MediaType != CommonConstants.ObtainApplicationString())
            {
                // We take it from the main tagged media description because remote implementations may only keep one of
                // the rtcp-mux lines in the media description
                isRtcpMultiplexingSupported = mainBundlingMedia.RtcpMultiplexingSupported;
            }
            else
            {
                // When the main section is an application section, the media section's own
                // rtcp-mux flag decides.
                isRtcpMultiplexingSupported = media.RtcpMultiplexingSupported;
            }

            // These are read from the main section so every bundled section advertises the same
            // ICE credentials, fingerprint and setup role as the transport they share.
            UfragAttribute iceUfragAttribute = mainBundlingMedia.IceUfragAttribute;
            PasswordAttribute icePasswordAttribute = mainBundlingMedia.IcePasswordAttribute;
            FingerprintAttribute fingerprintAttribute = mainBundlingMedia.FingerprintAttribute;
            SetupAttribute setupAttribute = mainBundlingMedia.SetupAttribute;

            // In order to support the BUNDLE-only feature it is
            // necessary to take all components of the bundle into account
            media.RemoveBundleCategoryAttributes();

            // A false value leaves the flag as RemoveBundleCategoryAttributes left it.
            if (isRtcpMultiplexingSupported)
            {
                media.RtcpMultiplexingSupported = true;
            }

            // Ufrag and password are copied only as a pair; if either is missing on the main
            // section, neither is added.
            if (iceUfragAttribute != null && icePasswordAttribute != null)
            {
                media.AddMediaAttribute(iceUfragAttribute);
                media.AddMediaAttribute(icePasswordAttribute);
            }

            if (fingerprintAttribute != null)
            {
                media.AddMediaAttribute(fingerprintAttribute);
            }

            if (setupAttribute != null)
            {
                media.AddMediaAttribute(setupAttribute);
            }

            // Remote peers will refuse to process descriptions with media-level connection
            // address attributes pointing to the local host even with Port = 0 (BUNDLE-only case).
            BundleDescriptionManager.ClearConnectionAddress(media.ConnectionData);
        }

        /// <summary>
        /// Checks that every stream in the local group has a remote stream with the same mid and a
        /// local media description with that mid, and throws otherwise; it also notes the tagged
        /// stream's description. The final loop then makes every media section of the whole offer
        /// other than the tagged one bundle-only with that description, not only the sections of
        /// this group.
        /// </summary>
        internal static void BundleStreams(BundleGroup localGroup, BundleGroup remoteGroup, SessionDescription localOffer)
        {
            string taggedMediaStreamIdentification = localGroup.TaggedMSection.MediaStreamIdentification;

            Stream[] local_streams = localGroup.Streams;
            Stream[] remote_streams = remoteGroup.Streams;

            MediaDescription[] localOfferDescriptions = localOffer.SdpMessage.MediaDescriptions;

            MediaDescription mediaDescriptionWithGlobalTransportInformation = null;

            foreach (Stream local_stream in local_streams)
            {
                int i = 0;
                int k = 0;
                Stream remote_stream = null;
                MediaDescription localOfferDescription = null;

                for (; remote_stream == null && i < remote_streams.Length; i++)
                {
                    if (remote_streams[i].MediaStreamIdentification == local_stream.MediaStreamIdentification)
                    {
                        remote_stream = remote_streams[i];
                    }
                }

                if (remote_stream == null)
                {
                    throw new Exception("Remote peer appears to have removed streams from a bundle. This case is not supported.");
                }

                // Media descriptions are matched to streams by their mid attribute, and the first
                // match wins.
                while (localOfferDescription == null && k < localOfferDescriptions.Length)
                {
                    if (localOfferDescriptions[k].GetMediaStreamIdentifierAttribute().IdentificationTag == local_stream.MediaStreamIdentification)
                    {
                        localOfferDescription = localOfferDescriptions[k];
                    }

                    k++;
                }

                if (localOfferDescription == null)
                {
                    throw new Exception(string.Format("Cannot find a local media description corresponding to stream with mid {0}.", local_stream.MediaStreamIdentification));
                }

                // The tagged stream's description becomes the source of transport attributes for
                // the rest.
                if (local_stream.MediaStreamIdentification == taggedMediaStreamIdentification)
                {
                    mediaDescriptionWithGlobalTransportInformation = localOfferDescription;
                }
            }

            foreach (var description in localOffer.SdpMessage.MediaDescriptions)
            {
                if (description.GetMediaStreamIdentifierAttribute().IdentificationTag != taggedMediaStreamIdentification)
                {
                    BundleDescriptionManager.MakeMediaBundleOnly(description, mediaDescriptionWithGlobalTransportInformation);
                }
            }
        }

        /// <summary>
        /// Builds the initial offer's groups. With Balanced, every description is grouped by media
        /// type, the first of each type is tagged, and later ones of that type become bundle-only.
        /// With MaxBundle or MaxCompatibility, every description joins the group of the first
        /// description's type, and MaxBundle also makes the others bundle-only on description 0.
        /// For audio a0, video v0 and audio a1, Balanced gives groups a0 a1 and v0, while MaxBundle
        /// gives one group a0 v0 a1. Always returns true.
        /// </summary>
        public static bool UpdateLocalOfferDescription(SessionDescription description, BundlePolicy policy)
        {
            MediaDescription[] mediaDescriptions = description.SdpMessage.MediaDescriptions;
            Dictionary<string, List<string>> groupDictionary = new Dictionary<string, List<string>>(); // map of lists of MIDs keyed by media type
            List<string> group = null;
            string majorMediaType = "";

            for (int i = 0; i < mediaDescriptions.Length; i++)
            {
                MediaDescription mediaDescription = mediaDescriptions[i];
                string mediaStreamIdentificationTag = mediaDescription.GetMediaStreamIdentifierAttribute().IdentificationTag;

                // i == 0 always starts the first group and sets majorMediaType; later descriptions
                // enter here only under Balanced.
                if (i == 0 || policy == BundlePolicy.Balanced) // make first description tagged
                {
                    string mediaType = mediaDescription.Media.MediaType;
                    // A type already seen means this description is not the first of its type. It
                    // is therefore made bundle-only: it gets the bundle-only attribute and port 0,
                    // loses its bundle-category attributes, and has its connection address
                    // cleared.
                    if (groupDictionary.TryGetValue(mediaType, out group))
                    {
                        mediaDescription.AddMediaAttribute(new BundleOnlyAttribute());
                        mediaDescription.Media.TransportPort = 0;

                        mediaDescription.RemoveBundleCategoryAttributes();
                        BundleDescriptionManager.ClearConnectionAddress(mediaDescription.ConnectionData);

                        group.Add(mediaStreamIdentificationTag);

                        // The first mid in the type's list is the tagged one, and rtcp-mux is set
                        // here only when that tagged description supports it.
                        string taggedMid = group[0];

                        foreach (var d in mediaDescriptions)
                        {
                            var desMidAttr = d.GetMediaStreamIdentifierAttribute();
                            if (desMidAttr != null && desMidAttr.IdentificationTag == taggedMid && d.RtcpMultiplexingSupported)
                            {
                                mediaDescription.RtcpMultiplexingSupported = true;
                            }
                        }
                    }
                    else
                    {
                        group = new List<string>();
                        group.Add(mediaStreamIdentificationTag);
                        groupDictionary.Add(mediaType, group);

                        // Under MaxBundle and MaxCompatibility this ends up as the first
                        // description's type, since only i == 0 creates a group there.
                        majorMediaType = mediaType;
                    }
                }
                else if (policy == BundlePolicy.MaxBundle)
                {
                    BundleDescriptionManager.MakeMediaBundleOnly(mediaDescription, mediaDescriptions[0]);

                    // Under MaxBundle, description 0 is the source of transport attributes, and
                    // its type's group collects all mids.
                    group = groupDictionary[majorMediaType];
                    group.Add(mediaStreamIdentificationTag);
                }
                else if (policy == BundlePolicy.MaxCompatibility)
                {
                    // MaxCompatibility only lists the mid in the group and leaves the
                    // description's own transport attributes intact.
                    group = groupDictionary[majorMediaType];
                    group.Add(mediaStreamIdentificationTag);
                }
                else
                {
                    // Any other policy throws here, which happens as soon as a second description
                    // is reached.
                    throw new Exception(string.Format("Unexpected group bundling policy {0}.", policy.ToString()));
                }
            }

            // map media descriptions into SDP
            foreach (List<string> mids in groupDictionary.Values)
            {
                // One session-level group attribute is added per media type, so MaxBundle or
                // MaxCompatibility produce exactly one.
                GroupAttribute bundleGroup = new GroupAttribute(GroupSemanticsType.Bundling, mids.ToArray());
                description.SdpMessage.AddSessionAttribute(bundleGroup);
            }

            return true;
        }

        /// <summary>
        /// Mirrors the reference groups into description. Under Disabled it only checks them: any
        /// bundle-only group throws, an optional one is logged, and nothing is added. Otherwise
        /// each group becomes a group attribute with the tagged mid first, and each member other
        /// than the first description is made bundle-only with description 0 as the source. Always
        /// returns true unless it throws.
        /// </summary>
        public static bool UpdateLocalAnswerOrSubsequentOfferDescription(SessionDescription description, BundlePolicy policy, 
            BundleGroup[] remoteGroups, bool offer)
        {
            MediaDescription[] mediaDescriptions = description.SdpMessage.MediaDescriptions;

            switch (policy)
            {
                case BundlePolicy.Disabled:
                    if (remoteGroups != null)
                    {
                        foreach (BundleGroup br in remoteGroups)
                        {
                            if (br.BundleOnly)
                            {
                                if (offer)
                                {
                                    throw new Exception("Earlier negotiation indicated non-optional bundling support, but current local bundling policy is set to Disabled.");
                                }
                                else
                                {
                                    throw new Exception("Remote peer indicated it requires support for bundling but local bundling policy is set to Disabled.");
                                }
                            }
                        }

                        if (offer)
                        {
                            Log.Debug("Earlier negotiation indicated optional support for bundling but local bundling policy is set to Disabled. Bundling will be disabled for this connection.");
                        }
                        else
                        {
                            Log.Debug("Remote peer indicated optional support for bundling but local bundling policy is set to Disabled. Bundling will be disabled for this connection.");
                        }
                    }

                    return true;

                default:
                    break; // proceed to additional checks
            }

            // A null group list adds nothing and leaves the description unbundled.
            foreach (BundleGroup bundleGroup in remoteGroups ?? new BundleGroup[0])
            {
                Stream[] bundleStreams = bundleGroup.Streams;
                Stream taggedMStream = bundleGroup.TaggedMSection;

                List<string> mids = new List<string>();
                // The tagged mid leads the list, and the rest follow the group's stream order. For
                // example, a group tagged "2" with members "0" and "2" becomes the list "2", "0".
                mids.Add(taggedMStream.MediaStreamIdentification);
                foreach (Stream s in bundleStreams)
                {
                    if (s.MediaStreamIdentification != taggedMStream.MediaStreamIdentification)
                    {
                        mids.Add(s.MediaStreamIdentification);
                    }
                }

                GroupAttribute bundleGroupAttribute = new GroupAttribute(GroupSemanticsType.Bundling, mids.ToArray());
                description.SdpMessage.AddSessionAttribute(bundleGroupAttribute);

                foreach (string mid in mids)
                {
                    bool found = false;
                    for (int i = 0; !found && i < mediaDescriptions.Length; i++)
                    {
                        MediaDescription md = mediaDescriptions[i];

                        string mediaStreamIdentificationTag = md.GetMediaStreamIdentifierAttribute().IdentificationTag;
                        // Description 0 is skipped because it supplies the transport attributes
                        // that MakeMediaBundleOnly copies.
                        if (mid == mediaStreamIdentificationTag && i != 0)
                        {
                            BundleDescriptionManager.MakeMediaBundleOnly(md, mediaDescriptions[0]);
                        }
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Maps each SDP group onto the given streams by mid. Members keep the order of streams,
        /// TaggedMSection is the stream whose mid matches the group's tagged m-section, and streams
        /// matching no mid are left out. Returns null when the SDP has no groups, and throws when a
        /// group's tagged mid has no stream.
        /// </summary>
        internal static BundleGroup[] ExtractBundleGroups(SessionDescription description, Stream[] streams)
        {
            VALMEBEX.BelneLio.Sdp.BundleGroup[] descriptionBundleGroups = description.SdpMessage.BundleGroups;
            if(descriptionBundleGroups == null)
            {
                return null;
            }
            List<BundleGroup> bundleGroups = new List<BundleGroup>();
            BundleGroup bundleGroup = null;
            string taggedMid = "";
            string[] mids = null;
            string mid = "";

            foreach (VALMEBEX.BelneLio.Sdp.BundleGroup group in descriptionBundleGroups)
            {
                taggedMid = group.TaggedMSection.GetMediaStreamIdentifierAttribute().IdentificationTag;
                mids = group.Mids;
                bundleGroup = new BundleGroup();

                foreach (Stream stream in streams)
                {
                    bool found = false;
                    int i = 0;
                    while (!found && i < mids.Length)
                    {
                        mid = mids[i];
                        if (stream.MediaStreamIdentification == mid)
                        {
                            found = true; bundleGroup.Add(stream);

                            if (mid == taggedMid)
                            {
                                bundleGroup.TaggedMSection = stream;
                            }

                            if (group.BundleOnly)
                            {
                                bundleGroup.BundleOnly = true;
                            }
                        }
                        else { i++; }
                    }
                }

                // This is checked per group after the stream scan, and one missing tagged stream
                // fails the whole extraction.
                if (bundleGroup.TaggedMSection == null)
                {
                    throw new Exception(string.Format("Could not find a stream with mid {0}.", taggedMid));
                }

                bundleGroups.Add(bundleGroup);
            }

            return bundleGroups.ToArray();
        }
    }
}
