using System;
using System.Collections.Generic;
using VALMEBEX.BelneLio.Srtp;

namespace VALMEBEX.BelneLio {
	/// <summary>
	/// Base of <see cref="AudioStream"/> and <see cref="VideoStream"/>: a media stream whose inputs (sources, encoders,
	/// packetizers) feed frames that are sent over RTP, and whose outputs (depacketizers, decoders, sinks) get the
	/// frames received over RTP.
	/// </summary>
	public abstract class MediaStream<TIOutput, TIOutputCollection, TIInput, TIInputCollection, TIElement, TSource, TSink, TPipe, TTrack, TBranch, TFrame, TBuffer, TBufferCollection, TFormat, TFormatCollection> : MediaStreamBase
		where TIOutput : class, IMediaOutput<TIOutput, TIInput, TFrame, TBuffer, TBufferCollection, TFormat>, TIElement
		where TIOutputCollection : IMediaOutputCollection<TIOutput, TIInput, TFrame, TBuffer, TBufferCollection, TFormat, TIOutputCollection>
		where TIInput : class, IMediaInput<TIOutput, TIInput, TFrame, TBuffer, TBufferCollection, TFormat>, TIElement
		where TIInputCollection : IMediaInputCollection<TIOutput, TIInput, TFrame, TBuffer, TBufferCollection, TFormat, TIInputCollection>
		where TIElement : IMediaElement
		where TSource : MediaSource<TIOutput, TIInput, TIInputCollection, TSource, TFrame, TBuffer, TBufferCollection, TFormat>, TIOutput
		where TSink : MediaSink<TIOutput, TIOutputCollection, TIInput, TSink, TFrame, TBuffer, TBufferCollection, TFormat>, TIInput
		where TPipe : MediaPipe<TIOutput, TIOutputCollection, TIInput, TIInputCollection, TPipe, TFrame, TBuffer, TBufferCollection, TFormat>, TIOutput, TIInput
		where TTrack : MediaTrack<TIOutput, TIOutputCollection, TIInput, TIInputCollection, TIElement, TSource, TSink, TPipe, TTrack, TBranch, TFrame, TBuffer, TBufferCollection, TFormat>
		where TBranch : MediaBranch<TIOutput, TIOutputCollection, TIInput, TIInputCollection, TIElement, TSource, TSink, TPipe, TTrack, TBranch, TFrame, TBuffer, TBufferCollection, TFormat>, TIElement
		where TFrame : MediaFrame<TBuffer, TBufferCollection, TFormat, TFrame>
		where TBuffer : MediaBuffer<TFormat, TBuffer>
		where TBufferCollection : MediaBufferCollection<TBuffer, TBufferCollection, TFormat>
		where TFormat : MediaFormat<TFormat>
		where TFormatCollection : MediaFormatCollection<TFormat, TFormatCollection> {

		private static readonly ILog _log = Log.GetLogger(typeof(MediaStream<,,,,,,,,,,,,,,>));

		// These bound the dynamic RTP payload type range. GetLocalPayloadType uses it only when no
		// remembered, registered or static type is free.
		private const int MinDynamicPayloadType = 96;
		private const int MaxDynamicPayloadType = 127;

		// _IOLock guards _Inputs, _Outputs and _InputSinks. _TransportLock guards the remote and
		// negotiated formats and the transport start and stop, and it is also passed to the RTP
		// transport and listener.
		private readonly object _IOLock = new object();
		private readonly object _TransportLock = new object();
		private List<TIOutput> _Inputs = new List<TIOutput>();
		private List<TIInput> _Outputs = new List<TIInput>();
		// Each input is mapped to the null sink the stream attached to it, so RemoveInput can
		// detach that sink again.
		private readonly Dictionary<TIOutput, TIInput> _InputSinks = new Dictionary<TIOutput, TIInput>();

		private readonly MediaStreamMediaDescriptionManager<TFormat> _MediaDescriptionManager = new MediaStreamMediaDescriptionManager<TFormat>();
		// One SSRC is generated per stream for its whole life. Every frame sent is stamped with
		// it, and it is announced in the SDP send encoding.
		private readonly long _LocalSynchronizationSource;

		// payload types given to local formats, by full name, so that renegotiations keep them
		private readonly Dictionary<string, int> _LocalPayloadTypes = new Dictionary<string, int>();
		// formats of the last remote description, in the remote order of preference
		private List<TFormat> _RemoteFormats = new List<TFormat>();
		// formats both sides agreed on, with the payload types to use on the wire
		private List<TFormat> _NegotiatedFormats = new List<TFormat>();

		private Rtp.Listener _Listener;
		private BundleTransport _ListenerBundleTransport;
		private BundleTransport _ListenerRtcpBundleTransport;

		/// <summary>
		/// Creates a media stream.
		/// </summary>
		/// <param name="type">The stream type (audio or video).</param>
		/// <param name="jitterConfig">The jitter buffer configuration of the receive side.</param>
		protected MediaStream(StreamType type, JitterConfig jitterConfig)
			: base(type) {
			// A null jitter configuration falls back to the defaults.
			JitterConfig = jitterConfig ?? new JitterConfig();
			NackConfig = new NackConfig();
			RedFecConfig = new RedFecConfig();

			RedFecPolicy = RedFecPolicy.Disabled;
			NackPolicy = NackPolicy.Negotiated;
			NackPliPolicy = NackPliPolicy.Negotiated;
			CcmFirPolicy = CcmFirPolicy.Negotiated;
			CcmLrrPolicy = CcmLrrPolicy.Disabled;
			CcmTmmbrPolicy = CcmTmmbrPolicy.Negotiated;
			CcmTmmbnPolicy = CcmTmmbnPolicy.Negotiated;
			RembPolicy = RembPolicy.Disabled;
			BandwidthAdaptationPolicy = BandwidthAdaptationPolicy.Enabled;
			SimulcastMode = SimulcastMode.Disabled;
			MultiplexingSupported = true;

			_LocalSynchronizationSource = Utility.GenerateSynchronizationSource();

			// The stream listens to its own limit changes and passes each new limit to the
			// encoders as a TMMBR.
			OnMaxSendBitrateChange += MediaStreamOnMaxSendBitrateChange;
		}

		#region Abstract members (per media type)

		protected abstract TFormat[] FormatArrayFromList(List<TFormat> formatList);
		protected abstract TIInput[] InputArrayFromList(List<TIInput> inputList);
		protected abstract TIOutput[] OutputArrayFromList(List<TIOutput> outputList);
		protected abstract TFormat CreateFormat(Sdp.Rtp.MapAttribute attribute, Sdp.FormatParametersAttribute formatParametersAttribute);
		protected abstract TFormat CreateFormat(string name, int clockRate, string parameters, int payloadType);
		protected abstract TIOutputCollection CreateOutputCollection(TIInput input);
		protected abstract TIInputCollection CreateInputCollection(TIOutput output);
		protected abstract TFormatCollection CreateMediaFormatCollection();
		protected abstract TFormat CreateRedFormat();
		protected abstract TFormat CreateUlpFecFormat();
		protected abstract bool GetInputSourceMuted(TIOutput input);
		protected abstract void SetInputSourceMuted(TIOutput input, bool value);
		protected abstract bool GetOutputSinkMuted(TIInput output);
		protected abstract void SetOutputSinkMuted(TIInput output, bool value);
		protected abstract void ProcessSdpContentAttribute(Sdp.ContentAttribute sdpContentAttribute, bool isLocalDescription);

		#endregion

		#region Configuration

		/// <summary>
		/// The jitter buffer configuration.
		/// </summary>
		public JitterConfig JitterConfig { get; private set; }

		/// <summary>
		/// The NACK (retransmission) configuration.
		/// </summary>
		public NackConfig NackConfig { get; private set; }

		/// <summary>
		/// The RED/FEC configuration.
		/// </summary>
		public RedFecConfig RedFecConfig { get; private set; }

		public RedFecPolicy RedFecPolicy { get; set; }
		public NackPolicy NackPolicy { get; set; }
		public NackPliPolicy NackPliPolicy { get; set; }
		public CcmFirPolicy CcmFirPolicy { get; set; }
		public CcmLrrPolicy CcmLrrPolicy { get; set; }
		public CcmTmmbrPolicy CcmTmmbrPolicy { get; set; }
		public CcmTmmbnPolicy CcmTmmbnPolicy { get; set; }
		public RembPolicy RembPolicy { get; set; }
		public BandwidthAdaptationPolicy BandwidthAdaptationPolicy { get; set; }

		/// <summary>
		/// Whether RTP and RTCP may share one transport (rtcp-mux).
		/// </summary>
		public bool MultiplexingSupported { get; set; }

		public override SimulcastMode SimulcastMode { get; set; }

		#endregion

		#region Tracks and media

		/// <summary>
		/// The local track whose outputs feed this stream.
		/// </summary>
		public TTrack LocalTrack { get; protected set; }

		/// <summary>
		/// The remote track fed by this stream.
		/// </summary>
		public TTrack RemoteTrack { get; protected set; }

		/// <summary>
		/// The local media this stream sends, if it was created from one.
		/// </summary>
		public LocalMedia LocalMedia { get; protected set; }

		/// <summary>
		/// The remote media this stream renders to, if it was created from one.
		/// </summary>
		public RemoteMedia RemoteMedia { get; protected set; }

		#endregion

		#region Inputs and outputs

		/// <summary>
		/// The elements whose frames this stream sends.
		/// </summary>
		public TIOutput[] Inputs {
			get {
				lock (_IOLock) {
					// Callers get a copy taken under the lock, so they can iterate it while inputs
					// are added or removed. This is also why RemoveInputs() can pass it to
					// RemoveInput.
					return OutputArrayFromList(new List<TIOutput>(_Inputs));
				}
			}
		}

		/// <summary>
		/// The elements that get the frames this stream receives.
		/// </summary>
		public TIInput[] Outputs {
			get {
				lock (_IOLock) {
					return InputArrayFromList(new List<TIInput>(_Outputs));
				}
			}
		}

		/// <summary>
		/// The first input.
		/// </summary>
		public TIOutput Input {
			get {
				lock (_IOLock) {
					return _Inputs.Count == 0 ? null : _Inputs[0];
				}
			}
		}

		/// <summary>
		/// The first output.
		/// </summary>
		public TIInput Output {
			get {
				lock (_IOLock) {
					return _Outputs.Count == 0 ? null : _Outputs[0];
				}
			}
		}

		/// <summary>
		/// The format of the frames sent: the output format of the first input that is not injected.
		/// </summary>
		public TFormat InputFormat {
			get {
				TFormat injected = null;
				// An injected format is returned only when no input has a regular one. For
				// example, inputs [DTMF, Opus] give Opus, and [DTMF] alone gives DTMF. With no
				// inputs the result is null.
				foreach (var input in Inputs) {
					var format = input.OutputFormat;
					if (format != null) {
						if (!format.IsInjected) {
							return format;
						}
						injected = injected ?? format;
					}
				}
				return injected;
			}
		}

		/// <summary>
		/// The format of the frames received: the input format of the first output that is not injected.
		/// </summary>
		public TFormat OutputFormat {
			get {
				TFormat injected = null;
				foreach (var output in Outputs) {
					var format = output.InputFormat;
					if (format != null) {
						if (!format.IsInjected) {
							return format;
						}
						injected = injected ?? format;
					}
				}
				return injected;
			}
		}

		/// <summary>
		/// Adds an input.
		/// </summary>
		public void AddInput(TIOutput input) {
			// A null input throws. Adding the same input twice is a no-op.
			if (input == null) {
				throw new Exception("Input cannot be null.");
			}
			// The capabilities are taken before the list changes, so UpdateLocalDirection can tell
			// whether LocalDirection was still following them.
			var oldCapabilities = DirectionCapabilities;
			lock (_IOLock) {
				if (_Inputs.Contains(input)) {
					return;
				}
				_Inputs.Add(input);
			}
			// The SSRC is assigned before the null sink is attached. Frames raised once the sink
			// enables the pipeline then already carry the stream's SSRC.
			AssignSynchronizationSource(input);
			input.OnRaiseFrame += ProcessInputFrame;
			input.OnRaiseControlFrameResponses += ProcessInputControlFrameResponses;
			AddInputSink(input);
			UpdateLocalDirection(oldCapabilities);
		}

		// Sources and pipes raise frames only while one of their outputs is enabled, so an input whose frames go to
		// the stream alone (through OnRaiseFrame) would discard them: the stream gives each input an enabled null sink
		// of its output format, which keeps the pipeline before it (source, encoder, packetizer) running.
		private void AddInputSink(TIOutput input) {
			// The value is boxed to object because a generic TFormat cannot be cast straight to
			// AudioFormat or VideoFormat, and a sink cannot be cast straight to TIInput.
			object format = input.OutputFormat;
			object sink = null;
			if (format is AudioFormat) {
				sink = new NullAudioSink((AudioFormat)format);
			} else if (format is VideoFormat) {
				sink = new NullVideoSink((VideoFormat)format);
			}
			// A null format, or one that is neither audio nor video, gets no sink. Such an input
			// raises frames only if something else keeps its outputs enabled.
			if (sink == null) {
				return;
			}
			lock (_IOLock) {
				_InputSinks[input] = (TIInput)sink;
			}
			// The sink is attached outside the lock, so no callback from the input runs while
			// _IOLock is held.
			input.AddOutput((TIInput)sink);
		}

		private void RemoveInputSink(TIOutput input) {
			TIInput sink;
			lock (_IOLock) {
				if (!_InputSinks.TryGetValue(input, out sink)) {
					return;
				}
				_InputSinks.Remove(input);
			}
			input.RemoveOutput(sink);
		}

		// The sources feeding this stream stamp their frames with the stream's SSRC (the one in the SDP), so that
		// the RTP sender and the feedback addressed to it (key frame requests, TMMBR) reach the whole send pipeline.
		// Sources are created with an SSRC of their own, which the stream's replaces.
		private void AssignSynchronizationSource(TIOutput input) {
			// Sources take the SSRC directly. Pipes pass it down to their own inputs until a
			// source is reached. Any other element is left as it is.
			var source = input as TSource;
			if (source != null) {
				source.OutputSynchronizationSource = _LocalSynchronizationSource;
				return;
			}
			var pipe = input as TPipe;
			if (pipe != null) {
				foreach (var pipeInput in pipe.Inputs) {
					AssignSynchronizationSource(pipeInput);
				}
			}
		}

		/// <summary>
		/// Adds inputs.
		/// </summary>
		public void AddInputs(TIOutput[] inputs) {
			foreach (var input in inputs) {
				AddInput(input);
			}
		}

		/// <summary>
		/// Removes an input.
		/// </summary>
		public bool RemoveInput(TIOutput input) {
			if (input == null) {
				return false;
			}
			var oldCapabilities = DirectionCapabilities;
			lock (_IOLock) {
				// An unknown input returns false, and its events are left alone.
				if (!_Inputs.Remove(input)) {
					return false;
				}
			}
			input.OnRaiseFrame -= ProcessInputFrame;
			input.OnRaiseControlFrameResponses -= ProcessInputControlFrameResponses;
			RemoveInputSink(input);
			UpdateLocalDirection(oldCapabilities);
			return true;
		}

		/// <summary>
		/// Removes inputs.
		/// </summary>
		public void RemoveInputs(TIOutput[] inputs) {
			foreach (var input in inputs) {
				RemoveInput(input);
			}
		}

		/// <summary>
		/// Removes all inputs.
		/// </summary>
		public void RemoveInputs() {
			// Inputs is a copy, so removing from the list while looping over it is allowed.
			RemoveInputs(Inputs);
		}

		/// <summary>
		/// Adds an output.
		/// </summary>
		public void AddOutput(TIInput output) {
			if (output == null) {
				throw new Exception("Output cannot be null.");
			}
			var oldCapabilities = DirectionCapabilities;
			lock (_IOLock) {
				if (_Outputs.Contains(output)) {
					return;
				}
				_Outputs.Add(output);
			}
			// Outputs are subscribed only for control frames. Received media reaches them through
			// ReceiveFrame.
			output.OnRaiseControlFrames += ProcessOutputControlFrames;
			UpdateLocalDirection(oldCapabilities);
		}

		/// <summary>
		/// Adds outputs.
		/// </summary>
		public void AddOutputs(TIInput[] outputs) {
			foreach (var output in outputs) {
				AddOutput(output);
			}
		}

		/// <summary>
		/// Removes an output.
		/// </summary>
		public bool RemoveOutput(TIInput output) {
			if (output == null) {
				return false;
			}
			var oldCapabilities = DirectionCapabilities;
			lock (_IOLock) {
				if (!_Outputs.Remove(output)) {
					return false;
				}
			}
			output.OnRaiseControlFrames -= ProcessOutputControlFrames;
			UpdateLocalDirection(oldCapabilities);
			return true;
		}

		/// <summary>
		/// Removes outputs.
		/// </summary>
		public void RemoveOutputs(TIInput[] outputs) {
			foreach (var output in outputs) {
				RemoveOutput(output);
			}
		}

		/// <summary>
		/// Removes all outputs.
		/// </summary>
		public void RemoveOutputs() {
			RemoveOutputs(Outputs);
		}

		// The direction comes from the counts alone. For example, one input and no outputs give
		// SendOnly, and neither gives Inactive.
		internal override StreamDirection DirectionCapabilities {
			get {
				bool canSend, canReceive;
				lock (_IOLock) {
					canSend = _Inputs.Count > 0;
					canReceive = _Outputs.Count > 0;
				}
				if (canSend && canReceive) {
					return StreamDirection.SendReceive;
				}
				if (canSend) {
					return StreamDirection.SendOnly;
				}
				if (canReceive) {
					return StreamDirection.ReceiveOnly;
				}
				return StreamDirection.Inactive;
			}
		}

		// The local direction follows the inputs and outputs until the application sets another one.
		private void UpdateLocalDirection(StreamDirection oldCapabilities) {
			var localDirection = LocalDirection;
			// LocalDirection follows the capabilities only while it still equals the old ones. For
			// example, it moves from SendOnly to SendReceive when an output is added. If the
			// application set ReceiveOnly on a SendOnly stream, it stays ReceiveOnly.
			if (localDirection == StreamDirection.Unset || localDirection == oldCapabilities) {
				LocalDirection = DirectionCapabilities;
			}
		}

		#endregion

		#region Muting

		public override bool InputMuted {
			get { return GetInputSourceMuted(Inputs); }
			set { SetInputSourceMuted(Inputs, value); }
		}

		public override bool OutputMuted {
			get { return GetOutputSinkMuted(Outputs); }
			set { SetOutputSinkMuted(Outputs, value); }
		}

		/// <summary>
		/// Whether all of the given inputs that are not injected are muted at their source.
		/// </summary>
		protected bool GetInputSourceMuted(TIOutput[] inputs) {
			// Returns false when no input counts, whether there are no inputs or all are injected.
			// A stream with nothing to mute is reported as unmuted.
			var found = false;
			foreach (var input in inputs) {
				if (IsInjected(input.OutputFormat)) {
					continue;
				}
				if (!GetInputSourceMuted(input)) {
					return false;
				}
				found = true;
			}
			return found;
		}

		/// <summary>
		/// Mutes or unmutes the sources of the given inputs that are not injected.
		/// </summary>
		protected void SetInputSourceMuted(TIOutput[] inputs, bool value) {
			foreach (var input in inputs) {
				if (!IsInjected(input.OutputFormat)) {
					SetInputSourceMuted(input, value);
				}
			}
		}

		/// <summary>
		/// Whether all of the given outputs that are not injected are muted at their sink.
		/// </summary>
		protected bool GetOutputSinkMuted(TIInput[] outputs) {
			// Same rule as for inputs: no output that counts means not muted.
			var found = false;
			foreach (var output in outputs) {
				if (IsInjected(output.InputFormat)) {
					continue;
				}
				if (!GetOutputSinkMuted(output)) {
					return false;
				}
				found = true;
			}
			return found;
		}

		/// <summary>
		/// Mutes or unmutes the sinks of the given outputs that are not injected.
		/// </summary>
		protected void SetOutputSinkMuted(TIInput[] outputs, bool value) {
			foreach (var output in outputs) {
				if (!IsInjected(output.InputFormat)) {
					SetOutputSinkMuted(output, value);
				}
			}
		}

		// A null format counts as not injected, so its element is muted or unmuted too.
		private static bool IsInjected(TFormat format) {
			return format != null && format.IsInjected;
		}

		#endregion

		#region Frames

		/// <summary>
		/// Raised for each frame from the inputs before it is sent. Set <c>Discard</c> on the frame to drop it.
		/// </summary>
		public event Action1<TFrame> OnProcessFrame;

		/// <summary>
		/// Raised for each frame received before it reaches the outputs.
		/// </summary>
		public event Action1<TFrame> OnRaiseFrame;

		/// <summary>
		/// Raised when control frames (e.g. key frame requests from the decoders) are sent to the remote side.
		/// </summary>
		public event Action1<MediaControlFrame[]> OnRaiseControlFrames;

		/// <summary>
		/// Raised when control frames from the remote side reach the inputs.
		/// </summary>
		public event Action1<MediaControlFrame[]> OnProcessControlFrames;

		/// <summary>
		/// Whether injected frames (e.g. DTMF tones) can be sent: the remote side accepted an injected format.
		/// </summary>
		protected bool InjectionAllowed {
			get {
				foreach (var format in NegotiatedFormats) {
					if (format.IsInjected) {
						return true;
					}
				}
				return false;
			}
		}

		/// <summary>
		/// The formats both sides agreed on, with their payload types.
		/// </summary>
		public TFormat[] NegotiatedFormats {
			get {
				lock (_TransportLock) {
					return FormatArrayFromList(new List<TFormat>(_NegotiatedFormats));
				}
			}
		}

		private bool IsSending {
			get {
				var direction = Direction;
				return direction == StreamDirection.SendReceive || direction == StreamDirection.SendOnly;
			}
		}

		private bool IsReceiving {
			get {
				var direction = Direction;
				return direction == StreamDirection.SendReceive || direction == StreamDirection.ReceiveOnly;
			}
		}

		private void ProcessInputFrame(TFrame frame) {
			if (frame == null) {
				return;
			}
			// The handler is copied to a local first, so an unsubscribe between the check and the
			// call cannot null it.
			var onProcessFrame = OnProcessFrame;
			if (onProcessFrame != null) {
				// A failing handler is logged, and the frame still goes on to be sent.
				try {
					onProcessFrame(frame);
				} catch (Exception ex) {
					_log.Error(LogContext, string.Format("Exception while processing a frame for stream {0}.", Id), ex);
				}
			}
			// Discard is checked after the handlers so they can drop the frame. Frames are also
			// dropped silently while the direction does not include sending.
			if (frame.Discard || !IsSending) {
				return;
			}
			// Frames are restamped here because pipes or sources can emit frames with an SSRC
			// other than the stream's.
			if (frame.SynchronizationSource != _LocalSynchronizationSource) {
				frame.SynchronizationSource = _LocalSynchronizationSource;
			}
			var transport = RtpTransport;
			if (transport == null) {
				return;
			}
			var result = transport.SendFrame(frame);
			// A failed send is logged only at verbose level, since it can happen for every frame.
			if (result != MediaTransport<TFrame, TBuffer, TBufferCollection, TFormat, TFormatCollection>.SendFrameSuccess && Log.IsVerboseEnabled) {
				_log.Verbose(LogContext, string.Format("Stream {0} could not send a frame (result {1}).", Id, result.ToString()));
			}
		}

		/// <summary>
		/// Delivers a received frame to the outputs whose input format it carries.
		/// </summary>
		internal void ReceiveFrame(TFrame frame) {
			if (frame == null || !IsReceiving) {
				return;
			}
			var onRaiseFrame = OnRaiseFrame;
			if (onRaiseFrame != null) {
				onRaiseFrame(frame);
			}
			if (frame.Discard) {
				return;
			}
			foreach (var output in Outputs) {
				var inputFormat = output.InputFormat;
				// An output with no input format takes every frame. Any other output gets only
				// frames that carry a buffer in its format.
				if (inputFormat == null || frame.GetBuffer(inputFormat) != null) {
					try {
						// A throwing output is logged so the remaining outputs still get the
						// frame.
						output.ProcessFrame(frame);
					} catch (Exception ex) {
						_log.Error(LogContext, string.Format("Exception while passing a received frame of stream {0} to an output.", Id), ex);
					}
				}
			}
		}

		// control frames from the remote side (key frame requests, bitrate limits) go up to the inputs
		private void ProcessReceivedControlFrames(MediaControlFrame[] controlFrames) {
			// Null or empty arrays are ignored.
			if (controlFrames == null || controlFrames.Length == 0) {
				return;
			}
			var onProcessControlFrames = OnProcessControlFrames;
			if (onProcessControlFrames != null) {
				onProcessControlFrames(controlFrames);
			}
			foreach (var input in Inputs) {
				input.ProcessControlFrames(controlFrames);
			}
		}

		// control frame responses from the remote side go down to the outputs
		private void ProcessReceivedControlFrameResponses(MediaControlFrame[] controlFrameResponses) {
			if (controlFrameResponses == null || controlFrameResponses.Length == 0) {
				return;
			}
			foreach (var output in Outputs) {
				output.ProcessControlFrameResponses(controlFrameResponses);
			}
		}

		// control frames from the outputs (e.g. a decoder asking for a key frame) go to the remote side
		private void ProcessOutputControlFrames(MediaControlFrame[] controlFrames) {
			if (controlFrames == null) {
				return;
			}
			// statistics frames (a decoder reporting a decoded frame) stay local: they are no RTCP
			var remoteFrames = new List<MediaControlFrame>();
			foreach (var controlFrame in controlFrames) {
				if (!(controlFrame is StatControlFrame)) {
					remoteFrames.Add(controlFrame);
				}
			}
			// This may pass an empty array when every frame was a statistics frame.
			// SendControlFrames ignores empty arrays.
			SendControlFrames(remoteFrames.ToArray());
		}

		// control frame responses from the inputs (e.g. TMMBN) go to the remote side
		private void ProcessInputControlFrameResponses(MediaControlFrame[] controlFrameResponses) {
			if (controlFrameResponses == null || controlFrameResponses.Length == 0) {
				return;
			}
			var transport = RtpTransport;
			if (transport != null) {
				transport.SendControlFrameResponses(controlFrameResponses);
			}
		}

		/// <summary>
		/// Sends control frames to the remote side.
		/// </summary>
		protected void SendControlFrames(MediaControlFrame[] controlFrames) {
			if (controlFrames == null || controlFrames.Length == 0) {
				return;
			}
			var onRaiseControlFrames = OnRaiseControlFrames;
			if (onRaiseControlFrames != null) {
				onRaiseControlFrames(controlFrames);
			}
			var transport = RtpTransport;
			if (transport != null) {
				transport.SendControlFrames(controlFrames, -1);
			}
		}

		/// <summary>
		/// Passes control frames to the inputs, as if the remote side had sent them.
		/// </summary>
		protected bool ProcessControlFramesToInputs(MediaControlFrame[] controlFrames) {
			var inputs = Inputs;
			// Returns false when no input is there to take the frames. Otherwise it returns true
			// even for a null or empty array.
			if (inputs.Length == 0) {
				return false;
			}
			ProcessReceivedControlFrames(controlFrames);
			return true;
		}

		#endregion

		#region Bitrate

		public event Action1<BitrateRequest> OnDiscardBitrateRequest;
		public event Action1<BitrateNotification> OnDiscardBitrateNotification;

		/// <summary>
		/// Applies a bitrate request from the server to the send side; raises <see cref="OnDiscardBitrateRequest"/> when
		/// this stream has nothing to send.
		/// </summary>
		public override bool RaiseBitrateRequest(BitrateRequest bitrateRequest) {
			if (bitrateRequest == null) {
				return false;
			}
			// With no inputs the request is handed to OnDiscardBitrateRequest and false is
			// returned. MaxSendBitrate is not changed.
			if (Inputs.Length == 0) {
				var handler = OnDiscardBitrateRequest;
				if (handler != null) {
					handler(bitrateRequest);
				}
				return false;
			}
			if (!base.RaiseBitrateRequest(bitrateRequest)) {
				return false;
			}
			// A bitrate of 0 or less keeps the current limit but still returns true.
			if (bitrateRequest.Bitrate > 0) {
				MaxSendBitrate = bitrateRequest.Bitrate;
			}
			return true;
		}

		/// <summary>
		/// Passes a bitrate notification from the server to the receive side; raises
		/// <see cref="OnDiscardBitrateNotification"/> when this stream receives nothing.
		/// </summary>
		public bool RaiseBitrateNotification(BitrateNotification bitrateNotification) {
			if (bitrateNotification == null) {
				return false;
			}
			if (Outputs.Length == 0) {
				var handler = OnDiscardBitrateNotification;
				if (handler != null) {
					handler(bitrateNotification);
				}
				return false;
			}
			return true;
		}

		// a new send limit reaches the encoders as a TMMBR, the way a remote limit would
		private void MediaStreamOnMaxSendBitrateChange(int maxBitrate) {
			// A limit of 0 or less does not reach the encoders.
			if (maxBitrate <= 0) {
				return;
			}
			foreach (var input in Inputs) {
				var synchronizationSource = input.OutputSynchronizationSource;
				// Injected inputs and inputs whose SSRC is -1 get no TMMBR.
				if (!IsInjected(input.OutputFormat) && synchronizationSource != -1) {
					input.ProcessControlFrames(new MediaControlFrame[] { TmmbrControlFrame.Normalized(maxBitrate, synchronizationSource) });
				}
			}
		}

		#endregion

		#region SDP

		internal override MediaDescriptionManagerBase MediaDescriptionManager {
			get { return _MediaDescriptionManager; }
		}

		internal override Sdp.MediaDescription CreateSdpMediaDescription(Sdp.Message sdpMessage, bool supportSdes, bool isOffer, bool isRenegotiation, BundlePolicy bundlePolicy) {
			var requirements = CreateRequirements(isOffer);
			// SDES is used only if both the requirements and the caller allow it.
			requirements.UseSdes = requirements.UseSdes && supportSdes;
			requirements.BundlePolicy = bundlePolicy;
			return _MediaDescriptionManager.CreateSdpMediaDescription(requirements, sdpMessage, isOffer, isRenegotiation);
		}

		internal override Error ProcessSdpMediaDescription(Sdp.Message sdpMessage, Sdp.MediaDescription sdpMediaDescription, int index, bool isLocalDescription, bool isOffer, bool isRenegotiation) {
			var error = base.ProcessSdpMediaDescription(sdpMessage, sdpMediaDescription, index, isLocalDescription, isOffer, isRenegotiation);
			if (error != null) {
				return error;
			}

			// CreateRequirements below filters the local formats against the remote ones, so they
			// must be stored before it runs.
			if (!isLocalDescription) {
				// the remote formats are needed to answer, so read them first
				ReadRemoteFormats(sdpMediaDescription);
			}

			var requirements = CreateRequirements(isOffer);
			error = _MediaDescriptionManager.ProcessSdpMediaDescription(requirements, sdpMessage, index, isLocalDescription, isRenegotiation, isOffer);
			if (error != null) {
				return error;
			}

			UpdateProperties(isRenegotiation, isOffer, isLocalDescription);
			ExtractCanonicalName(sdpMediaDescription, isLocalDescription);
			RelatedMediaDescription = sdpMediaDescription;

			if (isLocalDescription) {
				// the session may have renumbered payload types (one numbering across bundled streams); keep them
				RememberLocalPayloadTypes(sdpMediaDescription);
				var direction = sdpMediaDescription.StreamDirection;
				// Once a local description sets a direction that differs from the capabilities,
				// UpdateLocalDirection stops tracking inputs and outputs.
				if (direction != StreamDirection.Unset && direction != LocalDirection) {
					LocalDirection = direction;
				}
			} else {
				var direction = _MediaDescriptionManager.RemoteDirection;
				if (direction != StreamDirection.Unset) {
					RemoteDirection = direction;
				}
				// This is replaced by every remote description, including with a value the new
				// description does not set.
				RemoteBandwidth = _MediaDescriptionManager.RemoteBandwidth;
			}

			// an offer alone does not settle the formats; an answer (local or remote) does
			if (!isOffer) {
				// This runs after RememberLocalPayloadTypes, so GetLocalFormats inside it sees the
				// payload types of the latest local description.
				NegotiateFormats();
			}

			var contentAttribute = sdpMediaDescription.GetContentAttribute();
			if (contentAttribute != null) {
				ProcessSdpContentAttribute(contentAttribute, isLocalDescription);
			}

			// Inputs are processed before outputs. The first error stops the loop, and then the
			// running transport is not given the new parameters.
			foreach (var input in Inputs) {
				error = input.ProcessSdpMediaDescriptionFromOutput(sdpMediaDescription, isOffer, isLocalDescription);
				if (error != null) {
					return error;
				}
			}
			foreach (var output in Outputs) {
				error = output.ProcessSdpMediaDescriptionFromInput(sdpMediaDescription, isOffer, isLocalDescription);
				if (error != null) {
					return error;
				}
			}

			// renegotiation of a running stream: the transport gets the new parameters
			if (!isOffer && RtpTransport != null) {
				// RtpTransport is checked again under the lock because StopTransport may clear it
				// in between.
				lock (_TransportLock) {
					var transport = RtpTransport;
					if (transport != null) {
						transport.SetParameters(CreateRtpParameters());
						transport.Direction = Direction;
					}
				}
			}
			return null;
		}

		internal override void RemoveSupportForTransportCCInDescription() {
			var description = RelatedMediaDescription;
			if (description != null) {
				_MediaDescriptionManager.RemoveSupportForTransportCC(description);
			}
		}

		private MediaStreamMediaDescriptionRequirements<TFormat> CreateRequirements(bool isOffer) {
			var requirements = new MediaStreamMediaDescriptionRequirements<TFormat>();
			PopulateProperties(requirements);

			var localDirection = LocalDirection;
			// With no explicit local direction, the description follows the current inputs and
			// outputs.
			if (localDirection == StreamDirection.Unset) {
				localDirection = DirectionCapabilities;
			}
			var sending = localDirection == StreamDirection.SendReceive || localDirection == StreamDirection.SendOnly;

			requirements.Formats = GetLocalFormats(isOffer);
			requirements.Direction = localDirection;
			requirements.LocalBandwidth = LocalBandwidth;
			requirements.LocalMuted = InputMuted;
			requirements.MultiplexingSupported = MultiplexingSupported;
			requirements.CanonicalName = LocalCanonicalName;
			// Without local media or a local track, the stream id is used for both ids.
			requirements.LocalDescriptionMediaId = LocalMedia != null ? LocalMedia.Id : Id;
			requirements.LocalDescriptionTrackId = LocalTrack != null ? LocalTrack.Id : Id;
			// A send encoding, carrying the stream's SSRC, is announced only when sending. No
			// receive encodings are announced.
			requirements.SendEncodings = sending ? new EncodingInfo[] { new EncodingInfo { SynchronizationSource = _LocalSynchronizationSource } } : new EncodingInfo[0];
			requirements.ReceiveEncodings = new EncodingInfo[0];
			requirements.SimulcastMode = SimulcastMode;

			var rtcpCoreTransport = CoreTransportRtcp;
			if (rtcpCoreTransport != null) {
				requirements.LikelySecondaryTransportAddress = ObtainLikelyTransportAddress(rtcpCoreTransport);
			}

			requirements.RembPolicy = RembPolicy;
			requirements.NackPolicy = NackPolicy;
			requirements.NackPliPolicy = NackPliPolicy;
			requirements.CcmFirPolicy = CcmFirPolicy;
			requirements.CcmLrrPolicy = CcmLrrPolicy;
			requirements.CcmTmmbrPolicy = CcmTmmbrPolicy;
			requirements.CcmTmmbnPolicy = CcmTmmbnPolicy;
			requirements.RedFecPolicy = RedFecPolicy;

			// the MID header extension lets a bundled transport route packets to this stream
			requirements.SdesMidPolicy = MediaHeaderExtensionPolicy.Negotiated;
			requirements.SdesMidLocalDirection = localDirection;
			// Absolute send time is offered only when bandwidth adaptation is enabled.
			requirements.AbsoluteSenderTimePolicy = BandwidthAdaptationPolicy == BandwidthAdaptationPolicy.Enabled ? MediaHeaderExtensionPolicy.Negotiated : MediaHeaderExtensionPolicy.Disabled;
			requirements.AbsoluteSenderTimeLocalDirection = localDirection;
			return requirements;
		}

		// the formats this stream can send (inputs) and receive (outputs), each with a payload type
		private TFormat[] GetLocalFormats(bool isOffer) {
			// Candidates come from inputs first, then outputs, then RED and ULPFEC. Duplicates are
			// dropped by equivalence, so a format shared by both sides appears once, as the
			// input's.
			var candidates = new List<TFormat>();
			foreach (var input in Inputs) {
				AddCandidateFormat(candidates, input.OutputFormat);
			}
			foreach (var output in Outputs) {
				AddCandidateFormat(candidates, output.InputFormat);
			}
			if (RedFecPolicy == RedFecPolicy.Negotiated) {
				AddCandidateFormat(candidates, CreateRedFormat());
				AddCandidateFormat(candidates, CreateUlpFecFormat());
			}
			candidates = SortByPreference(candidates);

			List<TFormat> remoteFormats;
			lock (_TransportLock) {
				// The remote formats are copied under the lock so the matching below runs without
				// holding it.
				remoteFormats = new List<TFormat>(_RemoteFormats);
			}

			var formats = new List<TFormat>();
			var usedPayloadTypes = new List<int>();
			foreach (var candidate in candidates) {
				var remoteFormat = FindMatching(remoteFormats, candidate);
				// An offer, or an answer with no remote formats yet, lists every candidate.
				if (!isOffer && remoteFormats.Count > 0 && remoteFormat == null) {
					// an answer holds only formats of the offer
					continue;
				}
				var format = candidate.Clone();
				format.IsPacketized = true;
				// The remote payload type is reused unless an earlier format in this round took
				// it. For example, two local formats that both match remote 111: the first gets
				// 111, the second a local one.
				if (remoteFormat != null && !usedPayloadTypes.Contains(remoteFormat.RegisteredPayloadType)) {
					format.RegisteredPayloadType = remoteFormat.RegisteredPayloadType;
				} else {
					format.RegisteredPayloadType = GetLocalPayloadType(format, usedPayloadTypes);
				}
				// A format that gets a negative payload type is left out of the description.
				if (format.RegisteredPayloadType < 0) {
					_log.Warn(LogContext, string.Format("No payload type left for format {0} on stream {1}.", format.FullName, Id));
					continue;
				}
				usedPayloadTypes.Add(format.RegisteredPayloadType);
				formats.Add(format);
			}
			return FormatArrayFromList(formats);
		}

		private void AddCandidateFormat(List<TFormat> candidates, TFormat format) {
			if (format == null || GetCodecDisabled(format.Name) || FindEquivalent(candidates, format) != null) {
				return;
			}
			candidates.Add(format);
		}

		private List<TFormat> SortByPreference(List<TFormat> formats) {
			var preferredCodecs = PreferredCodecs;
			if (preferredCodecs == null || preferredCodecs.Length == 0) {
				return formats;
			}
			var sorted = new List<TFormat>();
			foreach (var codec in preferredCodecs) {
				foreach (var format in formats) {
					// Names match case-insensitively. For example, preferred ["VP8","H264"] over
					// [H264, VP8, RED] gives [VP8, H264, RED]. Formats not named keep their order
					// at the end.
					if (!sorted.Contains(format) && string.Equals(format.Name, codec, StringComparison.OrdinalIgnoreCase)) {
						sorted.Add(format);
					}
				}
			}
			foreach (var format in formats) {
				if (!sorted.Contains(format)) {
					sorted.Add(format);
				}
			}
			return sorted;
		}

		private int GetLocalPayloadType(TFormat format, List<int> usedPayloadTypes) {
			int payloadType;
			// The order of choice is: the type remembered for this FullName, then the registered
			// type, then the static type, then the first free dynamic type. For example, with 96
			// and 97 used and 98 remembered for another format, 99 is chosen.
			if (_LocalPayloadTypes.TryGetValue(format.FullName, out payloadType) && !usedPayloadTypes.Contains(payloadType)) {
				return payloadType;
			}
			if (format.RegisteredPayloadType >= 0 && !usedPayloadTypes.Contains(format.RegisteredPayloadType)) {
				payloadType = format.RegisteredPayloadType;
			} else if (format.StaticPayloadType >= 0 && !usedPayloadTypes.Contains(format.StaticPayloadType)) {
				payloadType = format.StaticPayloadType;
			} else {
				payloadType = -1;
				for (var pt = MinDynamicPayloadType; pt <= MaxDynamicPayloadType; pt++) {
					if (!usedPayloadTypes.Contains(pt) && !_LocalPayloadTypes.ContainsValue(pt)) {
						payloadType = pt;
						break;
					}
				}
			}
			if (payloadType >= 0) {
				// The choice is remembered by FullName so later offers and answers give the format
				// the same type.
				_LocalPayloadTypes[format.FullName] = payloadType;
			}
			return payloadType;
		}

		private static TFormat FindEquivalent(List<TFormat> formats, TFormat format) {
			foreach (var f in formats) {
				if (f.IsEquivalent(format, true)) {
					return f;
				}
			}
			return null;
		}

		// an equivalent format, or else one compatible with it (e.g. another H.264 level the codec can handle)
		private static TFormat FindMatching(List<TFormat> formats, TFormat format) {
			var equivalent = FindEquivalent(formats, format);
			if (equivalent != null) {
				return equivalent;
			}
			// Both sides are compared with IsPacketized set, so that flag cannot make IsCompatible
			// differ.
			var packetizedFormat = format.Clone();
			packetizedFormat.IsPacketized = true;
			foreach (var f in formats) {
				var packetized = f.Clone();
				packetized.IsPacketized = true;
				if (packetized.IsCompatible(packetizedFormat)) {
					// The matching entry itself is returned, not the clone, so it keeps its own
					// payload type.
					return f;
				}
			}
			return null;
		}

		private void ReadRemoteFormats(Sdp.MediaDescription sdpMediaDescription) {
			var remoteFormats = new List<TFormat>();
			foreach (var mapAttribute in sdpMediaDescription.GetRtpMapAttributes()) {
				// Formats CreateFormat cannot build are skipped. The remaining ones keep the
				// remote order of preference.
				var format = CreateFormat(mapAttribute, mapAttribute.RelatedFormatParametersAttribute);
				if (format != null) {
					format.RegisteredPayloadType = mapAttribute.PayloadType;
					remoteFormats.Add(format);
				}
			}
			lock (_TransportLock) {
				_RemoteFormats = remoteFormats;
			}
		}

		private void RememberLocalPayloadTypes(Sdp.MediaDescription sdpMediaDescription) {
			var candidates = new List<TFormat>();
			foreach (var input in Inputs) {
				AddCandidateFormat(candidates, input.OutputFormat);
			}
			foreach (var output in Outputs) {
				AddCandidateFormat(candidates, output.InputFormat);
			}
			// Each rtpmap of the local description whose format matches a local candidate stores
			// its payload type under that candidate's FullName.
			foreach (var mapAttribute in sdpMediaDescription.GetRtpMapAttributes()) {
				var format = CreateFormat(mapAttribute, mapAttribute.RelatedFormatParametersAttribute);
				if (format == null) {
					continue;
				}
				var candidate = FindMatching(candidates, format);
				if (candidate != null) {
					_LocalPayloadTypes[candidate.FullName] = mapAttribute.PayloadType;
				}
			}
		}

		// formats of the remote description that this stream can handle, with the remote payload types
		private void NegotiateFormats() {
			// GetLocalFormats(true) returns all local formats, not only those in the offer. The
			// result follows the remote order and uses the remote payload types. For example,
			// remote [111 opus, 0 PCMU] against local [PCMU 0, opus 96] gives [opus 111, PCMU 0].
			var localFormats = new List<TFormat>(GetLocalFormats(true));
			var negotiated = new List<TFormat>();
			lock (_TransportLock) {
				foreach (var remoteFormat in _RemoteFormats) {
					var localFormat = FindMatching(localFormats, remoteFormat);
					if (localFormat == null) {
						continue;
					}
					var format = localFormat.Clone();
					format.IsPacketized = true;
					format.RegisteredPayloadType = remoteFormat.RegisteredPayloadType;
					negotiated.Add(format);
				}
				_NegotiatedFormats = negotiated;
			}
			// No remote formats means nothing to warn about. Only a remote list with no match is
			// logged.
			if (negotiated.Count == 0 && _RemoteFormats.Count > 0) {
				_log.Warn(LogContext, string.Format("Stream {0} has no format in common with the remote side.", Id));
			}
		}

		#endregion

		#region Transport

		/// <summary>
		/// The RTP transport of this stream, while connected.
		/// </summary>
		internal Rtp.Transport<TFrame, TBuffer, TBufferCollection, TFormat, TFormatCollection> RtpTransport { get; private set; }

		public override TransportInfo TransportInfo {
			get {
				var coreTransport = CoreTransportRtp;
				return coreTransport == null ? null : coreTransport.GetInfo();
			}
		}

		public override TransportInfo ControlTransportInfo {
			get {
				var coreTransport = CoreTransportRtcp;
				return coreTransport == null ? null : coreTransport.GetInfo();
			}
		}

		protected override void ProcessStateChange() {
			base.ProcessStateChange();
			var state = State;
			if (state == StreamState.Connected) {
				// Connected starts the transport. Closing, Closed, Failing and Failed all stop it,
				// so a failing stream stops sending before it is closed.
				StartTransport();
			} else if (state == StreamState.Closing || state == StreamState.Closed || state == StreamState.Failing || state == StreamState.Failed) {
				StopTransport();
			}
		}

		internal override void Close() {
			// The transport stops before the base class closes, so no frames arrive while it is
			// closing.
			StopTransport();
			base.Close();
		}

		private Rtp.Parameters<TFormat, TFormatCollection> CreateRtpParameters() {
			var parameters = new Rtp.Parameters<TFormat, TFormatCollection>(CreateMediaFormatCollection());
			parameters.CanonicalName = LocalCanonicalName;
			// Both callers hold _TransportLock while this reads _NegotiatedFormats. RED and ULPFEC
			// are also registered as negotiated formats under their payload types.
			foreach (var format in _NegotiatedFormats) {
				if (format.Name == MediaFormat<TFormat>.RedName) {
					parameters.RedFormat = format;
				} else if (format.Name == MediaFormat<TFormat>.UlpFecName) {
					parameters.UlpFecFormat = format;
				}
				parameters.SetNegotiatedFormat(format.RegisteredPayloadType, format);
			}
			if (IsSending) {
				var localSynchronizationSources = _MediaDescriptionManager.LocalSynchronizationSources;
				// If the description manager knows no local SSRC, the stream's own SSRC is used.
				if (localSynchronizationSources.Length == 0) {
					localSynchronizationSources = new long[] { _LocalSynchronizationSource };
				}
				foreach (var ssrc in localSynchronizationSources) {
					parameters.AddLocalSynchronizationSource(ssrc, null, null, -1);
				}
			}
			foreach (var ssrc in _MediaDescriptionManager.RemoteSynchronizationSources) {
				parameters.AddRemoteSynchronizationSource(ssrc, null, null, -1);
			}
			return parameters;
		}

		private bool CreateProtectionParameters(CoreTransport coreTransport, out ProtectionParameters localParameters, out ProtectionParameters remoteParameters) {
			localParameters = null;
			remoteParameters = null;
			var dtlsTransport = coreTransport.DtlsTransport;
			// DTLS keys win over SDES keys. DTLS counts only once its local key is set.
			if (UseDtls && dtlsTransport != null && dtlsTransport.LocalKey != null) {
				var profile = dtlsTransport.SelectedSrtpProtectionProfile;
				localParameters = new ProtectionParameters(profile, dtlsTransport.LocalKey, dtlsTransport.LocalSalt);
				remoteParameters = new ProtectionParameters(profile, dtlsTransport.RemoteKey, dtlsTransport.RemoteSalt);
				return true;
			}
			if (UseSdes && LocalCryptoKey != null && RemoteCryptoKey != null) {
				var profile = ProtectionProfile.EncryptionModeToProtectionProfileCode(EncryptionMode);
				localParameters = new ProtectionParameters(profile, LocalCryptoKey, LocalCryptoSalt);
				remoteParameters = new ProtectionParameters(profile, RemoteCryptoKey, RemoteCryptoSalt);
				return true;
			}
			// Without keys from either source, the transport is not started.
			return false;
		}

		private Rtp.Transport<TFrame, TBuffer, TBufferCollection, TFormat, TFormatCollection> CreateMediaTransport(Transport rtpTransport, Transport rtcpTransport) {
			object transport;
			var diagnosticsConfig = new Diagnostics.Config.DiagnosticsConfig();
			if (Type == StreamType.Audio) {
				// The transport shares _TransportLock with the stream.
				transport = new Rtp.AudioTransport(_TransportLock, SimulcastMode, NackConfig, RedFecConfig, JitterConfig, false, null, rtpTransport, rtcpTransport, diagnosticsConfig);
			} else if (Type == StreamType.Video) {
				transport = new Rtp.VideoTransport(_TransportLock, SimulcastMode, NackConfig, RedFecConfig, JitterConfig, false, null, rtpTransport, rtcpTransport, diagnosticsConfig);
			} else {
				throw new Exception(string.Format("Media streams cannot carry {0} media.", Type.ToString()));
			}
			// The cast goes through object because a concrete transport cannot be cast straight to
			// the generic type.
			return (Rtp.Transport<TFrame, TBuffer, TBufferCollection, TFormat, TFormatCollection>)transport;
		}

		private Rtp.Listener CreateListener(Rtp.Transport<TFrame, TBuffer, TBufferCollection, TFormat, TFormatCollection> transport) {
			object t = transport;
			var audioTransport = t as Rtp.AudioTransport;
			if (audioTransport != null) {
				return new Rtp.Listener(_TransportLock, audioTransport);
			}
			// Any transport that is not audio is cast to VideoTransport. CreateMediaTransport
			// builds only these two types.
			return new Rtp.Listener(_TransportLock, (Rtp.VideoTransport)t);
		}

		/// <summary>
		/// Starts the RTP transport over the connected core transports: negotiated formats and SSRCs, SRTP keys from
		/// DTLS (or SDES), and a listener on the bundle transport that routes this stream's packets.
		/// </summary>
		private void StartTransport() {
			lock (_TransportLock) {
				// A second Connected state change does nothing while a transport runs.
				if (RtpTransport != null) {
					return;
				}
				var coreTransport = CoreTransportRtp;
				if (coreTransport == null || coreTransport.IceTransport == null) {
					_log.Error(LogContext, string.Format("Cannot start the media transport of stream {0}: no core transport.", Id));
					return;
				}
				var rtcpCoreTransport = CoreTransportRtcp;
				// RTCP runs on the RTP core transport when there is no usable RTCP transport, when
				// the stream is bundled, or when rtcp-mux was negotiated.
				if (rtcpCoreTransport == null || rtcpCoreTransport.IceTransport == null || Bundled || _MediaDescriptionManager.MultiplexingSupported) {
					rtcpCoreTransport = coreTransport;
				}

				ProtectionParameters localProtectionParameters, remoteProtectionParameters;
				if (!CreateProtectionParameters(coreTransport, out localProtectionParameters, out remoteProtectionParameters)) {
					_log.Error(LogContext, string.Format("Cannot start the media transport of stream {0}: no SRTP keys.", Id));
					return;
				}

				var transport = CreateMediaTransport(coreTransport.IceTransport, rtcpCoreTransport.IceTransport);
				transport.UpdateLogContext(LogContext);
				transport.ConnectionId = ConnectionId;
				transport.StreamId = Id;
				transport.MediaStreamType = Type;
				transport.Direction = Direction;
				transport.Mid = MediaStreamIdentification;
				transport.IncludeMidSdes = _MediaDescriptionManager.SdesMidDirection != StreamDirection.Inactive && _MediaDescriptionManager.SdesMidDirection != StreamDirection.Unset;
				transport.RembEnabled = _MediaDescriptionManager.RembEnabled;
				var parameters = CreateRtpParameters();
				transport.SetParameters(parameters);

				var extensionParameters = transport.ExtensionParameters as Rtp.ExtensionParameters;
				var registry = _MediaDescriptionManager.RtpHeaderExtensionRegistry;
				if (extensionParameters != null) {
					if (registry != null) {
						extensionParameters.RtpHeaderExtensionRegistry = registry;
					}
					extensionParameters.AbsoluteSenderTimeDirection = _MediaDescriptionManager.AbsoluteSenderTimeDirection;
					extensionParameters.TransportWideCCDirection = _MediaDescriptionManager.RtpTransportWideCCDirection;
					extensionParameters.SdesMidDirection = _MediaDescriptionManager.SdesMidDirection;
					extensionParameters.SdesRtpStreamIdDirection = _MediaDescriptionManager.SdesRtpStreamIdDirection;
					extensionParameters.SdesRepairedRtpStreamIdDirection = _MediaDescriptionManager.SdesRepairedRtpStreamIdDirection;
				}

				// On failure nothing is published, so RtpTransport stays null and a later
				// Connected state can try again.
				if (!transport.SetProtectionParameters(localProtectionParameters, remoteProtectionParameters)) {
					return;
				}

				var listener = CreateListener(transport);
				var payloadTypes = new List<int>();
				foreach (var format in _NegotiatedFormats) {
					payloadTypes.Add(format.RegisteredPayloadType);
				}
				var localSynchronizationSources = parameters.LocalSynchronizationSources;
				var remoteSynchronizationSources = parameters.RemoteSynchronizationSources;
				// The RTCP bundle transport is included only when it is a separate one. Null
				// entries are skipped.
				foreach (var bundleTransport in new BundleTransport[] { coreTransport.BundleTransport, rtcpCoreTransport == coreTransport ? null : rtcpCoreTransport.BundleTransport }) {
					if (bundleTransport == null) {
						continue;
					}
					bundleTransport.SetProtectionParameters(localProtectionParameters, remoteProtectionParameters);
					if (bundleTransport.HeaderExtensionRegistry == null && registry != null) {
						bundleTransport.HeaderExtensionRegistry = registry;
					}
					// The listener is registered twice: by SSRCs and payload types, and by MID.
					// Either one routes a packet to this stream.
					bundleTransport.AddRtpListener(listener, localSynchronizationSources, remoteSynchronizationSources, payloadTypes.ToArray());
					bundleTransport.AddRtpListener(listener, MediaStreamIdentification);
				}
				// These are kept so RemoveListener knows which bundle transports to clean up.
				_ListenerBundleTransport = coreTransport.BundleTransport;
				_ListenerRtcpBundleTransport = rtcpCoreTransport == coreTransport ? null : rtcpCoreTransport.BundleTransport;

				// Handlers are attached before the listener and the transport start, so the first
				// packets received are not lost.
				transport.OnReceiveFrame += ReceiveFrame;
				transport.OnReceiveControlFrames += ProcessReceivedControlFrames;
				transport.OnReceiveControlFrameResponses += ProcessReceivedControlFrameResponses;

				// -1 is kept when the core transport cannot report a size.
				var receiveBufferSize = -1;
				try {
					receiveBufferSize = coreTransport.ReceiveBufferSize;
				} catch (Exception) {
					// no gatherer (e.g. a bypassed ICE transport): the listener picks its default
				}
				listener.Start(receiveBufferSize);
				if (!transport.Start()) {
					_log.Error(LogContext, string.Format("Could not start the media transport of stream {0}.", Id));
					// A failed start undoes the handlers and listener registrations, so nothing
					// stays attached to the bundle transports.
					transport.OnReceiveFrame -= ReceiveFrame;
					transport.OnReceiveControlFrames -= ProcessReceivedControlFrames;
					transport.OnReceiveControlFrameResponses -= ProcessReceivedControlFrameResponses;
					RemoveListener(listener);
					listener.Stop();
					return;
				}
				// The transport and listener are published only after a successful start.
				_Listener = listener;
				RtpTransport = transport;
				_log.Debug(LogContext, string.Format("Started the {0} media transport of stream {1} ({2} formats).", Type.ToString().ToLower(), Id, _NegotiatedFormats.Count.ToString()));
			}

			// the encoders learn the limit that was set before the stream connected
			var maxSendBitrate = MaxSendBitrate;
			// This runs outside the lock. The limit reaches the inputs through the same path as a
			// later change would.
			if (maxSendBitrate > 0) {
				MediaStreamOnMaxSendBitrateChange(maxSendBitrate);
			}
		}

		private void RemoveListener(Rtp.Listener listener) {
			var mid = MediaStreamIdentification;
			if (_ListenerBundleTransport != null) {
				_ListenerBundleTransport.RemoveRtpListener(mid);
			}
			if (_ListenerRtcpBundleTransport != null) {
				_ListenerRtcpBundleTransport.RemoveRtpListener(mid);
			}
			_ListenerBundleTransport = null;
			_ListenerRtcpBundleTransport = null;
		}

		private void StopTransport() {
			Rtp.Transport<TFrame, TBuffer, TBufferCollection, TFormat, TFormatCollection> transport;
			Rtp.Listener listener;
			lock (_TransportLock) {
				// The fields are cleared under the lock, so senders and a concurrent start see no
				// transport from this point on.
				transport = RtpTransport;
				listener = _Listener;
				RtpTransport = null;
				_Listener = null;
				if (transport == null) {
					return;
				}
				transport.OnReceiveFrame -= ReceiveFrame;
				transport.OnReceiveControlFrames -= ProcessReceivedControlFrames;
				transport.OnReceiveControlFrameResponses -= ProcessReceivedControlFrameResponses;
				if (listener != null) {
					RemoveListener(listener);
				}
			}
			// The transport and listener are stopped outside the lock, so the shared lock is not
			// held while they shut down.
			transport.Stop();
			if (listener != null) {
				listener.Stop();
			}
		}

		#endregion

		#region Info

		/// <summary>
		/// Gets the stats of this stream: its transports and the RTP senders and receivers.
		/// </summary>
		internal MediaStreamStats GetStats() {
			var stats = new MediaStreamStats {
				Id = Id,
				Timestamp = DateTime.UtcNow,
				Type = Type,
				Direction = Direction,
				MaxSendBitrate = MaxSendBitrate,
				MaxReceiveBitrate = MaxReceiveBitrate
			};

			var coreTransport = CoreTransportRtp;
			if (coreTransport != null) {
				var transportStats = coreTransport.GetStats();
				var rtcpCoreTransport = CoreTransportRtcp;
				// RTCP multiplexed on the RTP transport has no transport of its own (the stats would hold themselves and never serialize)
				transportStats.RtcpTransport = rtcpCoreTransport != null && rtcpCoreTransport != coreTransport ? rtcpCoreTransport.GetStats() : null;
				stats.Transport = transportStats;
			}

			var transport = RtpTransport;
			if (transport != null) {
				var senders = new List<MediaSenderStats>();
				// Senders and receivers are filled in only while the transport runs. Otherwise
				// those arrays stay unset.
				foreach (var sender in transport.Senders) {
					senders.Add(sender.GetStats());
				}
				var receivers = new List<MediaReceiverStats>();
				foreach (var receiver in transport.Receivers) {
					receivers.Add(receiver.GetStats());
				}
				stats.Senders = senders.ToArray();
				stats.Receivers = receivers.ToArray();
			}
			return stats;
		}

		protected override void PopulateInfo(MediaStreamInfo info) {
			var sendFormats = new List<FormatInfo>();
			foreach (var input in Inputs) {
				var format = input.OutputFormat;
				// Injected formats, such as DTMF, are not reported as send or receive formats.
				if (format != null && !format.IsInjected) {
					sendFormats.Add(format.Info);
				}
			}
			var receiveFormats = new List<FormatInfo>();
			foreach (var output in Outputs) {
				var format = output.InputFormat;
				if (format != null && !format.IsInjected) {
					receiveFormats.Add(format.Info);
				}
			}
			info.SendFormats = sendFormats.ToArray();
			info.ReceiveFormats = receiveFormats.ToArray();
			// The send encoding reports the stream's own SSRC, the same one announced in the SDP.
			if (IsCapableOfSending) {
				info.SendEncodings = new EncodingInfo[] { new EncodingInfo { SynchronizationSource = _LocalSynchronizationSource } };
			}
			var remoteEncoding = RemoteEncoding;
			if (remoteEncoding != null) {
				info.ReceiveEncodings = new EncodingInfo[] { remoteEncoding };
			}
		}

		#endregion
	}
}
