/*
 * Runs a video media stream: it connects video outputs and inputs to the generic media stream,
 * sets the default video feedback policies, builds formats from SDP map and fmtp attributes, and
 * measures the frames it processes. Every constructor ends in the (inputs, outputs) constructor,
 * which subscribes VideoStreamOnProcessFrame to OnProcessFrame; Close removes that subscription.
 * The frame handler writes the last size and the frame rate under _FrameRateLock, and
 * GenerateMediaIntent reads them under the same lock. RaiseKeyFrameRequest sends FIR and PLI
 * frames toward the inputs and raises OnDiscardKeyFrameRequest when they are not processed.
 */
using VALMEBEX.BelneLio.Sdp;
using VALMEBEX.BelneLio.Sdp.Rtp;
using System;
using System.Collections.Generic;

namespace VALMEBEX.BelneLio {
    /// <summary>
    /// A video stream.
    /// </summary>
    public class VideoStream : MediaStream<IVideoOutput, IVideoOutputCollection, IVideoInput, IVideoInputCollection, IVideoElement, VideoSource, VideoSink, VideoPipe, VideoTrack, VideoBranch, VideoFrame, VideoBuffer, VideoBufferCollection, VideoFormat, VideoFormatCollection>, IVideoStream {
        /// <summary>
        /// Used in place of a missing or non-positive clock rate in CreateFormat, and for the RED
        /// and ULPFEC formats.
        /// </summary>
        private const int DefaultClockRate = 90000;

        /// <summary>
        /// Guards the size and frame-rate fields below. The frame handler writes them and
        /// GenerateMediaIntent reads them.
        /// </summary>
        private readonly object _FrameRateLock = new object();
        /// <summary>
        /// Stays null until a buffer with a positive width and height arrives.
        /// </summary>
        private Size _LastSize;
        /// <summary>
        /// A value of -1 means no measuring window has started yet. The first processed frame
        /// starts one.
        /// </summary>
        private long _FrameRateWindowStart = -1;
        private int _FrameRateWindowCount;
        /// <summary>
        /// Stays -1 until the first window of at least one second closes, so an intent made before
        /// then carries -1.
        /// </summary>
        private double _FrameRate = -1;
        /// <summary>
        /// Post-incremented for each key frame request, so the first FIR entry carries 0.
        /// </summary>
        private int _CcmSequenceNumber;

        /// <summary>
        /// Each of the four codec switches passes its codec's format name to the base class's
        /// GetCodecDisabled and SetCodecDisabled.
        /// </summary>
        public bool Vp8Disabled {
            get {
                return GetCodecDisabled(VideoFormat.Vp8Name);
            }
            set {
                SetCodecDisabled(VideoFormat.Vp8Name, value);
            }
        }

        public bool Vp9Disabled {
            get {
                return GetCodecDisabled(VideoFormat.Vp9Name);
            }
            set {
                SetCodecDisabled(VideoFormat.Vp9Name, value);
            }
        }

        public bool H264Disabled {
            get {
                return GetCodecDisabled(VideoFormat.H264Name);
            }
            set {
                SetCodecDisabled(VideoFormat.H264Name, value);
            }
        }

        public bool H265Disabled {
            get {
                return GetCodecDisabled(VideoFormat.H265Name);
            }
            set {
                SetCodecDisabled(VideoFormat.H265Name, value);
            }
        }

        /// <summary>
        /// Raised when a key frame request cannot reach an encoder (the stream has no inputs).
        /// </summary>
        public event Action1<long[]> OnDiscardKeyFrameRequest;

        /// <summary>
        /// Creates a video stream with a video input.
        /// </summary>
        public VideoStream(IVideoOutput input)
            : this(input == null ? null : new IVideoOutput[] { input }, null) {
        }

        /// <summary>
        /// Creates a video stream with video inputs.
        /// </summary>
        public VideoStream(IVideoOutput[] inputs)
            : this(inputs, null) {
        }

        /// <summary>
        /// Creates a video stream with a video output.
        /// </summary>
        public VideoStream(IVideoInput output)
            : this(null, output == null ? null : new IVideoInput[] { output }) {
        }

        /// <summary>
        /// Creates a video stream with video outputs.
        /// </summary>
        public VideoStream(IVideoInput[] outputs)
            : this(null, outputs) {
        }

        /// <summary>
        /// Creates a video stream with a video input and a video output.
        /// </summary>
        public VideoStream(IVideoOutput input, IVideoInput output)
            : this(input == null ? null : new IVideoOutput[] { input }, output == null ? null : new IVideoInput[] { output }) {
        }

        /// <summary>
        /// Creates a video stream with a local video track.
        /// </summary>
        public VideoStream(VideoTrack localTrack)
            : this(localTrack, null) {
        }

        /// <summary>
        /// Creates a video stream with a local and a remote video track.
        /// </summary>
        public VideoStream(VideoTrack localTrack, VideoTrack remoteTrack)
            : this(localTrack?.Outputs, remoteTrack?.Inputs) {
            // The chained constructor has already added the track's outputs and inputs; here only
            // the tracks are recorded. If both tracks are null, the chain reaches the constructor
            // with two nulls and throws.
            LocalTrack = localTrack;
            RemoteTrack = remoteTrack;
        }

        /// <summary>
        /// Creates a video stream with local media.
        /// </summary>
        public VideoStream(LocalMedia localMedia)
            : this(localMedia, null) {
        }

        /// <summary>
        /// Creates a video stream with remote media.
        /// </summary>
        public VideoStream(RemoteMedia remoteMedia)
            : this(null, remoteMedia) {
        }

        /// <summary>
        /// Creates a video stream with local media and remote media.
        /// </summary>
        public VideoStream(LocalMedia localMedia, RemoteMedia remoteMedia)
            : this(localMedia?.VideoTrack, remoteMedia?.VideoTrack) {
            // Records the media objects after their video tracks have been wired in. Media without
            // a video track behaves like a null track.
            LocalMedia = localMedia;
            RemoteMedia = remoteMedia;
        }

        /// <summary>
        /// Creates a video stream with video inputs and video outputs.
        /// </summary>
        public VideoStream(IVideoOutput[] inputs, IVideoInput[] outputs)
            : base(StreamType.Video, new JitterConfig()) {

            // validate
            if (inputs == null && outputs == null) {
                // Empty arrays pass this check; only two nulls are rejected, such as a stream
                // built from a null track.
                throw new Exception("Cannot initialize video stream if no inputs and no outputs are provided.");
            }

            // loss recovery and congestion feedback for video
            RedFecPolicy = RedFecPolicy.Disabled;
            // These are defaults: RED/FEC is off, NACK, PLI and the CCM messages follow
            // negotiation, and bandwidth adaptation is on.
            NackPolicy = NackPolicy.Negotiated;
            NackPliPolicy = NackPliPolicy.Negotiated;
            CcmFirPolicy = CcmFirPolicy.Negotiated;
            CcmLrrPolicy = CcmLrrPolicy.Negotiated;
            CcmTmmbrPolicy = CcmTmmbrPolicy.Negotiated;
            CcmTmmbnPolicy = CcmTmmbnPolicy.Negotiated;
            BandwidthAdaptationPolicy = BandwidthAdaptationPolicy.Enabled;

            // At most one of the two arrays is null here.
            if (inputs != null) {
                AddInputs(inputs);
            }
            if (outputs != null) {
                AddOutputs(outputs);
            }

            // Paired with the removal in Close.
            OnProcessFrame += VideoStreamOnProcessFrame;
        }

        /// <summary>
        /// These overrides turn the base class's lists into typed arrays.
        /// </summary>
        protected override VideoFormat[] FormatArrayFromList(List<VideoFormat> formatList) {
            return formatList.ToArray();
        }

        protected override IVideoInput[] InputArrayFromList(List<IVideoInput> inputList) {
            return inputList.ToArray();
        }

        protected override IVideoOutput[] OutputArrayFromList(List<IVideoOutput> outputList) {
            return outputList.ToArray();
        }

        /// <summary>
        /// Builds the base format from the map attribute, then refines only H.264 and H.265 from
        /// fmtp. VP8, VP9 and formats without fmtp are returned as built.
        /// </summary>
        protected override VideoFormat CreateFormat(MapAttribute attribute, FormatParametersAttribute formatParametersAttribute) {
            var format = CreateFormat(attribute.FormatName, attribute.ClockRate, attribute.FormatParameters, attribute.PayloadType);
            if (format == null || formatParametersAttribute == null) {
                return format;
            }
            string value;
            if (format.Name.Equals(VideoFormat.H264Name, StringComparison.OrdinalIgnoreCase)) {
                // profile-level-id: 2 bytes of profile (profile_idc, constraints), 1 byte of level
                if (formatParametersAttribute.TryGetFormatSpecificParameter("profile-level-id", out value) && value != null && value.Length == 6) {
                    format.Profile = value.Substring(0, 4);
                    format.Level = value.Substring(4, 2);
                }
                // Strict unless level-asymmetry-allowed is exactly "1". A missing parameter also
                // means strict.
                format.LevelIsStrict = !(formatParametersAttribute.TryGetFormatSpecificParameter("level-asymmetry-allowed", out value) && value == "1");
                // A missing packetization-mode is recorded as "0".
                format.PacketizationMode = formatParametersAttribute.TryGetFormatSpecificParameter("packetization-mode", out value) ? value : "0";
            } else if (format.Name.Equals(VideoFormat.H265Name, StringComparison.OrdinalIgnoreCase)) {
                // H.265 parameters are copied verbatim; any that are absent leave the format's own
                // values.
                if (formatParametersAttribute.TryGetFormatSpecificParameter("profile-id", out value)) {
                    format.Profile = value;
                }
                if (formatParametersAttribute.TryGetFormatSpecificParameter("level-id", out value)) {
                    format.Level = value;
                }
                if (formatParametersAttribute.TryGetFormatSpecificParameter("tier-flag", out value)) {
                    format.Tier = value;
                }
            }
            return format;
        }

        /// <summary>
        /// Returns null for a null or empty name, and the attribute overload passes that null on.
        /// </summary>
        protected override VideoFormat CreateFormat(string name, int clockRate, string parameters, int payloadType) {
            if (string.IsNullOrEmpty(name)) {
                return null;
            }
            // Example: a clock rate of 0 (none given) becomes 90000.
            var containerFormat = new VideoFormat(name, clockRate <= 0 ? DefaultClockRate : clockRate);
            containerFormat.RegisteredPayloadType = payloadType;
            containerFormat.IsPacketized = true;
            // IsInjected comes from every input or output whose format is equivalent. Later
            // matches overwrite earlier ones and outputs are checked after inputs, so the last
            // matching output wins. With no match, the constructor's value stays.
            foreach (IVideoOutput input in Inputs) {
                var inputFormat = input.OutputFormat;
                if (inputFormat != null && inputFormat.IsEquivalent(containerFormat, true)) {
                    containerFormat.IsInjected = inputFormat.IsInjected;
                }
            }
            foreach (IVideoInput output in Outputs) {
                var outputFormat = output.InputFormat;
                if (outputFormat != null && outputFormat.IsEquivalent(containerFormat, true)) {
                    containerFormat.IsInjected = outputFormat.IsInjected;
                }
            }
            return containerFormat;
        }

        protected override IVideoOutputCollection CreateOutputCollection(IVideoInput input) {
            return new IVideoOutputCollection(input);
        }

        protected override IVideoInputCollection CreateInputCollection(IVideoOutput output) {
            return new IVideoInputCollection(output);
        }

        protected override VideoFormatCollection CreateMediaFormatCollection() {
            return new VideoFormatCollection();
        }

        /// <summary>
        /// Like formats from CreateFormat, the RED and ULPFEC formats are marked packetized.
        /// </summary>
        protected override VideoFormat CreateRedFormat() {
            return new VideoFormat(VideoFormat.RedName, DefaultClockRate) { IsPacketized = true };
        }

        protected override VideoFormat CreateUlpFecFormat() {
            return new VideoFormat(VideoFormat.UlpFecName, DefaultClockRate) { IsPacketized = true };
        }

        internal override void Close() {
            // Detaches the frame handler added in the constructor before the base class closes.
            OnProcessFrame -= VideoStreamOnProcessFrame;
            base.Close();
        }

        /// <summary>
        /// Asks the encoders for a key frame (a FIR and a PLI for each synchronization source).
        /// </summary>
        /// <param name="synchronizationSources">The synchronization sources that need a key frame.</param>
        public void RaiseKeyFrameRequest(long[] synchronizationSources) {
            // One FIR is always sent, with a new sequence number. A null or empty list adds one
            // PLI with no source; otherwise each source gets its own PLI. For example, sources
            // {11, 22} give three frames, and duplicate sources give duplicate PLIs.
            var controlFrames = new List<MediaControlFrame>();
            controlFrames.Add(new FirControlFrame(new FirEntry(_CcmSequenceNumber++)));
            if (synchronizationSources == null || synchronizationSources.Length == 0) {
                controlFrames.Add(new PliControlFrame());
            } else {
                foreach (var synchronizationSource in synchronizationSources) {
                    controlFrames.Add(new PliControlFrame { MediaSourceSynchronizationSource = synchronizationSource });
                }
            }
            // When the inputs do not process the frames, subscribers get the caller's array
            // unchanged, which may be null.
            if (!ProcessControlFramesToInputs(controlFrames.ToArray())) {
                // Copying the delegate keeps an unsubscribe between the check and the call from
                // causing a null invocation.
                var handler = OnDiscardKeyFrameRequest;
                if (handler != null) {
                    handler(synchronizationSources);
                }
            }
        }

        /// <summary>
        /// Applies a media intent from the server: a direction that leaves out sending stops the send side.
        /// </summary>
        internal void Restrict(MediaIntent intent) {
            // A null intent changes nothing, and RestrictStream is not called.
            if (intent == null) {
                return;
            }
            var allowed = intent.LocalDirection;
            var direction = LocalDirection;
            // Only the send side is removed: SendReceive becomes ReceiveOnly and SendOnly becomes
            // Inactive. Other directions, and intents that allow sending, leave LocalDirection as
            // it is. RestrictStream runs in every case.
            if (allowed == StreamDirection.Inactive || allowed == StreamDirection.ReceiveOnly) {
                if (direction == StreamDirection.SendReceive) {
                    LocalDirection = StreamDirection.ReceiveOnly;
                } else if (direction == StreamDirection.SendOnly) {
                    LocalDirection = StreamDirection.Inactive;
                }
            }
            RestrictStream(intent);
        }

        /// <summary>
        /// Describes what this stream intends to send: the size of the last frame, the measured frame rate and the
        /// local direction.
        /// </summary>
        internal override Future<MediaIntent> GenerateMediaIntent() {
            // Errors are turned into a rejected future instead of being thrown. The future is
            // already settled when it is returned.
            var promise = new Promise<MediaIntent>();
            try {
                var intent = new VideoIntent();
                // Both values are read under one lock, so the size and the rate come from the same
                // update.
                lock (_FrameRateLock) {
                    intent.Resolution = _LastSize;
                    intent.FrameRate = _FrameRate;
                }
                UpdateMediaIntent(intent);
                promise.Resolve(intent);
            } catch (Exception ex) {
                promise.Reject(ex);
            }
            return promise;
        }

        // the size and frame rate of the frames sent, for the media intent
        private void VideoStreamOnProcessFrame(VideoFrame frame) {
            // Frames without a buffer are skipped entirely and do not count toward the frame rate.
            var buffer = frame.LastBuffer;
            if (buffer == null) {
                return;
            }
            lock (_FrameRateLock) {
                // Buffers with a zero or negative dimension do not change the size, but they still
                // count toward the rate.
                if (buffer.Width > 0 && buffer.Height > 0) {
                    // A new Size is made only when the dimensions change, so the object a reader
                    // holds is never modified.
                    if (_LastSize == null || _LastSize.Width != buffer.Width || _LastSize.Height != buffer.Height) {
                        _LastSize = new Size(buffer.Width, buffer.Height);
                    }
                }
                // The rate is frames counted divided by elapsed time, computed once at least one
                // second has passed. For example, 31 frames over 1.25 s gives 24.8. The frame that
                // closes a window is counted in that window. If frames stop arriving, the last
                // rate stays.
                var now = ManagedStopwatch.GetTimestamp();
                if (_FrameRateWindowStart == -1) {
                    _FrameRateWindowStart = now;
                    _FrameRateWindowCount = 0;
                }
                _FrameRateWindowCount++;
                var elapsed = now - _FrameRateWindowStart;
                if (elapsed >= Constants.TicksPerSecond) {
                    _FrameRate = _FrameRateWindowCount * (double)Constants.TicksPerSecond / elapsed;
                    _FrameRateWindowStart = now;
                    _FrameRateWindowCount = 0;
                }
            }
        }

        /// <summary>
        /// A source reports its own flag, a pipe defers to the base class's overload for its
        /// inputs, and any other element reports false.
        /// </summary>
        protected override bool GetInputSourceMuted(IVideoOutput input) {
            var source = input as VideoSource;
            if (source != null) {
                return source.OutputMuted;
            }
            var pipe = input as VideoPipe;
            return pipe != null && GetInputSourceMuted(pipe.Inputs);
        }

        /// <summary>
        /// Setting follows the same path: sources are set directly, pipes pass the value to their
        /// inputs, and other elements are left alone.
        /// </summary>
        protected override void SetInputSourceMuted(IVideoOutput input, bool value) {
            var source = input as VideoSource;
            if (source != null) {
                source.OutputMuted = value;
                return;
            }
            var pipe = input as VideoPipe;
            if (pipe != null) {
                SetInputSourceMuted(pipe.Inputs, value);
            }
        }

        /// <summary>
        /// Mirrors the input side: a sink reports its own flag, a pipe defers to its outputs, and
        /// anything else reports false.
        /// </summary>
        protected override bool GetOutputSinkMuted(IVideoInput output) {
            var sink = output as VideoSink;
            if (sink != null) {
                return sink.InputMuted;
            }
            var pipe = output as VideoPipe;
            return pipe != null && GetOutputSinkMuted(pipe.Outputs);
        }

        protected override void SetOutputSinkMuted(IVideoInput output, bool value) {
            var sink = output as VideoSink;
            if (sink != null) {
                sink.InputMuted = value;
                return;
            }
            var pipe = output as VideoPipe;
            if (pipe != null) {
                SetOutputSinkMuted(pipe.Outputs, value);
            }
        }

        /// <summary>
        /// The content attribute from the local description becomes InputContent; the one from the
        /// remote description becomes OutputContent.
        /// </summary>
        protected override void ProcessSdpContentAttribute(ContentAttribute sdpContentAttribute, bool isLocalDescription) {
            if (isLocalDescription) {
                InputContent = sdpContentAttribute.Content;
            } else {
                OutputContent = sdpContentAttribute.Content;
            }
        }
    }
}
