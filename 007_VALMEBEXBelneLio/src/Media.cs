using System;
using System.Collections.Generic;

namespace VALMEBEX.BelneLio {
	/// <summary>
	/// Base of <see cref="LocalMedia"/> and <see cref="RemoteMedia"/>: the audio and video tracks of one party, with
	/// the level, size, gain, volume and mute of the first tracks at hand.
	/// </summary>
	public abstract class Media<TAudioTrack, TVideoTrack> : Dynamic, IMedia<TAudioTrack, TVideoTrack>
		where TAudioTrack : class, IAudioTrack
		where TVideoTrack : class, IVideoTrack {

		/// <summary>
		/// Shared by every closed generic type of this class, since it is a static field.
		/// </summary>
		private static readonly ILog _log = Log.GetLogger(typeof(Media<,>));

		private readonly object _TracksLock = new object();
		private List<TAudioTrack> _AudioTracks;
		private List<TVideoTrack> _VideoTracks;

		/// <summary>
		/// -1 means "not set": tracks keep their own interval until a value of 0 or more is
		/// assigned.
		/// </summary>
		private int _AudioLevelInterval = -1;
		private double _AudioGain = 1.0;
		private double _AudioVolume = 1.0;

		protected abstract List<TAudioTrack> CreateAudioTrackCollection();
		protected abstract List<TVideoTrack> CreateVideoTrackCollection();
		protected abstract TAudioTrack[] ArrayFromAudioTracks(List<TAudioTrack> tracks);
		protected abstract TVideoTrack[] ArrayFromVideoTracks(List<TVideoTrack> tracks);

		/// <summary>
		/// Creates media.
		/// </summary>
		protected Media() {
			Id = Utility.GenerateId();
		}

		/// <summary>
		/// Creates media with an ID.
		/// </summary>
		protected Media(string id) {
			Id = id ?? Utility.GenerateId();
		}

		/// <summary>
		/// The media ID.
		/// </summary>
		public string Id { get; set; }

		/// <summary>
		/// Raised with the level of the first audio track.
		/// </summary>
		public event Action1<double> OnAudioLevel;

		/// <summary>
		/// Raised with the frame size of the first video track.
		/// </summary>
		public event Action1<Size> OnVideoSize;

		/// <summary>
		/// Raised when the frame size of the first video track changes.
		/// </summary>
		public event Action1<Size> OnVideoSizeChange;

		/// <summary>
		/// Raised when an audio track is destroyed.
		/// </summary>
		public event Action0 OnAudioDestroyed;

		/// <summary>
		/// Raised when a video track is destroyed.
		/// </summary>
		public event Action0 OnVideoDestroyed;

		#region Tracks

		private List<TAudioTrack> AudioTrackList {
			get {
				// Created lazily. Every use in this class is under _TracksLock, so only one
				// collection is ever created.
				if (_AudioTracks == null) {
					_AudioTracks = CreateAudioTrackCollection();
				}
				return _AudioTracks;
			}
		}

		private List<TVideoTrack> VideoTrackList {
			get {
				if (_VideoTracks == null) {
					_VideoTracks = CreateVideoTrackCollection();
				}
				return _VideoTracks;
			}
		}

		/// <summary>
		/// The first audio track.
		/// </summary>
		public TAudioTrack AudioTrack {
			get {
				lock (_TracksLock) {
					var tracks = AudioTrackList;
					return tracks.Count == 0 ? null : tracks[0];
				}
			}
		}

		/// <summary>
		/// The audio tracks.
		/// </summary>
		public TAudioTrack[] AudioTracks {
			get {
				lock (_TracksLock) {
					// Copied under the lock, so callers can iterate the array while tracks are
					// added or removed.
					return ArrayFromAudioTracks(new List<TAudioTrack>(AudioTrackList));
				}
			}
		}

		/// <summary>
		/// The first video track.
		/// </summary>
		public TVideoTrack VideoTrack {
			get {
				lock (_TracksLock) {
					var tracks = VideoTrackList;
					return tracks.Count == 0 ? null : tracks[0];
				}
			}
		}

		/// <summary>
		/// The video tracks.
		/// </summary>
		public TVideoTrack[] VideoTracks {
			get {
				lock (_TracksLock) {
					return ArrayFromVideoTracks(new List<TVideoTrack>(VideoTrackList));
				}
			}
		}

		/// <summary>
		/// Adds an audio track; it takes the media's audio level interval, gain and volume.
		/// </summary>
		public virtual void AddAudioTrack(TAudioTrack audioTrack) {
			if (audioTrack == null) {
				throw new Exception("Audio track cannot be null.");
			}
			// A duplicate add returns here, before the handlers below are attached, so each track
			// is subscribed only once.
			lock (_TracksLock) {
				if (AudioTrackList.Contains(audioTrack)) {
					return;
				}
				AudioTrackList.Add(audioTrack);
			}
			if (_AudioLevelInterval >= 0) {
				audioTrack.LevelInterval = _AudioLevelInterval;
			}
			audioTrack.Gain = _AudioGain;
			audioTrack.Volume = _AudioVolume;
			audioTrack.OnLevel += AudioTrackOnLevel;
			audioTrack.OnDestroyed += RaiseAudioDestroyed;
		}

		/// <summary>
		/// Removes an audio track.
		/// </summary>
		public virtual bool RemoveAudioTrack(TAudioTrack audioTrack) {
			if (audioTrack == null) {
				return false;
			}
			lock (_TracksLock) {
				if (!AudioTrackList.Remove(audioTrack)) {
					return false;
				}
			}
			audioTrack.OnLevel -= AudioTrackOnLevel;
			audioTrack.OnDestroyed -= RaiseAudioDestroyed;
			return true;
		}

		/// <summary>
		/// Adds a video track.
		/// </summary>
		public virtual void AddVideoTrack(TVideoTrack videoTrack) {
			if (videoTrack == null) {
				throw new Exception("Video track cannot be null.");
			}
			lock (_TracksLock) {
				if (VideoTrackList.Contains(videoTrack)) {
					return;
				}
				VideoTrackList.Add(videoTrack);
			}
			videoTrack.OnSize += VideoTrackOnSize;
			videoTrack.OnSizeChange += VideoTrackOnSizeChange;
			videoTrack.OnDestroyed += RaiseVideoDestroyed;
		}

		/// <summary>
		/// Removes a video track.
		/// </summary>
		public virtual bool RemoveVideoTrack(TVideoTrack videoTrack) {
			if (videoTrack == null) {
				return false;
			}
			lock (_TracksLock) {
				if (!VideoTrackList.Remove(videoTrack)) {
					return false;
				}
			}
			videoTrack.OnSize -= VideoTrackOnSize;
			videoTrack.OnSizeChange -= VideoTrackOnSizeChange;
			videoTrack.OnDestroyed -= RaiseVideoDestroyed;
			return true;
		}

		#endregion

		#region Audio

		/// <summary>
		/// The interval of the audio level events, in milliseconds (applies to all audio tracks).
		/// </summary>
		public int AudioLevelInterval {
			get {
				var audioTrack = AudioTrack;
				// Reports the first track's value and falls back to the stored one when there are
				// no tracks.
				return audioTrack != null ? audioTrack.LevelInterval : _AudioLevelInterval;
			}
			set {
				_AudioLevelInterval = value;
				// The stored value also reaches tracks added later, through AddAudioTrack.
				foreach (var audioTrack in AudioTracks) {
					audioTrack.LevelInterval = value;
				}
			}
		}

		/// <summary>
		/// The audio gain (applies to all audio tracks).
		/// </summary>
		public double AudioGain {
			get {
				var audioTrack = AudioTrack;
				return audioTrack != null ? audioTrack.Gain : _AudioGain;
			}
			set {
				_AudioGain = value;
				foreach (var audioTrack in AudioTracks) {
					audioTrack.Gain = value;
				}
			}
		}

		/// <summary>
		/// The audio volume (applies to all audio tracks).
		/// </summary>
		public double AudioVolume {
			get {
				var audioTrack = AudioTrack;
				return audioTrack != null ? audioTrack.Volume : _AudioVolume;
			}
			set {
				_AudioVolume = value;
				foreach (var audioTrack in AudioTracks) {
					audioTrack.Volume = value;
				}
			}
		}

		/// <summary>
		/// Whether the audio is muted: all audio tracks are muted.
		/// </summary>
		public virtual bool AudioMuted {
			get {
				var audioTracks = AudioTracks;
				// With no tracks this reports false, not a vacuous true.
				if (audioTracks.Length == 0) {
					return false;
				}
				foreach (var audioTrack in audioTracks) {
					if (!audioTrack.Muted) {
						return false;
					}
				}
				return true;
			}
			set {
				// Not stored: a track added later keeps its own mute state.
				foreach (var audioTrack in AudioTracks) {
					audioTrack.Muted = value;
				}
			}
		}

		private void AudioTrackOnLevel(double level) {
			// Copied to a local so that an unsubscribe between the check and the call cannot leave
			// a null handler.
			var handler = OnAudioLevel;
			if (handler != null) {
				// A throwing level handler is logged and does not reach the track that raised the
				// level. The size and destroyed events have no such guard.
				try {
					handler(level);
				} catch (Exception ex) {
					_log.Error(string.Format("Exception while raising the audio level of media {0}.", Id), ex);
				}
			}
		}

		private void RaiseAudioDestroyed() {
			var handler = OnAudioDestroyed;
			if (handler != null) {
				handler();
			}
		}

		#endregion

		#region Video

		/// <summary>
		/// Whether the video is muted: all video tracks are muted.
		/// </summary>
		public virtual bool VideoMuted {
			get {
				var videoTracks = VideoTracks;
				if (videoTracks.Length == 0) {
					return false;
				}
				foreach (var videoTrack in videoTracks) {
					if (!videoTrack.Muted) {
						return false;
					}
				}
				return true;
			}
			set {
				foreach (var videoTrack in VideoTracks) {
					videoTrack.Muted = value;
				}
			}
		}

		/// <summary>
		/// The frame size of the first video track, or null.
		/// </summary>
		public Size VideoSize {
			get {
				var videoTrack = VideoTrack;
				return videoTrack != null ? videoTrack.Size : null;
			}
		}

		/// <summary>
		/// Grabs the next frame of the first video track.
		/// </summary>
		public Future<VideoBuffer> GrabVideoFrame() {
			var videoTrack = VideoTrack;
			if (videoTrack != null) {
				return videoTrack.GrabFrame();
			}
			// With no video track the caller gets a rejected future rather than null or a thrown
			// exception.
			var promise = new Promise<VideoBuffer>();
			promise.Reject(new Exception("No video track."));
			return promise;
		}

		private void VideoTrackOnSize(Size size) {
			var handler = OnVideoSize;
			if (handler != null) {
				handler(size);
			}
		}

		private void VideoTrackOnSizeChange(Size size) {
			var handler = OnVideoSizeChange;
			if (handler != null) {
				handler(size);
			}
		}

		private void RaiseVideoDestroyed() {
			var handler = OnVideoDestroyed;
			if (handler != null) {
				handler();
			}
		}

		#endregion

		/// <summary>
		/// Destroys all tracks.
		/// </summary>
		public virtual void Destroy() {
			// Iterates a snapshot, so removing tracks inside the loop is allowed. Each track is
			// destroyed while still subscribed, so an OnDestroyed it raises still reaches
			// OnAudioDestroyed.
			foreach (var audioTrack in AudioTracks) {
				audioTrack.Destroy();
				RemoveAudioTrack(audioTrack);
			}
			foreach (var videoTrack in VideoTracks) {
				videoTrack.Destroy();
				RemoveVideoTrack(videoTrack);
			}
		}
	}
}
