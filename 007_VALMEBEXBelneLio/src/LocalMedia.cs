using System;
using System.Collections.Generic;

namespace VALMEBEX.BelneLio {
	/// <summary>
	/// The media of the local client: audio and video tracks, each starting with a source and usually going on
	/// through an encoder and a packetizer, e.g.
	/// <code>new LocalMedia(new AudioTrack(audioSource).Next(opusEncoder).Next(opusPacketizer), new VideoTrack(videoSource).Next(vp8Encoder).Next(vp8Packetizer))</code>.
	/// <see cref="Start"/> starts the sources, <see cref="Stop"/> stops them. Streams take the local media's tracks
	/// (<see cref="AudioStream(LocalMedia)"/>, <see cref="VideoStream(LocalMedia)"/>).
	/// </summary>
	public class LocalMedia : Media<AudioTrack, VideoTrack>, ILocalMedia<LocalMedia, AudioTrack, VideoTrack> {
		private static readonly ILog _log = Log.GetLogger(typeof(LocalMedia));

		private readonly object _StateLock = new object();
		private LocalMediaState _State = LocalMediaState.New;

		private AudioEncodingConfig[] _AudioEncodings = new AudioEncodingConfig[0];
		private VideoEncodingConfig[] _VideoEncodings = new VideoEncodingConfig[0];
		/// <summary>
		/// Both counts start at 1, and their setters reject anything below 1.
		/// </summary>
		private int _AudioSimulcastEncodingCount = 1;
		private int _VideoSimulcastEncodingCount = 1;

		/// <summary>
		/// Creates local media without tracks; add them with <c>AddAudioTrack</c> and <c>AddVideoTrack</c>.
		/// </summary>
		public LocalMedia()
			: base() {
			// Simulcast starts disabled for both audio and video.
			AudioSimulcastDisabled = true;
			VideoSimulcastDisabled = true;
			AudioSimulcastPreferredBitrate = -1;
			VideoSimulcastPreferredBitrate = -1;
			VideoSimulcastBitsPerPixel = -1;
		}

		/// <summary>
		/// Creates local media with an audio track and a video track (either may be null).
		/// </summary>
		public LocalMedia(AudioTrack audioTrack, VideoTrack videoTrack)
			: this() {
			// Null tracks are skipped, so either kind of media may be absent.
			if (audioTrack != null) {
				AddAudioTrack(audioTrack);
			}
			if (videoTrack != null) {
				AddVideoTrack(videoTrack);
			}
		}

		protected override List<AudioTrack> CreateAudioTrackCollection() {
			return new List<AudioTrack>();
		}

		protected override List<VideoTrack> CreateVideoTrackCollection() {
			return new List<VideoTrack>();
		}

		protected override AudioTrack[] ArrayFromAudioTracks(List<AudioTrack> tracks) {
			return tracks.ToArray();
		}

		protected override VideoTrack[] ArrayFromVideoTracks(List<VideoTrack> tracks) {
			return tracks.ToArray();
		}

		#region State

		/// <summary>
		/// The state of the local media.
		/// </summary>
		public LocalMediaState State {
			get {
				lock (_StateLock) {
					return _State;
				}
			}
		}

		/// <summary>
		/// Check and change happen under one lock. The state moves only from one of the listed
		/// states, and the return value tells whether it moved. An empty list never changes
		/// anything.
		/// </summary>
		private bool TransitionTo(LocalMediaState state, params LocalMediaState[] from) {
			lock (_StateLock) {
				foreach (var f in from) {
					if (_State == f) {
						_State = state;
						return true;
					}
				}
				return false;
			}
		}

		/// <summary>
		/// Starts the sources of all tracks.
		/// </summary>
		public Future<LocalMedia> Start() {
			var promise = new Promise<LocalMedia>();
			// Starting while already started resolves at once. Starting, Stopping, Destroying and
			// Destroyed are not valid starting states, so those reject.
			if (State == LocalMediaState.Started) {
				promise.Resolve(this);
				return promise;
			}
			if (!TransitionTo(LocalMediaState.Starting, LocalMediaState.New, LocalMediaState.Stopped)) {
				promise.Reject(new Exception(string.Format("Cannot start local media {0} in the {1} state.", Id, State.ToString().ToLower())));
				return promise;
			}
			var starts = new List<Future<object>>();
			foreach (var source in AudioSources) {
				starts.Add(source.Start());
			}
			foreach (var source in VideoSources) {
				starts.Add(source.Start());
			}
			// Every source is started at once, and the start succeeds only if all of them do.
			Promise<object>.All(starts.ToArray()).Then((result) => {
				// The move is made only from Starting, so a Destroy during the start keeps its
				// state.
				TransitionTo(LocalMediaState.Started, LocalMediaState.Starting);
				promise.Resolve(this);
			}, (ex) => {
				_log.Error(string.Format("Could not start local media {0}.", Id), ex);
				// what did start is stopped again, so that a new start begins from a known state
				StopSources().Then((r) => {
					// Either way the state goes back to New and the original start error is
					// reported; a failure while stopping is dropped.
					TransitionTo(LocalMediaState.New, LocalMediaState.Starting);
					promise.Reject(ex);
				}, (ex2) => {
					TransitionTo(LocalMediaState.New, LocalMediaState.Starting);
					promise.Reject(ex);
				});
			});
			return promise;
		}

		/// <summary>
		/// Stops the sources of all tracks.
		/// </summary>
		public Future<LocalMedia> Stop() {
			var promise = new Promise<LocalMedia>();
			var state = State;
			// Stopping New or Stopped media resolves at once. Any state other than Started is
			// rejected, including Starting and Destroyed.
			if (state == LocalMediaState.Stopped || state == LocalMediaState.New) {
				promise.Resolve(this);
				return promise;
			}
			if (!TransitionTo(LocalMediaState.Stopping, LocalMediaState.Started)) {
				promise.Reject(new Exception(string.Format("Cannot stop local media {0} in the {1} state.", Id, state.ToString().ToLower())));
				return promise;
			}
			StopSources().Then((result) => {
				TransitionTo(LocalMediaState.Stopped, LocalMediaState.Stopping);
				promise.Resolve(this);
			}, (ex) => {
				_log.Error(string.Format("Could not stop local media {0}.", Id), ex);
				// Even after a failed stop the state becomes Stopped, so a later Start is
				// accepted.
				TransitionTo(LocalMediaState.Stopped, LocalMediaState.Stopping);
				promise.Reject(ex);
			});
			return promise;
		}

		private Future<object> StopSources() {
			var stops = new List<Future<object>>();
			foreach (var source in AudioSources) {
				// Only Started or Starting sources are stopped, so sources that never started are
				// left alone.
				if (source.State == MediaSourceState.Started || source.State == MediaSourceState.Starting) {
					stops.Add(source.Stop());
				}
			}
			foreach (var source in VideoSources) {
				if (source.State == MediaSourceState.Started || source.State == MediaSourceState.Starting) {
					stops.Add(source.Stop());
				}
			}
			return Promise<object>.All(stops.ToArray());
		}

		/// <summary>
		/// Destroys all tracks and their elements.
		/// </summary>
		public override void Destroy() {
			lock (_StateLock) {
				// A second Destroy, or one made while destroying, returns without doing anything.
				if (_State == LocalMediaState.Destroying || _State == LocalMediaState.Destroyed) {
					return;
				}
				_State = LocalMediaState.Destroying;
			}
			// Runs outside the lock, so reading State doesn't block while the tracks are
			// destroyed.
			base.Destroy();
			lock (_StateLock) {
				_State = LocalMediaState.Destroyed;
			}
		}

		#endregion

		#region Sources

		/// <summary>
		/// The source of the first audio track.
		/// </summary>
		public AudioSource AudioSource {
			get {
				var audioTrack = AudioTrack;
				return audioTrack == null ? null : audioTrack.Source;
			}
		}

		/// <summary>
		/// The source of the first video track.
		/// </summary>
		public VideoSource VideoSource {
			get {
				var videoTrack = VideoTrack;
				return videoTrack == null ? null : videoTrack.Source;
			}
		}

		/// <summary>
		/// The sources of all audio tracks.
		/// </summary>
		public AudioSource[] AudioSources {
			get {
				var sources = new List<AudioSource>();
				// Tracks without a source are left out, so this array can be shorter than
				// AudioTracks.
				foreach (var audioTrack in AudioTracks) {
					var source = audioTrack.Source;
					if (source != null) {
						sources.Add(source);
					}
				}
				return sources.ToArray();
			}
		}

		/// <summary>
		/// The sources of all video tracks.
		/// </summary>
		public VideoSource[] VideoSources {
			get {
				var sources = new List<VideoSource>();
				foreach (var videoTrack in VideoTracks) {
					var source = videoTrack.Source;
					if (source != null) {
						sources.Add(source);
					}
				}
				return sources.ToArray();
			}
		}

		/// <summary>
		/// Gets the inputs (devices) the audio source can capture from.
		/// </summary>
		public Future<SourceInput[]> GetAudioSourceInputs() {
			var audioTrack = AudioTrack;
			if (audioTrack != null) {
				return audioTrack.GetSourceInputs();
			}
			// With no track the result is an empty list, not a rejection. ChangeAudioSourceInput,
			// by contrast, rejects.
			var promise = new Promise<SourceInput[]>();
			promise.Resolve(new SourceInput[0]);
			return promise;
		}

		/// <summary>
		/// Gets the inputs (devices) the video source can capture from.
		/// </summary>
		public Future<SourceInput[]> GetVideoSourceInputs() {
			var videoTrack = VideoTrack;
			if (videoTrack != null) {
				return videoTrack.GetSourceInputs();
			}
			var promise = new Promise<SourceInput[]>();
			promise.Resolve(new SourceInput[0]);
			return promise;
		}

		/// <summary>
		/// The input of the audio source.
		/// </summary>
		public SourceInput AudioSourceInput {
			get {
				var audioTrack = AudioTrack;
				return audioTrack == null ? null : audioTrack.SourceInput;
			}
			set {
				var audioTrack = AudioTrack;
				// With no track the value is dropped without error.
				if (audioTrack != null) {
					audioTrack.SourceInput = value;
				}
			}
		}

		/// <summary>
		/// The input of the video source.
		/// </summary>
		public SourceInput VideoSourceInput {
			get {
				var videoTrack = VideoTrack;
				return videoTrack == null ? null : videoTrack.SourceInput;
			}
			set {
				var videoTrack = VideoTrack;
				if (videoTrack != null) {
					videoTrack.SourceInput = value;
				}
			}
		}

		/// <summary>
		/// Switches the audio source to another input.
		/// </summary>
		public Future<object> ChangeAudioSourceInput(SourceInput audioSourceInput) {
			var audioTrack = AudioTrack;
			if (audioTrack != null) {
				return audioTrack.ChangeSourceInput(audioSourceInput);
			}
			var promise = new Promise<object>();
			promise.Reject(new Exception("No audio track."));
			return promise;
		}

		/// <summary>
		/// Switches the video source to another input.
		/// </summary>
		public Future<object> ChangeVideoSourceInput(SourceInput videoSourceInput) {
			var videoTrack = VideoTrack;
			if (videoTrack != null) {
				return videoTrack.ChangeSourceInput(videoSourceInput);
			}
			var promise = new Promise<object>();
			promise.Reject(new Exception("No video track."));
			return promise;
		}

		#endregion

		#region Track events

		public event Action0 OnAudioMuted;
		public event Action0 OnVideoMuted;
		public event Action0 OnAudioUnmuted;
		public event Action0 OnVideoUnmuted;
		public event Action0 OnAudioStarted;
		public event Action0 OnVideoStarted;
		public event Action0 OnAudioStopped;
		public event Action0 OnVideoStopped;

		/// <summary>
		/// Adds an audio track and forwards its mute and start/stop events.
		/// </summary>
		public override void AddAudioTrack(AudioTrack audioTrack) {
			base.AddAudioTrack(audioTrack);
			// Removing first means a track that is added twice still forwards each event only
			// once.
			audioTrack.OnMuted -= RaiseAudioMuted;
			audioTrack.OnUnmuted -= RaiseAudioUnmuted;
			audioTrack.OnStarted -= RaiseAudioStarted;
			audioTrack.OnStopped -= RaiseAudioStopped;
			audioTrack.OnMuted += RaiseAudioMuted;
			audioTrack.OnUnmuted += RaiseAudioUnmuted;
			audioTrack.OnStarted += RaiseAudioStarted;
			audioTrack.OnStopped += RaiseAudioStopped;
		}

		/// <summary>
		/// Removes an audio track.
		/// </summary>
		public override bool RemoveAudioTrack(AudioTrack audioTrack) {
			if (!base.RemoveAudioTrack(audioTrack)) {
				return false;
			}
			// Handlers are detached only when the base really removed the track.
			audioTrack.OnMuted -= RaiseAudioMuted;
			audioTrack.OnUnmuted -= RaiseAudioUnmuted;
			audioTrack.OnStarted -= RaiseAudioStarted;
			audioTrack.OnStopped -= RaiseAudioStopped;
			return true;
		}

		/// <summary>
		/// Adds a video track and forwards its mute and start/stop events.
		/// </summary>
		public override void AddVideoTrack(VideoTrack videoTrack) {
			base.AddVideoTrack(videoTrack);
			videoTrack.OnMuted -= RaiseVideoMuted;
			videoTrack.OnUnmuted -= RaiseVideoUnmuted;
			videoTrack.OnStarted -= RaiseVideoStarted;
			videoTrack.OnStopped -= RaiseVideoStopped;
			videoTrack.OnMuted += RaiseVideoMuted;
			videoTrack.OnUnmuted += RaiseVideoUnmuted;
			videoTrack.OnStarted += RaiseVideoStarted;
			videoTrack.OnStopped += RaiseVideoStopped;
		}

		/// <summary>
		/// Removes a video track.
		/// </summary>
		public override bool RemoveVideoTrack(VideoTrack videoTrack) {
			if (!base.RemoveVideoTrack(videoTrack)) {
				return false;
			}
			videoTrack.OnMuted -= RaiseVideoMuted;
			videoTrack.OnUnmuted -= RaiseVideoUnmuted;
			videoTrack.OnStarted -= RaiseVideoStarted;
			videoTrack.OnStopped -= RaiseVideoStopped;
			return true;
		}

		private static void Raise(Action0 handler) {
			if (handler != null) {
				try {
					// A handler's exception is logged instead of reaching the track that raised
					// the event. Handlers after the one that threw in the same list are not
					// called.
					handler();
				} catch (Exception ex) {
					_log.Error("Exception while raising a local media event.", ex);
				}
			}
		}

		/// <summary>
		/// The event is read when it fires, so handlers added later are included.
		/// </summary>
		private void RaiseAudioMuted() { Raise(OnAudioMuted); }
		private void RaiseAudioUnmuted() { Raise(OnAudioUnmuted); }
		private void RaiseAudioStarted() { Raise(OnAudioStarted); }
		private void RaiseAudioStopped() { Raise(OnAudioStopped); }
		private void RaiseVideoMuted() { Raise(OnVideoMuted); }
		private void RaiseVideoUnmuted() { Raise(OnVideoUnmuted); }
		private void RaiseVideoStarted() { Raise(OnVideoStarted); }
		private void RaiseVideoStopped() { Raise(OnVideoStopped); }

		#endregion

		#region Encodings

		/// <summary>
		/// The first audio encoding.
		/// </summary>
		public AudioEncodingConfig AudioEncoding {
			get {
				var encodings = AudioEncodings;
				return encodings.Length == 0 ? null : encodings[0];
			}
		}

		/// <summary>
		/// The audio encodings (one per simulcast layer).
		/// </summary>
		public AudioEncodingConfig[] AudioEncodings {
			get { return _AudioEncodings; }
			// Null is stored as an empty array, so the getter never returns null.
			set { _AudioEncodings = value ?? new AudioEncodingConfig[0]; }
		}

		/// <summary>
		/// The first video encoding.
		/// </summary>
		public VideoEncodingConfig VideoEncoding {
			get {
				var encodings = VideoEncodings;
				return encodings.Length == 0 ? null : encodings[0];
			}
		}

		/// <summary>
		/// The video encodings (one per simulcast layer).
		/// </summary>
		public VideoEncodingConfig[] VideoEncodings {
			get { return _VideoEncodings; }
			set { _VideoEncodings = value ?? new VideoEncodingConfig[0]; }
		}

		public bool AudioSimulcastDisabled { get; set; }

		public int AudioSimulcastEncodingCount {
			get { return _AudioSimulcastEncodingCount; }
			set {
				// Zero and negative counts are refused.
				if (value < 1) {
					throw new Exception("Audio simulcast encoding count must be at least 1.");
				}
				_AudioSimulcastEncodingCount = value;
			}
		}

		public int AudioSimulcastPreferredBitrate { get; set; }

		public bool VideoSimulcastDisabled { get; set; }

		public int VideoSimulcastEncodingCount {
			get { return _VideoSimulcastEncodingCount; }
			set {
				if (value < 1) {
					throw new Exception("Video simulcast encoding count must be at least 1.");
				}
				_VideoSimulcastEncodingCount = value;
			}
		}

		public int VideoSimulcastPreferredBitrate { get; set; }

		public double VideoSimulcastBitsPerPixel { get; set; }

		public VideoDegradationPreference VideoSimulcastDegradationPreference { get; set; }

		#endregion
	}
}
