/*
 * Keeps the local streams of a connection and matches them against SDP media descriptions. Streams
 * are held in a dictionary by Id, supplied by the subclass, and in ordered lists: one for all
 * streams and one per type. AddStream and RemoveStream update both and reset the stream matcher,
 * which maps local stream positions to media description positions. ProcessDescription validates a
 * description, rebuilds the matcher indexes for offers, then matches audio, video and data
 * streams, in that order, handing each pair to the subclass and to the stream. It may then strip
 * transport-cc from a local offer. Other members find new and removed streams in a renegotiated
 * remote description, reorder media descriptions into offerer order, and rewrite the local
 * description's username and codec lists.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using VALMEBEX.BelneLio.Sdp;

namespace VALMEBEX.BelneLio
{
    internal abstract class SessionDescriptionManagerBase<TStream, TAudioStream, TVideoStream, TDataStream, TDataChannel>
        where TStream : StreamBase
        where TAudioStream : TStream, IAudioStream
        where TVideoStream : TStream, IVideoStream
        where TDataStream : TStream, IDataStream<TDataChannel>
        where TDataChannel : IDataChannel<TDataChannel>
    {
        /// <summary>
        /// Created with 0 streams and resized by ResetStreamMatcher on each add or remove;
        /// ProcessDescription records pairings in it that AddMediaDescriptions later reads.
        /// </summary>
        protected SessionDescriptionStreamMatcher<TStream> _StreamMatcher;
        /// <summary>
        /// Becomes true once any matched video stream reports LocalCouldBenefitFromTrasnportCC and
        /// is not reset in this class; while it is false, local offers lose transport-cc on audio
        /// and video.
        /// </summary>
        private bool _transportCCUseful = false;

        protected abstract TStream[] AudioStreams { get; }

        protected abstract TStream[] VideoStreams { get; }

        protected abstract TStream[] DataStreams { get; }

        protected abstract Dictionary<string, TStream> Streams { get; }

        public SessionDescriptionManagerBase()
        {
            _StreamMatcher = new SessionDescriptionStreamMatcher<TStream>(0);
        }

        /// <summary>
        /// The lists keep insertion order, which fixes each stream's position within its type;
        /// MatchAndProcessDescriptionPerType passes that position to the matcher.
        /// </summary>
        protected List<TStream> _StreamIndex = new List<TStream>();
        protected List<TStream> _AudioStreamIndex = new List<TStream>();
        protected List<TStream> _VideoStreamIndex = new List<TStream>();
        protected List<TStream> _DataStreamIndex = new List<TStream>();


        /// <summary>
        /// Only audio, video and application streams are accepted; any other type throws.
        /// </summary>
        private void AddToIndex(TStream stream)
        {
            _StreamIndex.Add(stream);
            if (stream.Type == StreamType.Audio)
            {
                _AudioStreamIndex.Add(stream);
            }
            else if (stream.Type == StreamType.Video)
            {
                _VideoStreamIndex.Add(stream);
            }
            else if (stream.Type == StreamType.Application)
            {
                _DataStreamIndex.Add(stream);
            }
            else
            {
                throw new Exception("Unsupported stream type.");
            }
        }

        /// <summary>
        /// A stream of Video type must also be a TVideoStream, and one of Application type a
        /// TDataStream, or the casts throw; the casts return the same reference, so Remove still
        /// finds it.
        /// </summary>
        private void RemoveFromIndex(TStream stream)
        {
            _StreamIndex.Remove(stream);
            if (stream.Type == StreamType.Audio)
            {
                _AudioStreamIndex.Remove(stream);
            }
            else if (stream.Type == StreamType.Video)
            {
                _VideoStreamIndex.Remove((TStream)(Object)((TVideoStream)(Object)stream));
            }
            else if (stream.Type == StreamType.Application)
            {
                _DataStreamIndex.Remove((TStream)(Object)((TDataStream)(Object)stream));
            }
            else
            {
                throw new Exception("Unsupported stream type.");
            }
        }

        /// <summary>
        /// Maps a local stream position to the position the offer gave it, as recorded by
        /// SetMatchingIndexes.
        /// </summary>
        internal int GetOffererStreamIndexFor(int answererStreamIndex)
        {
            return _StreamMatcher.GetOffererStreamIndexFor(answererStreamIndex);
        }

        /// <summary>
        /// Resizes the matcher to the stream count, then fills its local indexes from streams and,
        /// if that succeeds, its offerer indexes from descriptions; the first error is returned.
        /// </summary>
        internal Error PopulateStreamTypeIndexes(MediaDescription[] descriptions, List<TStream> streams, SessionDescriptionStreamMatcher<TStream> streamMatcher)
        {
            streamMatcher.Reset(streams.Count);

            Error error = streamMatcher.PopulateInternalStreamTypeIndexes(streams);
            if (error == null)
            {
                error = streamMatcher.PopulateOffererStreamTypeIndexes(descriptions);
            }

            return error;
        }

        /// <summary>
        /// Dictionary.Add throws on a duplicate Id before the indexes change, so a stream cannot be
        /// indexed twice this way.
        /// </summary>
        public void AddStream(TStream stream)
        {
            Streams.Add(stream.Id, stream);
            AddToIndex(stream);
            ResetStreamMatcher();
        }

        /// <summary>
        /// Returns false and changes nothing when no stream has this Id; the dictionary is searched
        /// by Id, but the index lists remove the instance passed in.
        /// </summary>
        public Boolean RemoveStream(TStream stream)
        {
            // remove the stream.
            if (Streams.Remove(stream.Id))
            {
                RemoveFromIndex(stream);
                ResetStreamMatcher();
                return true;
            }
            return false;
        }

        /// <summary>
        /// Compares a remote description with the existing streams by mid. On renegotiation, each
        /// media description is looked up by mid: known streams are marked found, unknown mids
        /// become new StreamDescriptions, and existing streams that are never found are returned as
        /// removed. Otherwise, each media description assigns its mid to the local stream at the
        /// same position within its type. A description without a mid gets the type string followed
        /// by its per-type position.
        /// </summary>
        internal Pair<StreamDescription[], Object[]> ParseSessionDescriptionForStreamChangesAndUpdateMids(SessionDescription newRemoteDescription, TStream[] existingAudioStreams, TStream[] existingVideoStreams, TStream[] existingDataStreams)
        {
            var isRenegotiation = newRemoteDescription.Renegotiation;
            var sessionMediaDescriptions = newRemoteDescription.SdpMessage.MediaDescriptions;
            var existingStreams = new Dictionary<string, TStream>();

            // Populate existing streams by their media stream identification.
            int audioStreamCount = -1, dataStreamCount = -1, videoStreamCount = -1;
            // Streams with an empty mid cannot be matched and are left out; a mid shared across
            // types keeps the last stream written.
            foreach (var stream in existingAudioStreams)
            {
                if (!String.IsNullOrEmpty(stream.MediaStreamIdentification))
                {
                    existingStreams[stream.MediaStreamIdentification] = stream;
                }
            }
            foreach (var stream in existingVideoStreams)
            {
                if (!String.IsNullOrEmpty(stream.MediaStreamIdentification))
                {
                    existingStreams[stream.MediaStreamIdentification] = stream;
                }
            }
            foreach (var stream in existingDataStreams)
            {
                if (!String.IsNullOrEmpty(stream.MediaStreamIdentification))
                {
                    existingStreams[stream.MediaStreamIdentification] = stream;
                }
            }

            var foundStreams = new List<TStream>();
            var newStreams = new List<StreamDescription>();

            foreach (var mediaDescription in sessionMediaDescriptions)
            {
                var streamType = mediaDescription.Media.MediaType;

                var mediaStreamIdAttribute = mediaDescription.GetMediaStreamIdentifierAttribute();
                var mid = string.Empty;
                if (mediaStreamIdAttribute != null)
                {
                    mid = mediaStreamIdAttribute.IdentificationTag;
                }

                // The media type is trimmed before comparison, so surrounding spaces do not
                // trigger the unsupported-type exception.
                streamType = streamType.Trim();
                if (streamType == CommonConstants.ObtainAudioString())
                {
                    // Counters start at -1, so the first audio section has position 0; a second
                    // audio section without a mid gets the audio string followed by 1.
                    ++audioStreamCount;
                    if (mid == string.Empty)
                    {
                        mid = CommonConstants.ObtainAudioString() + audioStreamCount;
                    }

                    if (isRenegotiation)
                    {
                        ProcessMSection(foundStreams, newStreams, existingStreams, mediaDescription, mid);
                    }
                    else
                    {
                        // Initial negotiation needs a local stream for every section of this type;
                        // for example, a third audio section against two local audio streams
                        // throws.
                        if (audioStreamCount >= existingAudioStreams.Length)
                        {
                            throw new Exception(string.Format("Session description contains more {0} streams than are available locally.", streamType));
                        }
                        existingAudioStreams[audioStreamCount].MediaStreamIdentification = mid;
                    }
                }
                else if (streamType == CommonConstants.ObtainVideoString())
                {
                    ++videoStreamCount;
                    if (mid == string.Empty)
                    {
                        mid = CommonConstants.ObtainVideoString() + videoStreamCount;
                    }

                    if (isRenegotiation)
                    {
                        ProcessMSection(foundStreams, newStreams, existingStreams, mediaDescription, mid);
                    }
                    else
                    {
                        if (videoStreamCount >= existingVideoStreams.Length)
                        {
                            throw new Exception(string.Format("Session description contains more {0} streams than are available locally.", streamType));
                        }
                        existingVideoStreams[videoStreamCount].MediaStreamIdentification = mid;
                    }
                }
                else if (streamType == CommonConstants.ObtainApplicationString())
                {
                    ++dataStreamCount;
                    if (mid == string.Empty)
                    {
                        mid = CommonConstants.ObtainApplicationString() + dataStreamCount;
                    }

                    if (isRenegotiation)
                    {
                        ProcessMSection(foundStreams, newStreams, existingStreams, mediaDescription, mid);
                    }
                    else
                    {
                        if (dataStreamCount >= existingDataStreams.Length)
                        {
                            throw new Exception(string.Format("Session description contains more {0} streams than are available locally.", streamType));
                        }
                        existingDataStreams[dataStreamCount].MediaStreamIdentification = mid;
                    }
                }
                else
                {
                    // Any media type other than audio, video or application aborts the whole
                    // parse.
                    throw new Exception(string.Format("Unsupported stream type {0}", streamType));
                }
            }

            // Found streams are taken out of the map, leaving only existing streams with no
            // matching section.
            foreach (var stream in foundStreams)
            {
                existingStreams.Remove(stream.MediaStreamIdentification);
            }

            var removedStreams = new List<Object>();
            foreach (var stream in existingStreams.Values)
            {
                removedStreams.Add(stream);
            }

            // The first item holds descriptions for sections with unknown mids; the second holds
            // streams that are no longer described.
            return new Pair<StreamDescription[], Object[]>(newStreams.ToArray(), removedStreams.ToArray());
        }

        /// <summary>
        /// A mid already held by an existing stream marks that stream as kept; any other mid
        /// becomes a new StreamDescription built from the section.
        /// </summary>
        private void ProcessMSection(List<TStream> foundStreams, List<StreamDescription> newStreams, Dictionary<string, TStream> streamsByMid, MediaDescription mSection, string mid)
        {
            TStream foundStream = null;
            if (streamsByMid.TryGetValue(mid, out foundStream))
            {
                foundStreams.Add(foundStream);
            }
            else
            {
                newStreams.Add(new StreamDescription(mSection));
            }
        }

        /// <summary>
        /// Puts the description built for local position nInd at the offerer's position; for
        /// example, with the mapping 0→1 and 1→0, [A, B] is added as B then A. The mapping must
        /// send each index to a distinct slot in 0..n-1, or a slot stays null or the index falls
        /// out of range.
        /// </summary>
        internal void AddMediaDescriptions(Sdp.Message msg, Sdp.MediaDescription[] descriptions)
        {
            int nCount = descriptions.Length;
            MediaDescription[] descriptionsWithRightOrder = new MediaDescription[nCount];
            for (int nInd = 0; nInd < nCount; nInd++)
            {
                int nSendOrder = _StreamMatcher.GetOffererStreamIndexFor(nInd);
                descriptionsWithRightOrder[nSendOrder] = descriptions[nInd];
            }
            foreach (var description in descriptionsWithRightOrder)
            {
                msg.AddMediaDescription(description);
            }
        }

        /// <summary>
        /// The constructor already sets _StreamMatcher, so the else branch matters only if a
        /// subclass clears it.
        /// </summary>
        private void ResetStreamMatcher()
        {
            if (_StreamMatcher != null)
            {
                _StreamMatcher.Reset(Streams.Count);
            }
            else
            {
                _StreamMatcher = new SessionDescriptionStreamMatcher<TStream>(Streams.Count);
            }
        }

        /// <summary>
        /// Returns null on success, or the first Error from validation, matcher setup or per-type
        /// matching; no later step runs after an error.
        /// </summary>
        public Error ProcessDescription(SessionDescription description, bool isLocalDescription)
        {
            Error error = ValidateBaseDescription(description, isLocalDescription);
            if (error != null)
            {
                return error;
            }

            Sdp.MediaDescription[] descriptions = description.SdpMessage.MediaDescriptions;

            // Only offers rebuild the matcher indexes; an answer is matched with whatever indexes
            // the matcher already holds.
            if (description.IsOffer)
            {
                error = PopulateStreamTypeIndexes(descriptions, _StreamIndex, _StreamMatcher);
                if (error != null)
                {
                    return error;
                }
            }

            // Types are matched in a fixed order, audio, video then data, with positions counted
            // within each type's own list.
            error = MatchAndProcessDescriptionPerType(_AudioStreamIndex, description, isLocalDescription, _StreamMatcher, ProcessSdpMediaDescriptionForStream, true);
            if (error != null)
            {
                return error;
            }

            error = MatchAndProcessDescriptionPerType(_VideoStreamIndex, description, isLocalDescription, _StreamMatcher, ProcessSdpMediaDescriptionForStream, true);
            if (error != null)
            {
                return error;
            }

            error = MatchAndProcessDescriptionPerType(_DataStreamIndex, description, isLocalDescription, _StreamMatcher, ProcessSdpMediaDescriptionForStream, true);
            if (error != null)
            {
                return error;
            }

            // Runs after all types are matched, so every video stream has had the chance to set
            // _transportCCUseful.
            if (!_transportCCUseful && description.IsOffer && isLocalDescription)
            {
                foreach (TStream stream in _AudioStreamIndex)
                {
                    stream.RemoveSupportForTransportCCInDescription();
                }
                foreach (TStream stream in _VideoStreamIndex)
                {
                    stream.RemoveSupportForTransportCCInDescription();
                }
            }

            return null;
        }

        protected abstract Error ProcessSdpMediaDescriptionForStream(TStream stream, MediaDescription sdpMediaDescription, int sdpMediaIndex, bool isLocalDescription, bool isRenegotiation);

        /// <summary>
        /// For each stream, its position within this list is turned into a media description index;
        /// -1 means the description has no usable section of that type and yields
        /// ConnectionInvalidArchitecture. The pairing is recorded in the matcher, then the handler
        /// and, if processSdpMediaDescriptionInternal is true, the stream itself process the
        /// section; the first error stops the loop.
        /// </summary>
        internal Error MatchAndProcessDescriptionPerType(List<TStream> streams, SessionDescription description, bool isLocalDescription, SessionDescriptionStreamMatcher<TStream> streamMatcher, Function5<TStream, MediaDescription, int, bool, bool, Error> processSdpMediaDescriptionForStreamHandler, bool processSdpMediaDescriptionInternal)
        {
            if (processSdpMediaDescriptionForStreamHandler == null)
            {
                throw new Exception("ProcessSdpMediaDescriptionForStreamHandler is not set.");
            }

            int index = 0;
            Sdp.Message message = description.SdpMessage;
            Sdp.MediaDescription[] mediaDescriptions = message.MediaDescriptions;

            foreach (TStream stream in streams)
            {
                StreamType streamType = stream.Type;
                int sdpMediaIndex = streamMatcher.GetOffererStreamMediaIndexForStream(streamType, index);

                if (sdpMediaIndex == -1)
                {
                    ErrorCode errorCode = ErrorCode.ConnectionInvalidArchitecture;

                    string errorMessageFormat = "SDP offer did not contain stream of type {0} or stream of this type is not supported.";
                    StreamType streamTypeForStream = stream.Type;

                    return new Error(errorCode, new Exception(String.Format(errorMessageFormat, streamTypeForStream.ToString())));
                }

                // The stream's own position among all local streams, as the matcher indexed it.
                int answerStreamMediaIndex = streamMatcher.GetInternalStreamMediaIndexForStream(streamType, index);

                // Records the local-to-offerer pairing later read by GetOffererStreamIndexFor and
                // AddMediaDescriptions.
                streamMatcher.SetMatchingIndexes(answerStreamMediaIndex, sdpMediaIndex);

                MediaDescription sdpMediaDescription = mediaDescriptions[sdpMediaIndex];

                Error error = processSdpMediaDescriptionForStreamHandler(stream, sdpMediaDescription, sdpMediaIndex, isLocalDescription, description.Renegotiation);
                if (error != null)
                {
                    return error;
                }

                if (processSdpMediaDescriptionInternal)
                {
                    error = stream.ProcessSdpMediaDescription(message, sdpMediaDescription, sdpMediaIndex, isLocalDescription, description.IsOffer, description.Renegotiation);
                    if (error != null)
                    {
                        return error;
                    }
                }

                // Sticky: once true, later streams and later calls cannot turn it back to false.
                _transportCCUseful = _transportCCUseful || (stream.Type == StreamType.Video && stream.LocalCouldBenefitFromTrasnportCC);
                ++index;
            }

            return null;
        }

        /// <summary>
        /// Full and half trickle both advertise trickle ICE support; any other policy clears it.
        /// </summary>
        internal static void UpdateTrickleIcePolicy(Sdp.Message message, TrickleIcePolicy policy)
        {
            if (policy == TrickleIcePolicy.FullTrickle || policy == TrickleIcePolicy.HalfTrickle)
            {
                message.SupportsTrickleIce = true;
            }
            else
            {
                message.SupportsTrickleIce = false;
            }
        }

        /// <summary>
        /// Checks, in order, that the message exists, that at least one stream is registered, that
        /// at least one media description exists, and that both counts match; for example, two
        /// streams against three media descriptions returns ConnectionInvalidArchitecture. A
        /// missing message reports LocalDescriptionError for local and remote descriptions alike.
        /// </summary>
        private Error ValidateBaseDescription(SessionDescription description, Boolean isLocalDescription)
        {
            Sdp.Message localMsg = description.SdpMessage;
            String remoteConnectionString = isLocalDescription ? "Local" : "Remote";
            if (localMsg == null)
            {
                String localMessage = String.Format("{0} session description is empty.", remoteConnectionString);
                return new Error(ErrorCode.LocalDescriptionError, new Exception(localMessage));
            }
            Dictionary<string, TStream> streams = Streams;
            if (streams == null || streams.Count == 0)
            {

                String localMessage = "At least one local stream is required for the connection to conduct signalling exchange.";
                return new Error(ErrorCode.ConnectionInvalidArchitecture, new Exception(localMessage));
            }
            MediaDescription[] setSessionDescriptions = localMsg.MediaDescriptions;
            if (setSessionDescriptions == null || setSessionDescriptions.Length == 0)
            {
                String localMessage = "At least one media description is required for the connection to conduct signalling exchange.";
                return new Error(ErrorCode.ConnectionInvalidArchitecture, new Exception(localMessage));
            }
            int nLocalStreamsCount = streams.Count;
            int nSessionDescriptionMediaDescriptionsCount = setSessionDescriptions.Length;
            if (nLocalStreamsCount != nSessionDescriptionMediaDescriptionsCount)
            {
                String localMessage = String.Format("There is a mismatch between the number of local streams ({0}) and the number of media descriptions ({1}).", nLocalStreamsCount.ToString(), nSessionDescriptionMediaDescriptionsCount.ToString());
                return new Error(ErrorCode.ConnectionInvalidArchitecture, new Exception(localMessage));
            }
            return null;
        }

        /// <summary>
        /// Appends a fixed prefix, the build version and the platform text, with spaces removed, to
        /// the origin username, or replaces the username when it is "-". Then, for each audio and
        /// video stream, it purges disabled codecs from the media description at the same index,
        /// reorders the formats by PreferredCodecs and calls the subclass hook. The i-th stream is
        /// taken to match the i-th description of its type. Data streams are not touched.
        /// </summary>
        public void UpdateLocalDescription(SessionDescription localDescription)
        {
            var username = localDescription.SdpMessage.Origin.Username;
            if (username.Trim() == "-")
            {
                username = "BelneLio-" + Build.Version + "_" + Platform.Instance.ToString(false).Replace(" ", "");
            }
            else
            {
                username = username + "_BelneLio-" + Build.Version + "_" + Platform.Instance.ToString(false).Replace(" ", "");
            }

            localDescription.SdpMessage.Origin.Username = username;

            var audioStreams = AudioStreams;
            if (audioStreams != null)
            {
                for (var i = 0; i < audioStreams.Length; i++)
                {
                    // The cast requires AudioStreams to hold TAudioStream instances.
                    var audioStream = (TAudioStream)audioStreams[i];
                    if (audioStream.OpusDisabled)
                    {
                        localDescription.SdpMessage.AudioDescriptions[i].PurgeFormat(AudioFormat.OpusName);
                    }
                    if (audioStream.G722Disabled)
                    {
                        localDescription.SdpMessage.AudioDescriptions[i].PurgeFormat(AudioFormat.G722Name);
                    }
                    if (audioStream.PcmuDisabled)
                    {
                        localDescription.SdpMessage.AudioDescriptions[i].PurgeFormat(AudioFormat.PcmuName);
                    }
                    if (audioStream.PcmaDisabled)
                    {
                        localDescription.SdpMessage.AudioDescriptions[i].PurgeFormat(AudioFormat.PcmaName);
                    }

                    // Ordering runs after purging, so disabled codecs are already gone before
                    // preferences apply.
                    var preferredCodecs = audioStream.PreferredCodecs;
                    if (preferredCodecs != null)
                    {
                        localDescription.SdpMessage.AudioDescriptions[i].OrderFormats(preferredCodecs);
                    }

                    UpdateLocalAudioDescription(localDescription.SdpMessage.AudioDescriptions[i], audioStream);
                }
            }

            var videoStreams = VideoStreams;
            if (videoStreams != null)
            {
                for (var i = 0; i < videoStreams.Length; i++)
                {
                    var videoStream = (TVideoStream)videoStreams[i];
                    if (videoStream.Vp8Disabled)
                    {
                        localDescription.SdpMessage.VideoDescriptions[i].PurgeFormat(VideoFormat.Vp8Name);
                    }
                    if (videoStream.Vp9Disabled)
                    {
                        localDescription.SdpMessage.VideoDescriptions[i].PurgeFormat(VideoFormat.Vp9Name);
                    }
                    if (videoStream.H264Disabled)
                    {
                        localDescription.SdpMessage.VideoDescriptions[i].PurgeFormat(VideoFormat.H264Name);
                    }
                    if (videoStream.H265Disabled)
                    {
                        localDescription.SdpMessage.VideoDescriptions[i].PurgeFormat(VideoFormat.H265Name);
                    }

                    var preferredCodecs = videoStream.PreferredCodecs;
                    if (preferredCodecs != null)
                    {
                        localDescription.SdpMessage.VideoDescriptions[i].OrderFormats(preferredCodecs);
                    }

                    UpdateLocalVideoDescription(localDescription.SdpMessage.VideoDescriptions[i], videoStream);
                }
            }
        }

        /// <summary>
        /// The hooks run last for each stream, after purging and ordering; the base versions do
        /// nothing.
        /// </summary>
        protected virtual void UpdateLocalAudioDescription(MediaDescription mediaDescription, TAudioStream audioStream)
        {
        }

        protected virtual void UpdateLocalVideoDescription(MediaDescription mediaDescription, TVideoStream videoStream)
        {
        }
    }
}
