using VALMEBEX.BelneLio.Dtmf;
using VALMEBEX.BelneLio.Sdp;
using VALMEBEX.BelneLio.Sdp.Rtp;
using System;
using System.Collections.Generic;
using System.Linq;

namespace VALMEBEX.BelneLio {
    /// <summary>
    /// An audio stream.
    /// </summary>
    public class AudioStream : MediaStream<IAudioOutput, IAudioOutputCollection, IAudioInput, IAudioInputCollection, IAudioElement, AudioSource, AudioSink, AudioPipe, AudioTrack, AudioBranch, AudioFrame, AudioBuffer, AudioBufferCollection, AudioFormat, AudioFormatCollection>, IAudioStream {
        /// <summary>
        /// Audio media stream. On top of the generic stream, it owns at most one DTMF sender per
        /// input clock rate and one receiver per output clock rate. It also turns off the feedback
        /// and recovery policies for audio.
        /// </summary>
        private double _Gain = 1.0d;

        /// <summary>
        /// Gets or sets gain.
        /// </summary>
        public double Gain {
            get {
                return _Gain;
            }
            set {
                // Only the lower bound is enforced, unlike Volume. For example, 2.5 stays 2.5 and
                // -1 becomes 0.
                _Gain = MathAssistant.Max(value, 0.0d);
            }
        }

        private double _Volume = 1.0d;

        /// <summary>
        /// Gets or sets volume.
        /// </summary>
        public double Volume {
            get {
                return _Volume;
            }
            set {
                // Clamped to [0, 1].
                _Volume = MathAssistant.Min(MathAssistant.Max(value, 0.0d), 1.0d);
            }
        }

        public AudioConfig Config {
            get {
                return OutputConfig;
            }
        }

        public AudioConfig InputConfig {
            get {
                // Null while there is no input format.
                return InputFormat?.Config;
            }
        }

        public AudioConfig OutputConfig {
            get {
                return OutputFormat?.Config;
            }
        }

        /// <summary>
        /// The codec toggles below delegate to the base class by format name.
        /// </summary>
        public bool OpusDisabled {
            get {
                return GetCodecDisabled(VALMEBEX.BelneLio.AudioFormat.OpusName);
            }
            set {
                SetCodecDisabled(VALMEBEX.BelneLio.AudioFormat.OpusName, value);
            }
        }

        public bool G722Disabled {
            get {
                return GetCodecDisabled(VALMEBEX.BelneLio.AudioFormat.G722Name);
            }
            set {
                SetCodecDisabled(VALMEBEX.BelneLio.AudioFormat.G722Name, value);
            }
        }

        public bool PcmuDisabled {
            get {
                return GetCodecDisabled(VALMEBEX.BelneLio.AudioFormat.PcmuName);
            }
            set {
                SetCodecDisabled(VALMEBEX.BelneLio.AudioFormat.PcmuName, value);
            }
        }

        public bool PcmaDisabled {
            get {
                return GetCodecDisabled(VALMEBEX.BelneLio.AudioFormat.PcmaName);
            }
            set {
                SetCodecDisabled(VALMEBEX.BelneLio.AudioFormat.PcmaName, value);
            }
        }

        public bool L16Disabled {
            get {
                return GetCodecDisabled(VALMEBEX.BelneLio.AudioFormat.L16Name);
            }
            set {
                SetCodecDisabled(VALMEBEX.BelneLio.AudioFormat.L16Name, value);
            }
        }

        /// <summary>
        /// When true, InsertDtmfTones never queues tones. It raises OnDiscardOutboundDtmfTones and
        /// returns false instead.
        /// </summary>
        public bool DiscardOutboundDtmfTones { get; set; }

        /// <summary>
        /// Keyed by clock rate.
        /// </summary>
        private readonly Dictionary<int, Sender> _DtmfSenders = new Dictionary<int, Sender>();
        private readonly Dictionary<int, Receiver> _DtmfReceivers = new Dictionary<int, Receiver>();

        /// <summary>
        /// Creates an audio stream.
        /// </summary>
        public AudioStream()
            : this(false) {
        }

        /// <summary>
        /// Creates an audio stream with an audio input.
        /// </summary>
        public AudioStream(IAudioOutput input)
            : this(input, false) {
        }

        /// <summary>
        /// Creates an audio stream with audio inputs.
        /// </summary>
        public AudioStream(IAudioOutput[] inputs)
            : this(inputs, false) {
        }

        /// <summary>
        /// Creates an audio stream with an audio output.
        /// </summary>
        public AudioStream(IAudioInput output)
            : this(output, false) {
        }

        /// <summary>
        /// Creates an audio stream with audio outputs.
        /// </summary>
        public AudioStream(IAudioInput[] outputs)
            : this(outputs, false) {
        }

        /// <summary>
        /// Creates an audio stream with an audio input and an audio output.
        /// </summary>
        public AudioStream(IAudioOutput input, IAudioInput output)
            : this(input, output, false) {
        }

        /// <summary>
        /// Creates an audio stream with an audio track.
        /// </summary>
        public AudioStream(AudioTrack localTrack)
            : this(localTrack, false) {
        }

        /// <summary>
        /// Creates an audio stream with an audio track and an audio track.
        /// </summary>
        public AudioStream(AudioTrack localTrack, AudioTrack remoteTrack)
            : this(localTrack, remoteTrack, false) {
        }

        /// <summary>
        /// Creates an audio stream with local media.
        /// </summary>
        public AudioStream(LocalMedia localMedia)
            : this(localMedia, false) {
        }

        /// <summary>
        /// Creates an audio stream with remote media.
        /// </summary>
        public AudioStream(RemoteMedia remoteMedia)
            : this(remoteMedia, false) {
        }

        /// <summary>
        /// Creates an audio stream with local media and remote media.
        /// </summary>
        public AudioStream(LocalMedia localMedia, RemoteMedia remoteMedia)
            : this(localMedia, remoteMedia, false) {
        }

        /// <summary>
        /// Creates an audio stream with audio inputs and audio outputs.
        /// </summary>
        public AudioStream(IAudioOutput[] inputs, IAudioInput[] outputs)
            : this(inputs, outputs, false) {
        }

        /// <summary>
        /// Creates an audio stream.
        /// </summary>
        /// <param name="discardOutboundDtmfTones">Whether outbound DTMF tones are discarded.</param>
        public AudioStream(bool discardOutboundDtmfTones)
            : this(new IAudioOutput[0], discardOutboundDtmfTones) {
        }

        /// <summary>
        /// Creates an audio stream with an audio input.
        /// </summary>
        /// <param name="discardOutboundDtmfTones">Whether outbound DTMF tones are discarded.</param>
        public AudioStream(IAudioOutput input, bool discardOutboundDtmfTones)
            : this(input == null ? null : new IAudioOutput[] { input }, discardOutboundDtmfTones) {
        }

        /// <summary>
        /// Creates an audio stream with audio inputs.
        /// </summary>
        /// <param name="discardOutboundDtmfTones">Whether outbound DTMF tones are discarded.</param>
        public AudioStream(IAudioOutput[] inputs, bool discardOutboundDtmfTones)
            : this(inputs, null, discardOutboundDtmfTones) {
        }

        /// <summary>
        /// Creates an audio stream with an audio output.
        /// </summary>
        /// <param name="discardOutboundDtmfTones">Whether outbound DTMF tones are discarded.</param>
        public AudioStream(IAudioInput output, bool discardOutboundDtmfTones)
            : this(output == null ? null : new IAudioInput[] { output }, discardOutboundDtmfTones) {
        }

        /// <summary>
        /// Creates an audio stream with audio outputs.
        /// </summary>
        /// <param name="discardOutboundDtmfTones">Whether outbound DTMF tones are discarded.</param>
        public AudioStream(IAudioInput[] outputs, bool discardOutboundDtmfTones)
            : this(null, outputs, discardOutboundDtmfTones) {
        }

        /// <summary>
        /// Creates an audio stream with an audio input and an audio output.
        /// </summary>
        /// <param name="discardOutboundDtmfTones">Whether outbound DTMF tones are discarded.</param>
        public AudioStream(IAudioOutput input, IAudioInput output, bool discardOutboundDtmfTones)
            : this(input == null ? null : new IAudioOutput[] { input }, output == null ? null : new IAudioInput[] { output }, discardOutboundDtmfTones) {
        }

        /// <summary>
        /// Creates an audio stream with an audio track.
        /// </summary>
        /// <param name="discardOutboundDtmfTones">Whether outbound DTMF tones are discarded.</param>
        public AudioStream(AudioTrack localTrack, bool discardOutboundDtmfTones)
            : this(localTrack, null, discardOutboundDtmfTones) {
        }

        /// <summary>
        /// Creates an audio stream with an audio track and an audio track.
        /// </summary>
        /// <param name="discardOutboundDtmfTones">Whether outbound DTMF tones are discarded.</param>
        public AudioStream(AudioTrack localTrack, AudioTrack remoteTrack, bool discardOutboundDtmfTones)
            : this(localTrack?.Outputs, remoteTrack?.Inputs, discardOutboundDtmfTones) {
            // Assigned after the chained constructor, so DTMF setup has already run on the track's
            // outputs and inputs.
            LocalTrack = localTrack;
            RemoteTrack = remoteTrack;
        }

        /// <summary>
        /// Creates an audio stream with local media.
        /// </summary>
        /// <param name="discardOutboundDtmfTones">Whether outbound DTMF tones are discarded.</param>
        public AudioStream(LocalMedia localMedia, bool discardOutboundDtmfTones)
            : this(localMedia, null, discardOutboundDtmfTones) {
        }

        /// <summary>
        /// Creates an audio stream with remote media.
        /// </summary>
        /// <param name="discardOutboundDtmfTones">Whether outbound DTMF tones are discarded.</param>
        public AudioStream(RemoteMedia remoteMedia, bool discardOutboundDtmfTones)
            : this(null, remoteMedia, discardOutboundDtmfTones) {
        }

        /// <summary>
        /// Creates an audio stream with local media and remote media.
        /// </summary>
        /// <param name="discardOutboundDtmfTones">Whether outbound DTMF tones are discarded.</param>
        public AudioStream(LocalMedia localMedia, RemoteMedia remoteMedia, bool discardOutboundDtmfTones)
            : this(localMedia?.AudioTrack, remoteMedia?.AudioTrack, discardOutboundDtmfTones) {
            // Also assigned after chaining; DTMF setup used the media's audio tracks.
            LocalMedia = localMedia;
            RemoteMedia = remoteMedia;
        }

        /// <summary>
        /// Creates an audio stream with audio inputs and audio outputs.
        /// </summary>
        /// <param name="discardOutboundDtmfTones">Whether outbound DTMF tones are discarded.</param>
        public AudioStream(IAudioOutput[] inputs, IAudioInput[] outputs, bool discardOutboundDtmfTones)
            : base(StreamType.Audio, new JitterConfig()) {

            // validate
            if (inputs == null && outputs == null) {
                // At least one array must be non-null; empty arrays pass. The parameterless
                // constructor passes an empty input array, so it never throws here. Passing a
                // single null input together with a single null output does throw.
                throw new Exception("Cannot initialize audio stream if no inputs and no outputs are provided.");
            }

            // set default per-stream redundancy and loss recovery configuration for audio
            RedFecPolicy = RedFecPolicy.Disabled;
            NackPolicy = NackPolicy.Disabled;
            NackPliPolicy = NackPliPolicy.Disabled;
            CcmFirPolicy = CcmFirPolicy.Disabled;
            CcmLrrPolicy = CcmLrrPolicy.Disabled;
            CcmTmmbrPolicy = CcmTmmbrPolicy.Disabled;
            CcmTmmbnPolicy = CcmTmmbnPolicy.Disabled;
            BandwidthAdaptationPolicy = BandwidthAdaptationPolicy.Disabled;

            // add inputs, if any are passed in
            if (inputs != null) {
                // Inputs and outputs must be added before InitializeDtmf, which reads their
                // formats to choose DTMF clock rates.
                AddInputs(inputs);
            }

            // add outputs, if any are passed in
            if (outputs != null) {
                AddOutputs(outputs);
            }

            // initialize dtmf
            InitializeDtmf();
        }

        protected override AudioFormat[] FormatArrayFromList(List<AudioFormat> formatList) {
            return formatList.ToArray();
        }

        protected override IAudioInput[] InputArrayFromList(List<IAudioInput> inputList) {
            return inputList.ToArray();
        }

        protected override IAudioOutput[] OutputArrayFromList(List<IAudioOutput> outputList) {
            return outputList.ToArray();
        }

        protected override AudioFormat CreateFormat(MapAttribute attribute, FormatParametersAttribute formatParametersAttribute) {
            return CreateFormat(attribute.FormatName, attribute.ClockRate, attribute.FormatParameters, attribute.PayloadType);
        }

        protected override AudioFormat CreateFormat(string name, int clockRate, string parameters, int payloadType) {
            const int defaultChannelCount = 1;
            int channelCount;
            channelCount = defaultChannelCount;
            // The format parameters are read as a channel count. Null or empty means mono (1). A
            // non-integer such as "x" rejects the format with null, while "2" gives two channels.
            if (!string.IsNullOrEmpty(parameters) && !ParseAssistant.TryParseIntegerValue(parameters, out channelCount)) {
                return null;
            }
            var containerFormat = new AudioFormat(name, clockRate, channelCount);
            containerFormat.RegisteredPayloadType = payloadType;
            containerFormat.IsPacketized = true;
            // IsInjected is copied from any equivalent input or output format. Outputs are checked
            // last, so a match there wins over an input match.
            foreach (IAudioOutput input in Inputs) {
                var inputFormat = input.OutputFormat;
                if (inputFormat != null && inputFormat.IsEquivalent(containerFormat)) {
                    containerFormat.IsInjected = inputFormat.IsInjected;
                }
            }
            foreach (IAudioInput output in Outputs) {
                var outputFormat = output.InputFormat;
                if (outputFormat != null && outputFormat.IsEquivalent(containerFormat)) {
                    containerFormat.IsInjected = outputFormat.IsInjected;
                }
            }
            return containerFormat;
        }

        protected override IAudioOutputCollection CreateOutputCollection(IAudioInput input) {
            return new IAudioOutputCollection(input);
        }

        protected override IAudioInputCollection CreateInputCollection(IAudioOutput output) {
            return new IAudioInputCollection(output);
        }

        protected override AudioFormatCollection CreateMediaFormatCollection() {
            return new AudioFormatCollection();
        }

        /// <summary>
        /// Audio has no RED format, in line with RedFecPolicy being disabled.
        /// </summary>
        protected override AudioFormat CreateRedFormat() {
            return null;
        }

        /// <summary>
        /// Audio has no ULPFEC format either.
        /// </summary>
        protected override AudioFormat CreateUlpFecFormat() {
            return null;
        }

        /// <summary>
        /// Removes and destroys every DTMF element and detaches its handlers. After the clear,
        /// GetDtmfSender finds nothing, so InsertDtmfTones reports tones as discarded.
        /// </summary>
        internal override void Close() {
            base.Close();
            foreach (Receiver dtmfReceiver in _DtmfReceivers.Values) {
                RemoveOutput(dtmfReceiver);
                dtmfReceiver.Destroy();
                dtmfReceiver.OnTone -= new Action1<VALMEBEX.BelneLio.Dtmf.Tone>(DtmfReceiverOnTone);
                dtmfReceiver.OnToneChange -= new Action1<VALMEBEX.BelneLio.Dtmf.Tone>(DtmfReceiverOnToneChange);
            }
            _DtmfReceivers.Clear();
            foreach (Sender dtmfSender in _DtmfSenders.Values) {
                RemoveInput(dtmfSender);
                dtmfSender.Destroy();
                dtmfSender.OnTone -= new Action1<VALMEBEX.BelneLio.Dtmf.Tone>(DtmfSenderOnTone);
                dtmfSender.OnToneChange -= new Action1<VALMEBEX.BelneLio.Dtmf.Tone>(DtmfSenderOnToneChange);
            }
            _DtmfSenders.Clear();
            // Pairs with the subscription made in InitializeDtmf.
            OnProcessFrame -= new Action1<AudioFrame>(AudioStreamOnProcessFrame);
        }

        /// <summary>
        /// Raised when a DTMF tone is sent.
        /// </summary>
        public event Action1<VALMEBEX.BelneLio.Dtmf.Tone> OnSendDtmfTone;

        /// <summary>
        /// Raised when a sent DTMF tone changes.
        /// </summary>
        public event Action1<VALMEBEX.BelneLio.Dtmf.Tone> OnSendDtmfToneChange;

        /// <summary>
        /// Raised when a DTMF tone is received.
        /// </summary>
        public event Action1<VALMEBEX.BelneLio.Dtmf.Tone> OnReceiveDtmfTone;

        /// <summary>
        /// Raised when a received DTMF tone changes.
        /// </summary>
        public event Action1<VALMEBEX.BelneLio.Dtmf.Tone> OnReceiveDtmfToneChange;

        /// <summary>
        /// Raised when outbound DTMF tones are discarded.
        /// </summary>
        public event Action1<VALMEBEX.BelneLio.Dtmf.Tone[]> OnDiscardOutboundDtmfTones;

        /// <summary>
        /// Gets or sets the DTMF mode.
        /// </summary>
        public VALMEBEX.BelneLio.Dtmf.Mode DtmfMode { get; set; }

        private void InitializeDtmf() {
            // In Augment mode, tones are sent alongside the audio. In Replace mode, the audio
            // frame is discarded whenever a tone is raised for it.
            DtmfMode = VALMEBEX.BelneLio.Dtmf.Mode.Augment;
            foreach (IAudioOutput input in Inputs) {
                var inputFormat = input.OutputFormat;
                // Injected formats get no sender. Only one sender is created per distinct clock
                // rate, even with several inputs at that rate.
                if (inputFormat != null && !inputFormat.IsInjected) {
                    InitializeDtmfSender(inputFormat.ClockRate);
                }
            }
            foreach (IAudioInput output in Outputs) {
                var outputFormat = output.InputFormat;
                if (outputFormat != null && !outputFormat.IsInjected) {
                    InitializeDtmfReceiver(outputFormat.ClockRate);
                }
            }
            // Removing before adding keeps at most one subscription if this ever runs again.
            OnProcessFrame -= new Action1<AudioFrame>(AudioStreamOnProcessFrame);
            OnProcessFrame += new Action1<AudioFrame>(AudioStreamOnProcessFrame);
        }

        private void InitializeDtmfSender(int clockRate) {
            if (!_DtmfSenders.ContainsKey(clockRate)) {
                var dtmfSender = new Sender(clockRate);
                // On a fresh instance the removals are no-ops; the pair only guards against
                // subscribing twice.
                dtmfSender.OnTone -= new Action1<VALMEBEX.BelneLio.Dtmf.Tone>(DtmfSenderOnTone);
                dtmfSender.OnToneChange -= new Action1<VALMEBEX.BelneLio.Dtmf.Tone>(DtmfSenderOnToneChange);
                dtmfSender.OnTone += new Action1<VALMEBEX.BelneLio.Dtmf.Tone>(DtmfSenderOnTone);
                dtmfSender.OnToneChange += new Action1<VALMEBEX.BelneLio.Dtmf.Tone>(DtmfSenderOnToneChange);
                // The sender joins the stream as an input, and the dictionary entry is what later
                // lookups use.
                AddInput(dtmfSender);
                _DtmfSenders[clockRate] = dtmfSender;
            }
        }

        private void InitializeDtmfReceiver(int clockRate) {
            if (!_DtmfReceivers.ContainsKey(clockRate)) {
                var dtmfReceiver = new Receiver(clockRate);
                dtmfReceiver.OnTone -= new Action1<VALMEBEX.BelneLio.Dtmf.Tone>(DtmfReceiverOnTone);
                dtmfReceiver.OnTone += new Action1<VALMEBEX.BelneLio.Dtmf.Tone>(DtmfReceiverOnTone);
                dtmfReceiver.OnToneChange -= new Action1<VALMEBEX.BelneLio.Dtmf.Tone>(DtmfReceiverOnToneChange);
                dtmfReceiver.OnToneChange += new Action1<VALMEBEX.BelneLio.Dtmf.Tone>(DtmfReceiverOnToneChange);
                // The receiver joins as an output, so it sees inbound audio at its clock rate.
                AddOutput(dtmfReceiver);
                _DtmfReceivers[clockRate] = dtmfReceiver;
            }
        }

        private void DtmfSenderOnTone(VALMEBEX.BelneLio.Dtmf.Tone tone) {
            // The handler is copied to a local first so it cannot become null between the check
            // and the call.
            var handler = OnSendDtmfTone;
            if (handler != null) {
                handler.Invoke(tone);
            }
        }

        private void DtmfSenderOnToneChange(VALMEBEX.BelneLio.Dtmf.Tone tone) {
            var handler = OnSendDtmfToneChange;
            if (handler != null) {
                handler.Invoke(tone);
            }
        }

        private void DtmfReceiverOnTone(VALMEBEX.BelneLio.Dtmf.Tone tone) {
            var handler = OnReceiveDtmfTone;
            if (handler != null) {
                handler.Invoke(tone);
            }
        }

        private void DtmfReceiverOnToneChange(VALMEBEX.BelneLio.Dtmf.Tone tone) {
            var handler = OnReceiveDtmfToneChange;
            if (handler != null) {
                handler.Invoke(tone);
            }
        }

        private void AudioStreamOnProcessFrame(AudioFrame frame) {
            // Injected frames, such as tone packets, are skipped so they never trigger more tones.
            // The InjectionAllowed gate is checked as well.
            if (!frame.LastBuffer.Format.IsInjected && InjectionAllowed) {
                var dtmfSender = GetDtmfSender(frame);
                // HasTone runs before RaiseTone. RaiseTone gets this frame's duration, timestamp
                // and synchronization source so the tone lines up with the audio. The frame is
                // discarded only in Replace mode and only when a tone was actually raised.
                if (dtmfSender != null && dtmfSender.HasTone() && dtmfSender.RaiseTone(frame.Duration, frame.Timestamp, frame.SynchronizationSource) && DtmfMode == VALMEBEX.BelneLio.Dtmf.Mode.Replace) {
                    frame.Discard = true;
                }
            }
        }

        /// <summary>
        /// Inserts a DTMF tone.
        /// </summary>
        /// <param name="dtmfTone">The DTMF tone.</param>
        public bool InsertDtmfTone(VALMEBEX.BelneLio.Dtmf.Tone dtmfTone) {
            // A single tone is wrapped in a one-element array.
            return InsertDtmfTones(new VALMEBEX.BelneLio.Dtmf.Tone[] { dtmfTone });
        }

        /// <summary>
        /// Inserts DTMF tones.
        /// </summary>
        /// <param name="dtmfTones">The DTMF tones.</param>
        public bool InsertDtmfTones(VALMEBEX.BelneLio.Dtmf.Tone[] dtmfTones) {
            // The sender is chosen by the clock rate of the stream's current input format. When
            // discarding is on or no sender exists at that rate, listeners are told and false is
            // returned.
            var dtmfSender = DiscardOutboundDtmfTones ? null : GetCurrentDtmfSender();
            if (dtmfSender == null) {
                RaiseOnDiscardOutboundDtmfTones(dtmfTones);
                return false;
            }
            dtmfSender.InsertTones(dtmfTones);
            return true;
        }

        private Sender GetCurrentDtmfSender() {
            return GetDtmfSender(InputFormat);
        }

        private Sender GetDtmfSender(AudioFrame frame) {
            if (frame == null) {
                return null;
            }
            // Each overload returns null on a null argument, so a missing frame, buffer or format
            // yields no sender.
            return GetDtmfSender(frame.GetBuffer(true));
        }

        private Sender GetDtmfSender(AudioBuffer buffer) {
            if (buffer == null) {
                return null;
            }
            return GetDtmfSender(buffer.Format);
        }

        private Sender GetDtmfSender(AudioFormat format) {
            if (format == null) {
                return null;
            }
            return GetDtmfSender(format.ClockRate);
        }

        private Sender GetDtmfSender(int clockRate) {
            Sender dtmfSender = null;
            // On a miss, TryGetValue leaves null, which callers treat as "no sender".
            _DtmfSenders.TryGetValue(clockRate, out dtmfSender);
            return dtmfSender;
        }

        private void RaiseOnDiscardOutboundDtmfTones(VALMEBEX.BelneLio.Dtmf.Tone[] dtmfTones) {
            var handler = OnDiscardOutboundDtmfTones;
            if (handler != null) {
                handler.Invoke(dtmfTones);
            }
        }

        protected override bool GetInputSourceMuted(IAudioOutput input) {
            // A source reports its own mute state, and a pipe defers to its inputs. Any other
            // input type counts as unmuted.
            var source = input as AudioSource;
            if (source != null) {
                return source.OutputMuted;
            }
            var pipe = input as AudioPipe;
            return pipe != null && GetInputSourceMuted(pipe.Inputs);
        }

        /// <summary>
        /// A source is set directly and a pipe passes the value to its inputs. Other input types
        /// are left alone.
        /// </summary>
        protected override void SetInputSourceMuted(IAudioOutput input, bool value) {
            var source = input as AudioSource;
            if (source != null) {
                source.OutputMuted = value;
                return;
            }
            var pipe = input as AudioPipe;
            if (pipe != null) {
                SetInputSourceMuted(pipe.Inputs, value);
            }
        }

        /// <summary>
        /// The same rules as for inputs apply, using sinks and the pipe's outputs.
        /// </summary>
        protected override bool GetOutputSinkMuted(IAudioInput output) {
            var sink = output as AudioSink;
            if (sink != null) {
                return sink.InputMuted;
            }
            var pipe = output as AudioPipe;
            return pipe != null && GetOutputSinkMuted(pipe.Outputs);
        }

        protected override void SetOutputSinkMuted(IAudioInput output, bool value) {
            var sink = output as AudioSink;
            if (sink != null) {
                sink.InputMuted = value;
                return;
            }
            var pipe = output as AudioPipe;
            if (pipe != null) {
                SetOutputSinkMuted(pipe.Outputs, value);
            }
        }

        /// <summary>
        /// Content attributes have no effect on audio streams.
        /// </summary>
        protected override void ProcessSdpContentAttribute(ContentAttribute sdpContentAttribute, bool isLocalDescription) {
        }
    }
}
