namespace VALMEBEX.BelneLio {

	/// <summary>
	/// Base class for a media pipeline branch.
	/// </summary>
	public abstract class MediaBranch<TIOutput, TIOutputCollection, TIInput, TIInputCollection, TIElement, TSource, TSink, TPipe, TTrack, TBranch, TFrame, TBuffer, TBufferCollection, TFormat> : Dynamic, IMediaElement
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
		where TFormat : MediaFormat<TFormat> {

		private string _Id = Utility.GenerateId();

		/// <summary>
		/// Returns an array of 0 or more tracks.
		/// </summary>
		/// <param name="tracks">A list of tracks.</param>
		/// <returns>An array of 0 or more tracks.</returns>
		protected abstract TTrack[] ArrayFromTracks(System.Collections.Generic.List<TTrack> tracks);

		/// <summary>
		/// Creates a branch of tracks.
		/// </summary>
		/// <param name="tracks">One or more tracks in the branch.</param>
		public MediaBranch(TTrack[] tracks) : base() {
			// A null array or null entries are skipped, so a branch may start with no tracks.
			if (tracks != null) {
				foreach (TTrack track in tracks) {
					if (track != null) {
						_Tracks.Add(track);
					}
				}
			}
		}
		
		public string Id {
			get {
				return _Id;
			}
		}

		/// <summary>
		/// Returns the label.
		/// </summary>
		public abstract string Label { get; }

		/// <summary>
		/// The external identifier.
		/// </summary>
		public string ExternalId { get; set; }

		/// <summary>
		/// Gets or sets the deactivated status.
		/// </summary>
		public bool Deactivated {
			get {
				// True only when there is at least one active track and all of them are
				// deactivated. An empty branch reports false.
				bool deactivated = false;
				TTrack[] activeTracks = ActiveTracks;
				if (activeTracks != null && activeTracks.Length > 0) {
					deactivated = true;
					foreach (TTrack activeTrack in activeTracks) {
						if (!activeTrack.Deactivated) {
							deactivated = false;
							break;
						}
					}
				}
				return deactivated;
			} set {
				TTrack[] activeTracks = ActiveTracks;
				if (activeTracks != null) {
					foreach (TTrack activeTrack in activeTracks) {
						activeTrack.Deactivated = value;
					}
				}
			}
		}

		/// <summary>
		/// Returns the disabled status.
		/// </summary>
		public bool Disabled {
			get {
				bool disabled = false;
				// Uses all tracks: ActiveTracks leaves out disabled tracks, so checking it would
				// never find one disabled.
				TTrack[] activeTracks = Tracks;
				if (activeTracks != null && activeTracks.Length > 0) {
					disabled = true;
					foreach (TTrack activeTrack in activeTracks) {
						if (!activeTrack.Disabled) {
							disabled = false;
							break;
						}
					}
				}
				return disabled;
			}
		}

		/// <summary>
		/// Return the paused status.
		/// </summary>
		public bool Paused {
			get {
				bool paused = false;
				// Same rule as Deactivated: no active tracks means not paused.
				TTrack[] activeTracks = ActiveTracks;
				if (activeTracks != null && activeTracks.Length > 0) {
					paused = true;
					foreach (TTrack activeTrack in activeTracks) {
						if (!activeTrack.Paused) {
							paused = false;
							break;
						}
					}
				}
				return paused;
			}
		}

		/// <summary>
		/// Indicates whether this branch is persistent. By default, branches are not persistent. If not persistent, do not reuse a destroyed branch as undefined behavior could result.
		/// </summary>
		public bool Persistent { get; set; }

		/// <summary>
		/// Returns the first active track in this branch and null otherwise.
		/// </summary>
		public TTrack ActiveTrack {
			get {
				return Utility.FirstOrDefault<TTrack>(ActiveTracks);
			}
		}

		/// <summary>
		/// Returns an array of 0 or more active tracks in this branch.
		/// </summary>
		public TTrack[] ActiveTracks {
			get {
				System.Collections.Generic.List<TTrack> activeTracks = new System.Collections.Generic.List<TTrack>();
				// Active means not disabled; deactivated and paused tracks still count.
				foreach (TTrack track in Tracks) {
					if (!track.Disabled) {
						activeTracks.Add(track);
					}
				}
				return ArrayFromTracks(activeTracks);
			}
		}

		/// <summary>
		/// Returns the first track in this branch and null otherwise.
		/// </summary>
		public TTrack Track {
			get {
				TTrack[] tracks = Tracks;
				if (tracks == null || tracks.Length == 0) {
					return default(TTrack);
				} else {
					return tracks[0];
				}				
			}
		}

		/// <summary>
		/// Returns the tracks in this branch.
		/// </summary>
		public TTrack[] Tracks {
			get {
				return ArrayFromTracks(_Tracks);
			}
		}

		/// <summary>
		/// Returns the pipeline JSON.
		/// </summary>
		public string PipelineJson {
			get {
				System.Collections.Generic.List<string> trackJsons = new System.Collections.Generic.List<string>();
				foreach (TTrack track in Tracks) {
					trackJsons.Add(track.PipelineJson);
				}
				// Two tracks give "[a, b]", and no tracks give "[]".
				return "[" + string.Join(", ", trackJsons.ToArray()) + "]";
			}
		}

		// In this class the list is filled only by the constructor.
		private System.Collections.Generic.List<TTrack> _Tracks = new System.Collections.Generic.List<TTrack>();

		/// <summary>
		/// Returns a human readable string representation.
		/// </summary>
		public override string ToString() {
			return Label;
		}

		private bool Destroyed = false;
		private object DestroyLock = new object();

		public virtual bool Destroy() {
			// Only the first call passes the flag and destroys the tracks; later calls return
			// false. The tracks are destroyed outside the lock.
			lock (DestroyLock) {
				if (Destroyed) {
					return false;
				} else {
					Destroyed = true;
				}
			}
			foreach (TTrack track in Tracks) {
				// Persistent tracks outlive the branch.
				if (!track.Persistent) {
					track.Destroy();
				}				
			}
			return true;
		}

		public bool Muted {
			get {
				// True if any track is muted, not only when all are.
				foreach (TTrack track in Tracks) {
					if (track.Muted) return true;
				}
				return false;
			} set {
				foreach (TTrack track in Tracks) {
					track.Muted = value;
				}
			}
		}
	}

}
