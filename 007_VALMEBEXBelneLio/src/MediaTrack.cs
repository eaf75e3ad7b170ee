namespace VALMEBEX.BelneLio {

	/// <summary>
	/// Base class for a media pipeline track.
	/// </summary>
	public abstract class MediaTrack<TIOutput, TIOutputCollection, TIInput, TIInputCollection, TIElement, TSource, TSink, TPipe, TTrack, TBranch, TFrame, TBuffer, TBufferCollection, TFormat> : MediaTrackBase, IMediaTrack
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

		// Assigned once per instance at construction and never reassigned, so Id stays the same
		// for the life of the track.
		private string _Id = Utility.GenerateId();

		/// <summary>
		/// Creates a track.
		/// </summary>
		protected MediaTrack() : base() { }




		public abstract string Label { get; }

		protected abstract void AddElement(TIElement element);

		/// <summary>
		/// Returns an array of elements.
		/// </summary>
		public abstract TIElement[] Elements { get; }

		public string Id {
			get {
				return _Id;
			}
		}

		protected abstract TIOutput[] ArrayFromOutputs(System.Collections.Generic.List<TIOutput> outputs);

		protected abstract TSink[] ArrayFromSinks(System.Collections.Generic.List<TSink> sinks);

		protected abstract TIInput[] ArrayFromInputs(System.Collections.Generic.List<TIInput> inputs);

		protected abstract TBranch BranchFromTracks(TTrack[] tracks);

		protected abstract bool IsBranch(TIElement element);

		protected abstract bool IsSource(TIElement element);

		protected abstract bool IsPipe(TIElement element);

		protected abstract bool IsSink(TIElement element);

		protected abstract bool IsStream(TIElement element);

		protected abstract bool IsInput(TIElement element);

		protected abstract bool IsOutput(TIElement element);

		/// <summary>
		/// The external identifier.
		/// </summary>
		public string ExternalId { get; set; }

		/// <summary>
		/// Indicates whether this track is persistent. By default, tracks are not persistent. If not persistent, do not reuse a destroyed track as undefined behavior could result.
		/// </summary>
		public bool Persistent { get; set; }

		/// <summary>
		/// Returns the first element.
		/// </summary>
		public TIElement FirstElement {
			get {
				return Utility.FirstOrDefault<TIElement>(Elements);
			}
		}

		/// <summary>
		/// Returns the last element.
		/// </summary>
		public TIElement LastElement {
			get {
				return Utility.LastOrDefault<TIElement>(Elements);
			}
		}

		/// <summary>
		/// Gets or sets the deactivated status.
		/// </summary>
		public bool Deactivated {
			// Deactivation is read from and written to the first element only. An empty track
			// reads as false and ignores writes.
			get {
				TIElement firstElement = FirstElement;
				return firstElement != null && firstElement.Deactivated;
			} set {
				TIElement firstElement = FirstElement;
				if (firstElement != null) {
					firstElement.Deactivated = value;
				}
			}
		}

		/// <summary>
		/// Returns the disabled status.
		/// </summary>
		public bool Disabled {
			get {
				TIElement firstElement = FirstElement;
				return firstElement != null && firstElement.Disabled;
			}
		}

		/// <summary>
		/// Return the paused status.
		/// </summary>
		public bool Paused {
			get {
				// Paused is taken from the last element, unlike Deactivated and Disabled, which
				// use the first.
				TIElement lastElement = LastElement;
				return lastElement != null && lastElement.Paused;
			}
		}

		/// <summary>
		/// Returns the input format of the first element.
		/// </summary>
		public TFormat InputFormat {
			get {
				TIElement firstElement = FirstElement;
				// Returns the default when the track is empty or when its first element is not an
				// input, such as a source.
				if (firstElement != null && IsInput(firstElement)) {
					return ((TIInput)firstElement).InputFormat;
				} else {
					return default(TFormat);
				}
			}
		}

		/// <summary>
		/// Returns the output format of last element.
		/// </summary>
		public TFormat OutputFormat {
			get {
				TIElement lastElement = LastElement;
				if (lastElement != null && IsOutput(lastElement)) {
					return ((TIOutput)lastElement).OutputFormat;
				} else {
					return default(TFormat);
				}
			}
		}

		/// <summary>
		/// Returns the source if the first element is a source.
		/// </summary>
		public TSource Source {
			get {
				TIElement firstElement = FirstElement;
				if (firstElement != null && IsSource(firstElement)) {
					return (TSource)firstElement;
				} else {
					return default(TSource);
				}
			}
		}

		/// <summary>
		/// Returns the sink if the last element is a sink.
		/// </summary>
		public TSink Sink {
			get {
				TIElement lastElement = LastElement;
				if (lastElement != null && IsSink(lastElement)) {
					return (TSink)lastElement;
				} else {
					return default(TSink);
				}
			}
		}

		/// <summary>
		/// Returns an array of sinks. First, the last element is scanned for any sink. Then, if the last element is a branch, all of the last tracks of each of its branches are scanned recursively for any sink. If no sink is found, this method will return an empty array.
		/// </summary>
		public TSink[] Sinks {
			get {
				System.Collections.Generic.List<TSink> sinks = new System.Collections.Generic.List<TSink>();

				// Only the last element is examined. Sinks earlier in the track are not collected,
				// and nested branches are followed through each branch track's own last element.
				TIElement element = LastElement;
				if (IsSink(element)) {
					sinks.Add((TSink)element);
				} else if (IsBranch(element)) {
					TBranch branch = element as TBranch;
					foreach (TTrack track in branch.Tracks) {	
						// Null branch tracks are skipped.
						if (track != null) {
							sinks.AddRange(track.Sinks);
						}
					}
				}

				return ArrayFromSinks(sinks);
			}
		}

		/// <summary>
		/// Returns the active sink found by scanning the last element. First, the last element is scanned for any sink. If the last element is not a sink, it then evaluates if the last element is a branch, and if the last track of its current branch contains an active sink.
		/// </summary>
		public TSink ActiveSink {
			get {
				TSink sink = Sink;
				// A disabled sink is not returned. The search then continues only if the last
				// element is a branch, so a disabled sink at the end of this track yields the
				// default.
				if (sink != null && !sink.Disabled) {
					return sink;
				} else {
					TIElement element = LastElement;
					if (IsBranch(element)) {
						TBranch branch = element as TBranch;
						// Only the branch's active track is followed, not every track. Compare
						// with Sinks.
						TTrack track = branch.ActiveTrack;
						if (track != null) {
							return track.ActiveSink;
						} else {
							return default(TSink);
						}
					} else {
						return default(TSink);
					}
				}
			}
		}

		/// <summary>
		/// Returns the input if the first element is an input.
		/// </summary>
		public TIInput Input {
			get {
				// This builds the full Inputs array and keeps the first entry. When the first
				// element is a branch, that is the first input in branch track order.
				TIInput[] inputs = Inputs;
				if (inputs.Length == 0) {
					return default(TIInput);
				} else {
					return inputs[0];
				}
			}
		}

		/// <summary>
		/// Returns an array of inputs. First, the first element is scanned for any input. Then, if the first element is a branch, all of the first tracks of each of its branches are scanned recursively for any input. If no input is found, this method will return an empty array.
		/// </summary>
		public TIInput[] Inputs {
			get {
				System.Collections.Generic.List<TIInput> inputs = new System.Collections.Generic.List<TIInput>();

				TIElement element = FirstElement;
				if (IsInput(element)) {
					inputs.Add((TIInput)element);
				} else if (IsBranch(element)) {
					TBranch branch = element as TBranch;
					foreach (TTrack track in branch.Tracks) {
						if (track != null) {
							inputs.AddRange(track.Inputs);
						}
					}
				}

				return ArrayFromInputs(inputs);
			}
		}

		/// <summary>
		/// Returns the output if the last element is an output.
		/// </summary>
		public TIOutput Output {
			get {
				TIOutput[] outputs = Outputs;
				if (outputs.Length == 0) {
					return default(TIOutput);
				} else {
					return outputs[0];
				}
			}
		}

		/// <summary>
		/// Returns an array of outputs. First, the last element is scanned for all outputs. Then, if the last element is a branch, all of the last tracks of each of its branches are scanned recursively for all outputs. If no output is found, this method will return an empty array.
		/// </summary>
		public TIOutput[] Outputs {
			get {
				System.Collections.Generic.List<TIOutput> outputs = new System.Collections.Generic.List<TIOutput>();

				TIElement element = LastElement;
				if (IsOutput(element)) {
					outputs.Add((TIOutput)element);
				} else if (IsBranch(element)) {
					TBranch branch = element as TBranch;
					foreach (TTrack track in branch.Tracks) {
						if (track != null) {
							outputs.AddRange(track.Outputs);
						}
					}
				}

				return ArrayFromOutputs(outputs);
			}
		}

		/// <summary>
		/// Returns whether the last element of this track is a branch.
		/// </summary>
		public bool IsBranched {
			get {
				// Checks IsEmpty first so that IsBranch is not called with a null last element.
				return !IsEmpty && IsBranch(LastElement);
			}
		}

		/// <summary>
		/// Returns whether the last element of this track is a sink.
		/// </summary>
		public bool IsTerminated {
			get {
				return !IsEmpty && IsSink(LastElement);
			}
		}

		/// <summary>
		/// Returns whether this track is empty.
		/// </summary>
		public bool IsEmpty {
			get {
				return FirstElement == null;
			}
		}

		/// <summary>
		/// Raises the muted event.
		/// </summary>
		protected void RaiseOnMuted() {
			// The delegate is copied to a local so that an unsubscribe between the null check and
			// the call cannot leave it null.
			Action0 local = OnMuted;
			if (local != null) local();
		}

		/// <summary>
		/// Raises the unmuted event.
		/// </summary>
		protected void RaiseOnUnmuted() {
			Action0 local = OnUnmuted;
			if (local != null) local();
		}

		/// <summary>
		/// Raises the started event.
		/// </summary>
		protected void RaiseOnStarted() {
			Action0 local = OnStarted;
			if (local != null) local();
		}

		/// <summary>
		/// Raises the stopped event.
		/// </summary>
		protected void RaiseOnStopped() {
			Action0 local = OnStopped;
			if (local != null) local();
		}

		/// <summary>
		/// Appends an element to this track.
		/// </summary>
		public TTrack Next(TIInput next) {
			// A null element is ignored and the track is still returned, so chained calls keep
			// working.
			if (next != null) {
				if (IsStream(next)) {
					throw new System.Exception("A stream cannot belong to a media track.");
				} else if (IsTerminated) {
					throw new System.Exception("Cannot add to a terminated track.");
				} else {
					// The link from the current last element must be made before AddElement,
					// because afterwards LastElement would be the new element itself. On an empty
					// track the element becomes the first element with no upstream link.
					if (!IsEmpty) {
						if (IsBranched) {
							// On a branched track the new element merges the branches. It becomes
							// an output of the last element of every open branch track.
							AddToBranch((TBranch)LastElement, next);
						} else {
							((TIOutput)LastElement).AddOutput(next);
						}
					} 
					AddElement(next);
				}
			}
			
			return (TTrack)this;
		}

		// Recurses into nested branches. Terminated and empty branch tracks are left unlinked, and
		// the element is linked only, never added to those tracks.
		private void AddToBranch(TBranch branch, TIInput next) {
			foreach (TTrack track in branch.Tracks) {

				if (track != null && !track.IsTerminated && !track.IsEmpty) {
					if (track.IsBranched) {
						AddToBranch((TBranch)track.LastElement, next);
					} else {
						((TIOutput)track.LastElement).AddOutput(next);
					}
				}
			}
		}

		/// <summary>
		/// Appends a branch to this track.
		/// </summary>
		public TTrack Next(TBranch branch) {
			if (branch != null) {
				if (IsBranched) {
					throw new System.Exception("Cannot branch a branched track. Try merging first.");
				} else if (IsTerminated) {
					throw new System.Exception("Cannot branch a terminated track.");
				} else {
					// Each non-empty branch track's first element becomes an output of this
					// track's last element. Empty tracks are linked later only if elements reach
					// them some other way.
					if (!IsEmpty) {
						// Only branch tracks that already have elements at this point get linked.
						foreach (TTrack track in branch.Tracks) {
							if (track != null && !track.IsEmpty) {
								((TIOutput)LastElement).AddOutput((TIInput)track.FirstElement);
							}
						}
					}
					AddElement(branch);
				}
			}
			
			return (TTrack)this;
		}

		/// <summary>
		/// Appends an array of tracks, wrapped in a branch to this track.
		/// </summary>
		public TTrack Next(TTrack[] tracks) {
			return Next(BranchFromTracks(tracks));
		}

		/// <summary>
		/// Finds an element within the track using a predicate. Recurses branches.
		/// </summary>
		public TIElement FindElement(Function1<TIElement, bool> where) {
			return FindElement(where, true);
		}

		/// <summary>
		/// Finds an element within the track using a predicate, specifying whether to recurse branches.
		/// </summary>
		public TIElement FindElement(Function1<TIElement, bool> where, bool recurse) {
			System.Collections.Generic.List<TIElement> elements = FindElements(where, recurse);
			if (elements.Count == 0) {
				return default(TIElement);
			} else {
				return elements[0];
			}
		}

		/// <summary>
		/// Finds elements within the track using a predicate. Recurses branches.
		/// </summary>
		public System.Collections.Generic.List<TIElement> FindElements(Function1<TIElement, bool> where) {
			return FindElements(where, true);
		}

		/// <summary>
		/// Finds elements within the track using a predicate, specifying whether to recurse branches.
		/// </summary>
		public System.Collections.Generic.List<TIElement> FindElements(Function1<TIElement, bool> where, bool recurse) {
			System.Collections.Generic.List<TIElement> elements = new System.Collections.Generic.List<TIElement>();

			// Pre-order search: a branch is tested before the elements of its tracks, which
			// decides which match FindElement returns first.
			foreach (TIElement element in Elements) {
				if (where(element)) {
					elements.Add(element);
				}
				if (recurse && IsBranch(element)) {
					TBranch branch = element as TBranch;
					foreach (TTrack track in branch.Tracks) {
						elements.AddRange(track.FindElements(where, recurse));
					}
				}
			}

			return elements;
		}

		/// <summary>
		/// Finds an element within the track using a type constraint. Recurses branches.
		/// </summary>
		public T FindElement<T>() where T : TIElement {
			return FindElement<T>(true);
		}

		/// <summary>
		/// Finds an element within the track using a type constraint, specifying whether to recurse branches.
		/// </summary>
		public T FindElement<T>(bool recurse) where T : TIElement {
			System.Collections.Generic.List<T> elements = FindElements<T>(recurse);
			if (elements.Count == 0) {
				return default(T);
			} else {
				return elements[0];
			}
		}

		/// <summary>
		/// Finds elements within the track using a type constraint. Recurses branches.
		/// </summary>
		public System.Collections.Generic.List<T> FindElements<T>() where T : TIElement {
			return FindElements<T>(true);
		}

		/// <summary>
		/// Finds elements within the track using a type constraint, specifying whether to recurse branches.
		/// </summary>
		public System.Collections.Generic.List<T> FindElements<T>(bool recurse) where T : TIElement {
			System.Collections.Generic.List<T> elements = new System.Collections.Generic.List<T>();

			foreach (TIElement element in Elements) {
				// A null element never matches the type test.
				if (element is T) {
					elements.Add((T)element);
				}
				if (recurse && IsBranch(element)) {
					TBranch branch = element as TBranch;
					foreach (TTrack track in branch.Tracks) {
						elements.AddRange(track.FindElements<T>(recurse));
					}
				}
			}

			return elements;
		}

		/// <summary>
		/// Destroys this track.
		/// </summary>
		public override bool Destroy() {
			// Returns true if at least one non-persistent element reported destruction. Persistent
			// elements are never destroyed here, and OnDestroyed fires only when something was
			// destroyed.
			bool destroyed = false;
			foreach (TIElement element in Elements) {
				if (!element.Persistent && element.Destroy()) {
					destroyed = true;
				}
			}
			if (destroyed) {
				Action0 local = OnDestroyed;
				if (local != null) local();
			}
			return destroyed;
		}

		/// <summary>
		/// Gets or sets the muted status.
		/// </summary>
		public override bool Muted {
			get {
				// True if any element is muted. An empty track reports false.
				foreach (TIElement element in Elements) {
					if (element.Muted) return true;
				}
				return false;
			} set {
				// The setter applies the value to every element, so a track muted through one
				// element is unmuted entirely.
				foreach (TIElement element in Elements) {
					element.Muted = value;
				}
			}
		}

		public string PipelineJson {
			get {
				TIElement element = FirstElement;
				// An empty track yields the JSON literal null rather than a null string.
				return element == null ? "null" : element.PipelineJson;
			}
		}

		public override Future<SourceInput[]> GetSourceInputs() {
			TSource source = Source;
			if (source != null) {
				return source.GetInputs();
			}
			// With no source, the future is already resolved with an empty array, so callers can
			// always chain on the result.
			Promise<SourceInput[]> promise = new Promise<SourceInput[]>();
			promise.Resolve(new SourceInput[] { });
			return promise;
		}

		public override Future<SinkOutput[]> GetSinkOutputs() {
			// Uses ActiveSink, so a disabled terminal sink is bypassed in favor of the active
			// branch's sink.
			TSink sink = ActiveSink;
			if (sink != null) {
				return sink.GetOutputs();
			}
			Promise<SinkOutput[]> promise = new Promise<SinkOutput[]>();
			promise.Resolve(new SinkOutput[] { });
			return promise;
		}

		public override SourceInput SourceInput {
			get {
				TSource src = Source;
				return src != null ? src.Input : null;
			}
			set {
				// Silently ignored when the first element is not a source.
				TSource src = Source;
				if (src != null) src.Input = value;
			}
		}

		public override SinkOutput SinkOutput {
			get {
				TSink sink = ActiveSink;
				return sink != null ? sink.Output : null;
			}
			set {
				// Silently ignored when no active sink is found.
				TSink sink = ActiveSink;
				if (sink != null) sink.Output = value;
			}
		}

		public override Future<object> ChangeSourceInput(SourceInput sourceInput) {
			TSource src = Source;
			if (src != null) {
				return src.ChangeInput(sourceInput);
			}
			// Unlike the GetSourceInputs path, a missing source rejects instead of resolving, so
			// callers see a failure.
			Promise<object> promise = new Promise<object>();
			promise.Reject(new System.Exception("Track has no source."));
			return promise;
		}

		public override Future<object> ChangeSinkOutput(SinkOutput sinkOutput) {
			TSink sink = ActiveSink;
			if (sink != null) {
				return sink.ChangeOutput(sinkOutput);
			}
			// Rejects when no active sink exists, including when every reachable sink is disabled.
			Promise<object> promise = new Promise<object>();
			promise.Reject(new System.Exception("Track has no active sink."));
			return promise;
		}

		public override event Action0 OnMuted;
		public override event Action0 OnUnmuted;
		public override event Action0 OnStarted;
		public override event Action0 OnStopped;
		public override event Action0 OnDestroyed;

	}

}
