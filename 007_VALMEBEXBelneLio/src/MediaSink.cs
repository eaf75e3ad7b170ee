using System;
using System.Collections.Generic;

namespace VALMEBEX.BelneLio
{
    /// <summary>
    /// Represents a media sink.
    /// </summary>
    public abstract class MediaSink<TIOutput, TIOutputCollection, TIInput, TSink, TFrame, TBuffer, TBufferCollection, TFormat>
        : MediaSinkBase, IMediaInput<TIOutput, TIInput, TFrame, TBuffer, TBufferCollection, TFormat>
        where TIOutput : class, IMediaOutput<TIOutput, TIInput, TFrame, TBuffer, TBufferCollection, TFormat> // source pipeline element
        where TIOutputCollection : IMediaOutputCollection<TIOutput, TIInput, TFrame, TBuffer, TBufferCollection, TFormat, TIOutputCollection>
        where TSink : MediaSink<TIOutput, TIOutputCollection, TIInput, TSink, TFrame, TBuffer, TBufferCollection, TFormat>, TIInput // self
        where TIInput : class, IMediaInput<TIOutput, TIInput, TFrame, TBuffer, TBufferCollection, TFormat>
        where TFrame : MediaFrame<TBuffer, TBufferCollection, TFormat, TFrame>
        where TBuffer : MediaBuffer<TFormat, TBuffer>
        where TBufferCollection : MediaBufferCollection<TBuffer, TBufferCollection, TFormat>
        where TFormat : MediaFormat<TFormat>
    {
        /// <summary>
        /// Initialize writes the field directly, bypassing the setter, so no dispatch queue exists
        /// until the policy is set to Asynchronous.
        /// </summary>
        private ProcessFramePolicy _processPolicy;
        private IDispatchQueue<TFrame> _dispatchQueue;
        private Diagnostics.RateTimer _inputRateTimer;

        /// <summary>
        /// Gets the label.
        /// </summary>
        /// <value>
        /// The label.
        /// </value>
        public abstract string Label { get; }

        /// <summary>
        /// Creates a new output collection with the self element as its sole input.
        /// </summary>
        protected abstract TIOutputCollection CreateOutputCollection(TIInput input);

        /// <summary>
        /// Destroys the state of the element without removing it from the pipeline.
        /// </summary>
        /// <returns></returns>
        protected abstract void DoDestroy();

        /// <summary>
        /// Processes the specified frame.
        /// </summary>
        protected abstract void DoProcessFrame(TFrame frame, TBuffer inputBuffer);

        // lazy by default (instead of being lazy by strategy)
        // because a strategy's value could change over time
        private Diagnostics.RateTimer LazyGetInputRateTimer()
        {
            // The timer is created on the first frame that is processed while both Allow flags are
            // true. Its name is fixed at that moment: with label "Speaker" and no format yet, it
            // is "Speaker Input Rate (null)". Once created, it is used even if an Allow flag later
            // turns false.
            if (_inputRateTimer == null && AllowDiagnosticTimer && AllowInputRateTimer)
            {
                var format = InputFormat;
                _inputRateTimer = VALMEBEX.BelneLio.Diagnostics.Timers.GetRateTimer(string.Format("{0} Input Rate ({1})", Label, format != null ? format.Name : "null"));
            }
            return _inputRateTimer;
        }

        /// <summary>
        /// Determines whether diagnostic timers are allowed.
        /// </summary>
        /// <returns></returns>
        protected virtual bool AllowDiagnosticTimer
        {
            get
            {
                return true;
            }
        }

        /// <summary>
        /// Determines whether the input rate timer is allowed.
        /// </summary>
        /// <returns></returns>
        protected virtual bool AllowInputRateTimer
        {
            get
            {
                return true;
            }
        }

        /// <summary>
        /// Gets or sets the process policy.
        /// </summary>
        /// <value>
        /// The process policy.
        /// </value>
        public ProcessFramePolicy ProcessFramePolicy
        {
            get
            {
                return _processPolicy;
            }
            set
            {
                // The dispatch queue is built only the first time the policy becomes Asynchronous.
                // Switching back to Synchronous keeps it, and it is destroyed only in Destroy.
                if (value == ProcessFramePolicy.Asynchronous && _dispatchQueue == null)
                {
                    _dispatchQueue = new DispatchQueue<TFrame>(frame =>
                    {
                        try
                        {
                            ProcessFrameSync(frame);
                        }
                        finally
                        {
                            foreach (var buffer in frame.Buffers)
                            {
                                buffer.Free();
                            }
                        }
                    });
                }
                _processPolicy = value;
            }
        }

        /// <summary>
        /// Determines whether this input has been deactivated.
        /// </summary>
        /// <value>
        ///   <c>true</c> if this input has been deactivated; otherwise, <c>false</c>.
        /// </value>
        public bool Deactivated
        {
            get
            {
                return InputDeactivated;
            }
            set
            {
                InputDeactivated = value;
            }
        }

        private bool _Disabled = false;
        /// <summary>
        /// Determines whether this input has been disabled.
        /// </summary>
        /// <value>
        ///   <c>true</c> if this input has been disabled; otherwise, <c>false</c>.
        /// </value>
        public virtual bool Disabled
        {
            get
            {
                // Reading Disabled recomputes the value and can raise OnDisabledChange, so even
                // the JSON and stats getters may fire the event.
                return UpdateDisabled();
            }
            set
            {
                // The setter only forwards to Deactivated. Disabled itself is computed from
                // InputDeactivated.
                _log.Warn(this.LogContext, "Setting the value of MediaSink.Disabled is deprecated. Set the value of MediaSink.Deactivated instead.");

                Deactivated = value;
            }
        }

        /// <summary>
        /// Recalculate whether we are disabled or not, and raise a DisabledChange
        /// event if the value has changed.
        /// </summary>
        protected bool UpdateDisabled()
        {
            // Disabled depends only on InputDeactivated. The event fires only when the computed
            // value differs from the last one stored.
            var disabled = true;
            if (!InputDeactivated)
            {
                disabled = false;
            }
            if (_Disabled != disabled)
            {
                _Disabled = disabled;
                RaiseDisabledChange();
            }
            return disabled;
        }

        protected void RaiseDisabledChange()
        {
            // The handler is copied to a local so an unsubscribe between the null check and the
            // call cannot cause a null call.
            var onDisabledChange = OnDisabledChange;
            if (onDisabledChange != null) { onDisabledChange(); }
        }
        
        private bool _Paused = false;
        /// <summary>
        /// Determines whether the media element is temporarily out-of-use (velocity=0).
        /// </summary>
        /// <value>
        /// <c>true</c> if this media element is paused; otherwise, <c>false</c>.
        /// </value>
        public bool Paused
        {
            get { return _Paused; }
            private set
            {
                // OnPausedChange is raised only on a real change, so repeated frames while the
                // sink is not paused raise nothing.
                if (_Paused != value)
                {
                    _Paused = value;
                    var onPausedChange = OnPausedChange;
                    if (onPausedChange != null) { onPausedChange(); }
                }
            }
        }

        /// <summary>
        /// Gets or sets whether the sink is persistent.
        /// </summary>
        /// <value>
        /// The persistent.
        /// </value>
        public bool Persistent { get; set; }

        /// <summary>
        /// Occurs when [on process frame].
        /// </summary>
        public event Action1<TFrame> OnProcessFrame;

        /// <summary>
        /// Occurs when [on process frame with caller].
        /// </summary>
        public event Action2<object, TFrame> OnProcessFrameWithCaller;

        /// <summary>
        /// Occurs when [on processed frame].
        /// </summary>
        public event Action1<TFrame> OnProcessedFrame;

        /// <summary>
        /// Occurs when [on disabled change].
        /// </summary>
        public event Action0 OnDisabledChange;
        /// <summary>
        /// Occurs when [on paused change].
        /// </summary>
        public event Action0 OnPausedChange;

        /// <summary>
        /// Occurs when [on raise control frames].
        /// </summary>
        public event Action1<MediaControlFrame[]> OnRaiseControlFrames;

        /// <summary>
        /// Occurs when [on raised control frames].
        /// </summary>
        public event Action1<MediaControlFrame[]> OnRaisedControlFrames;

        /// <summary>
        /// Occurs when [on process control frame responses].
        /// </summary>
        public event Action1<MediaControlFrame[]> OnProcessControlFrameResponses;

        /// <summary>
        /// Occurs when [on processed control frame responses].
        /// </summary>
        public event Action1<MediaControlFrame[]> OnProcessedControlFrameResponses;

        /// <summary>
        /// Occurs when [on process frame exception].
        /// </summary>
        public event Action2<TFrame, Exception> OnProcessFrameException;

        /// <summary>
        /// Gets the format of the frames passed to {@link #processFrame(MediaFrame,MediaFormat) processFrame}.
        /// </summary>
        /// <value>
        /// The input format.
        /// </value>
        public TFormat InputFormat
        {
            get;
            private set;
        }

        /// <summary>
        /// Determines whether any outgoing media frames are completely muted.
        /// </summary>
        /// <value>
        ///   <c>true</c> if muted; otherwise, <c>false</c>.
        /// </value>
        public bool Muted
        {
            get
            {
                return InputMuted;
            }
            set
            {
                InputMuted = value;
            }
        }

        private SinkOutput _Output = null;
        /// <summary>
        /// Gets or sets the output.
        /// </summary>
        /// <value>
        /// The output.
        /// </value>
        public virtual SinkOutput Output
        {
            get
            {
                return _Output;
            }
            set
            {
                _Output = value;
            }
        }

        /// <summary>
        /// Provides the list of possible {@link Sink.Output Output}s that can be chosen at any given time.
        /// </summary>
        public virtual Future<SinkOutput[]> GetOutputs()
        {
            var promise = new Promise<SinkOutput[]>();
            // The base sink offers no selectable outputs, so the promise resolves at once with an
            // empty array.
            promise.Resolve(new SinkOutput[] { });
            return promise;
        }

        /// <summary>
        /// Hot-swaps the current {@link Sink.Output Output}, which removes it as an {@link Input Input}
        /// from its source and adds it as an {@link Input Input} to the new {@link Sink.Output Output}.
        /// </summary>
        /// <param name="output">The output.</param>
        public virtual Future<object> ChangeOutput(SinkOutput output)
        {
            return DoChangeOutput(new Promise<object>(), output);
        }

        private Future<object> DoChangeOutput(Promise<object> promise, SinkOutput output)
        {
            if (output == _Output)
            {
                // The promise is resolved through ManagedThread.Dispatch even when nothing
                // changes, so callers see the same completion path either way. A new output is
                // stored only inside that dispatched callback, so Output still returns the old
                // value right after ChangeOutput returns.
                ManagedThread.Dispatch(() =>
                {
                    promise.Resolve(null);
                });
            }
            else
            {
                ManagedThread.Dispatch(() =>
                {
                    _Output = output;
                    promise.Resolve(null);
                });
            }
            return promise;
        }

        // This variable is accessed across threads so it must be volatile:
        private volatile bool _ProcessingFrame = false;

        // This variable is accessed across threads so it must be volatile:
        private volatile bool _RaisingControlFrames = false;

        // This variable is accessed across threads so it must be volatile:
        private volatile bool _ProcessingControlFrameResponses = false;

        private MediaSinkState _State = MediaSinkState.Initialized;
        private object _StateLock = new object();

        /// <summary>
        /// Initializes a new instance of the media sink.
        /// </summary>
        public MediaSink()
        {
            // TFormat is a class type, so the default is null. The format is then adopted from the
            // first non-Stream input in ValidateInput or from the first processed frame.
            Initialize(default(TFormat));
        }

        /// <summary>
        /// Initializes a new instance of the media sink.
        /// </summary>
        /// <param name="inputFormat">The input format.</param>
        public MediaSink(TFormat inputFormat)
        {
            Initialize(inputFormat);
        }

        private void Initialize(TFormat inputFormat)
        {
            _processPolicy = ProcessFramePolicy.Synchronous;
            InputFormat = inputFormat;
            // The cast goes through object because the compiler cannot see that this class is a
            // TIInput. It holds at runtime because TSink must derive from this class and implement
            // TIInput.
            _Inputs = CreateOutputCollection((TIInput)(object)this);
        }

        /// <summary>
        /// Raised when the state of the media sink changes.
        /// </summary>
        public event Action1<TSink> OnStateChange;

        /// <summary>
        /// Destroys the current state of the element and removes it from the pipeline.
        /// </summary>
        /// <returns></returns>
        public bool Destroy()
        {
            MediaSinkState oldState;
            // A second caller gets an exception while a destroy is running on another thread. A
            // sink that is already destroyed returns true without doing anything. The previous
            // state is kept so a failed destroy can put it back.
            lock (_StateLock)
            {
                switch (State)
                {
                    case MediaSinkState.Destroying:
                        throw new Exception("A media sink cannot be destroyed while it is being destroyed on a different thread.");
                    case MediaSinkState.Destroyed:
                        return true;
                    default:
                        oldState = State;
                        State = MediaSinkState.Destroying;
                        break;
                }
            }
            _log.Verbose(LogContext, string.Format("Media sink ({0}) is being destroyed.", Label));
            // Destroy has already set the state to Destroying, so any new call into
            // ProcessFrameSync, RaiseControlFrames or ProcessControlFrameResponses fails its
            // second state check. This loop then polls every 10 ms until calls already past that
            // check clear their volatile flags. DoDestroy therefore never runs while a frame or
            // control frame is still being handled.
            while (_ProcessingFrame || _RaisingControlFrames || _ProcessingControlFrameResponses)
            {
                ManagedThread.Sleep(10);
            }
            try
            {
                DoDestroy();
                if (_inputRateTimer != null)
                {
                    _inputRateTimer.Destroy();
                    _inputRateTimer = null;
                }
                lock (_StateLock)
                {
                    State = MediaSinkState.Destroyed;
                }
                // The inputs collection and the dispatch queue are torn down only after DoDestroy
                // has run and the state has become Destroyed.
                _Inputs.Destroy();
                if (_dispatchQueue != null)
                {
                    _dispatchQueue.Destroy();
                    _dispatchQueue = null;
                }
                _log.Verbose(LogContext, string.Format("Media sink ({0}) has been destroyed.", Label));
                return true;
            }
            catch (Exception e)
            {
                // Any exception in the try restores the state held before Destroy began, so the
                // sink can be used again or destroyed again. The method reports the failure by
                // returning false instead of throwing.
                lock (_StateLock)
                {
                    State = oldState;
                }
                _log.Error(LogContext, string.Format("Media sink ({0}) could not be destroyed.", Label), e);
                return false;
            }
        }

        /// <summary>
        /// Gets a value indicating whether this instance is a mixer.
        /// </summary>
        /// <value>
        ///   <c>true</c> if this instance is a mixer; otherwise, <c>false</c>.
        /// </value>
        protected virtual bool IsMixer
        {
            get
            {
                return false;
            }
        }

        /// <summary>
        /// Processes the specified frame.
        /// </summary>
        /// <param name="frame">The frame.</param>
        /// <returns></returns>
        public virtual bool ProcessFrame(TFrame frame)
        {
            if (ProcessFramePolicy == ProcessFramePolicy.Synchronous)
            {
                return ProcessFrameSync(frame);
            }
            else if (ProcessFramePolicy == ProcessFramePolicy.Asynchronous)
            {
                // Each buffer gets an extra Keep before it is queued because the frame outlives
                // this call. The queue callback set up in the ProcessFramePolicy setter frees each
                // buffer once, after processing, whether processing succeeded or threw.
                foreach (var buffer in frame.Buffers)
                {
                    buffer.Keep();
                }
                _dispatchQueue.Enqueue(frame);
                return true;
            }
            // Any policy other than Synchronous or Asynchronous drops the frame and reports false.
            return false;
        }

        /// <summary>
        /// Updates the sink output format.
        /// </summary>
        /// <param name="frame"></param>
        /// <returns></returns>
        protected bool TrySetInputFormat(TFrame frame)
        {
            // The format is set only once, from the first frame. Later frames never replace it,
            // and the return value reports whether this call set it.
            if (InputFormat == null)
            {
                InputFormat = frame.LastBuffer.Format;

                return true;
            }
            return false;
        }

        // not virtual for perf
        // order of "virtual" calls matters
        private bool ProcessFrameSync(TFrame frame)
        {
            // The input format is taken from the first frame's last buffer before the state is
            // checked. A deactivated or destroyed sink therefore still adopts a format.
            TrySetInputFormat(frame);
            
            if (_State == MediaSinkState.Initialized && !InputDeactivated)
            {
                // The flag is raised before the state is checked again. Destroy changes the state
                // first and then waits on the flag, so either this call sees Destroying and stops,
                // or Destroy sees the flag and waits.
                _ProcessingFrame = true;
                try
                {
                    // check state again after signalling that we are processing
                    if (_State == MediaSinkState.Initialized && !InputDeactivated)
                    {
                        // buffer is only null if we don't know the format of the input
                        // in which case the format will be determined by the frame we are being given
                        var buffer = frame.GetBuffer(InputFormat);
                        // A null buffer skips all processing, but the method still returns true.
                        if (buffer != null)
                        {
                            // The sink's own Id is written only when no upstream element has set a
                            // source id.
                            if (string.IsNullOrEmpty(buffer.SourceId))
                            {
                                buffer.SourceId = Id;
                            }
                            if (InputMuted)
                            {
                                buffer.Mute();
                            }
                            // A mixer keeps the synchronization source and RTP stream id that the
                            // frame already carries. Other sinks stamp theirs, but only when one
                            // is known.
                            if (InputSynchronizationSource != StreamBase.StatelessSynchronizationSource && !IsMixer)
                            {
                                frame.SynchronizationSource = InputSynchronizationSource;
                            }
                            if (InputRtpStreamId != null && !IsMixer)
                            {
                                frame.RtpStreamId = InputRtpStreamId;
                            }

                            // Any frame that gets this far clears Paused, which raises
                            // OnPausedChange if the sink was paused by a TMMBN entry.
                            Paused = false;
                            // abort if the frame is discarded
                            var onProcessFrame = OnProcessFrame;
                            if (onProcessFrame != null) { onProcessFrame(frame); }
                            var onProcessFrameWithCaller = OnProcessFrameWithCaller;
                            if (onProcessFrameWithCaller != null) { onProcessFrameWithCaller(this, frame); }
                            // A handler of either event may set Discard. A discarded frame is not
                            // counted by the rate timer, never reaches DoPreProcessFrame,
                            // DoProcessFrame or DoPostProcessFrame, and does not raise
                            // OnProcessedFrame.
                            if (frame.Discard)
                            {
                                return false;
                            }

                            var inputRateTimer = LazyGetInputRateTimer();
                            if (inputRateTimer != null)
                            {
                                inputRateTimer.AddTick();
                            }

                            try
                            {
                                DoPreProcessFrame(frame, buffer);
                                DoProcessFrame(frame, buffer);
                                DoPostProcessFrame(frame, buffer);
                            }
                            finally
                            {
                                // OnProcessedFrame is raised even when one of the Do* steps
                                // throws. The exception then reaches the catch below, is logged,
                                // raises OnProcessFrameException, and the call returns false.
                                var onProcessedFrame = OnProcessedFrame;
                                if (onProcessedFrame != null) { onProcessedFrame(frame); }
                            }
                        }
                    }
                    return true;
                }
                catch (Exception ex)
                {
                    _log.Error(LogContext, string.Format("Media sink ({0}) could not process frame.", Label), ex);
                    var onProcessFrameException = OnProcessFrameException;
                    if (onProcessFrameException != null) { onProcessFrameException(frame, ex); }
                }
                finally
                {
                    // Cleared in finally so that a thrown exception cannot leave Destroy waiting
                    // forever.
                    _ProcessingFrame = false;
                }
            }
            return false;
        }

        /// <summary>
        /// Does the pre process frame.
        /// </summary>
        /// <param name="frame">The frame.</param>
        /// <param name="inputBuffer">The input buffer.</param>
        protected virtual void DoPreProcessFrame(TFrame frame, TBuffer inputBuffer)
        {
        }

        /// <summary>
        /// Does the post process frame.
        /// </summary>
        /// <param name="frame">The frame.</param>
        /// <param name="inputBuffer">The input buffer.</param>
        protected virtual void DoPostProcessFrame(TFrame frame, TBuffer inputBuffer)
        {
        }

        protected void RaiseControlFrame(MediaControlFrame controlFrame)
        {
            RaiseControlFrames(new MediaControlFrame[] { controlFrame });
        }

        protected void RaiseControlFrame(MediaControlFrame controlFrame, TIOutput[] inputs)
        {
            RaiseControlFrames(new MediaControlFrame[] { controlFrame }, inputs);
        }

        protected void RaiseControlFrames(MediaControlFrame[] controlFrames)
        {
            RaiseControlFrames(controlFrames, this.Inputs);
        }

        protected void RaiseControlFrames(MediaControlFrame[] controlFrames, TIOutput[] inputs)
        {
            // The same flag-then-recheck order as in ProcessFrameSync lets Destroy wait for this
            // call to finish.
            if (_State == MediaSinkState.Initialized)
            {
                _RaisingControlFrames = true;
                try
                {
                    // check state again after signalling that we are processing
                    if (_State == MediaSinkState.Initialized)
                    {
                        // configure feedback control frames with our stream
                        foreach (var controlFrame in controlFrames)
                        {
                            if (controlFrame is FeedbackControlFrame)
                            {
                                var feedbackControlFrame = (FeedbackControlFrame)controlFrame;
                                // A feedback frame that leaves its media source as 0 is filled
                                // with this sink's synchronization source, but only when the sink
                                // has one. Frames that already name a source are left alone.
                                if (feedbackControlFrame.MediaSourceSynchronizationSource == 0 &&
                                    InputSynchronizationSource != StreamBase.StatelessSynchronizationSource)
                                {
                                    feedbackControlFrame.MediaSourceSynchronizationSource = InputSynchronizationSource;
                                }
                            }
                        }
                        var onRaiseControlFrames = OnRaiseControlFrames;
                        if (onRaiseControlFrames != null) { onRaiseControlFrames(controlFrames); }
                        try
                        {
                            // If one input throws, the remaining inputs do not receive the frames.
                            // OnRaisedControlFrames is still raised, and the exception is logged,
                            // not rethrown.
                            foreach (var input in inputs)
                            {
                                input.ProcessControlFrames(controlFrames);
                            }
                        }
                        finally
                        {
                            var onRaisedControlFrames = OnRaisedControlFrames;
                            if (onRaisedControlFrames != null) { onRaisedControlFrames(controlFrames); }
                        }
                    }
                }
                catch (Exception ex)
                {
                    _log.Error(LogContext, string.Format("Media sink ({0}) could not raise control frames.", Label), ex);
                }
                finally
                {
                    _RaisingControlFrames = false;
                }
            }
        }

        /// <summary>
        /// Processes the control frame response.
        /// </summary>
        /// <param name="controlFrameResponse">The control frame response.</param>
        public void ProcessControlFrameResponse(MediaControlFrame controlFrameResponse)
        {
            ProcessControlFrameResponses(new MediaControlFrame[] { controlFrameResponse });
        }

        // not virtual for perf
        // order of "virtual" calls matters
        /// <summary>
        /// Processes the control frame responses.
        /// </summary>
        /// <param name="controlFrameResponses">The control frame responses.</param>
        public void ProcessControlFrameResponses(MediaControlFrame[] controlFrameResponses)
        {
            if (_State == MediaSinkState.Initialized)
            {
                _ProcessingControlFrameResponses = true;
                try
                {
                    // check state again after signalling that we are processing
                    if (_State == MediaSinkState.Initialized)
                    {
                        var onProcessControlFrameResponses = OnProcessControlFrameResponses;
                        if (onProcessControlFrameResponses != null) { onProcessControlFrameResponses(controlFrameResponses); }
                        foreach (var controlFrameResponse in controlFrameResponses)
                        {
                            var tmmbnControlFrame = controlFrameResponse as TmmbnControlFrame;
                            if (tmmbnControlFrame != null)
                            {
                                foreach (var tmmbnEntry in tmmbnControlFrame.Entries)
                                {
                                    var synchronizationSource = InputSynchronizationSource;
                                    // An entry applies when it names this sink's synchronization
                                    // source. When the sink has no source of its own, an entry for
                                    // 0xFFFFFFFF also applies. A maximum bitrate of 0 pauses the
                                    // sink, and any other value resumes it. When several entries
                                    // match, the last one wins.
                                    if (tmmbnEntry.SynchronizationSource == synchronizationSource ||
                                        (synchronizationSource == StreamBase.StatelessSynchronizationSource && tmmbnEntry.SynchronizationSource == 0xFFFFFFFF))
                                    {
                                        Paused = tmmbnEntry.NormalizedMaximumBitrate == 0;
                                    }
                                }
                            }
                        }
                        try
                        {
                            DoProcessControlFrameResponses(controlFrameResponses);
                        }
                        finally
                        {
                            var onProcessedControlFrameResponses = OnProcessedControlFrameResponses;
                            if (onProcessedControlFrameResponses != null) { onProcessedControlFrameResponses(controlFrameResponses); }
                        }
                    }
                }
                catch (Exception ex)
                {
                    _log.Error(string.Format("Media sink ({0}) could not process control frame responses.", Label), ex);
                }
                finally
                {
                    _ProcessingControlFrameResponses = false;
                }
            }
        }

        /// <summary>
        /// Does the process control frame responses.
        /// </summary>
        /// <param name="controlFrameResponses">The control frame responses.</param>
        protected virtual void DoProcessControlFrameResponses(MediaControlFrame[] controlFrameResponses)
        {
        }

        private TIOutputCollection _Inputs;

        /// <summary>
        /// Gets or sets the primary input (source element).
        /// </summary>
        /// <value>
        /// The input.
        /// </value>
        public TIOutput Input
        {
            get
            {
                return _Inputs.Value;
            }
            set
            {
                // All current inputs are removed before the new one is added. Setting null leaves
                // the sink with no inputs and then throws from AddInput.
                RemoveInputs();
                AddInput(value);
            }
        }

        /// <summary>
        /// Gets or sets the inputs.
        /// </summary>
        /// <value>
        /// The inputs.
        /// </value>
        public TIOutput[] Inputs
        {
            get
            {
                return _Inputs.Values;
            }
            set
            {
                // As with Input, the old inputs are removed first. A null array or a null element
                // throws after the removal, and elements before it remain added.
                RemoveInputs();
                AddInputs(value);
            }
        }

        /// <summary>
        /// Determines whether the given input is a registered input.
        /// </summary>
        /// <returns></returns>
        public bool HasInput(TIOutput input)
        {
            var inputs = Inputs;
            foreach (var thisInput in inputs)
            {
                // TIOutput is constrained to a class, so == compares references here.
                if (thisInput == input)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Adds the input.
        /// </summary>
        /// <param name="input">The input.</param>
        public void AddInput(TIOutput input)
        {
            if (input == null) throw new Exception(string.Format("Cannot add null input to {0}.", Label));
            ValidateInput(input);
            // Add returns false for an input that is already present, and InputAdded is then not
            // called again.
            if (_Inputs.Add(input))
            {
                InputAdded(input);
            }
        }

        /// <summary>
        /// Adds the inputs.
        /// </summary>
        /// <param name="inputs">The inputs.</param>
        public void AddInputs(TIOutput[] inputs)
        {
            if (inputs == null) throw new Exception(string.Format("Cannot add null inputs to {0}.", Label));
            foreach (var input in inputs)
            {
                AddInput(input);
            }
        }

        /// <summary>
        /// Removes the input.
        /// </summary>
        /// <param name="input">The input.</param>
        /// <returns></returns>
        public bool RemoveInput(TIOutput input)
        {
            if (input == null) throw new Exception(string.Format("Cannot remove null input from {0}.", Label));
            if (_Inputs.Remove(input))
            {
                InputRemoved(input);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Removes the inputs.
        /// </summary>
        /// <param name="inputs">The inputs.</param>
        public void RemoveInputs(TIOutput[] inputs)
        {
            if (inputs == null) throw new Exception(string.Format("Cannot remove null inputs from {0}.", Label));
            foreach (var input in inputs)
            {
                RemoveInput(input);
            }
        }

        /// <summary>
        /// Removes the inputs.
        /// </summary>
        public void RemoveInputs()
        {
            RemoveInputs(Inputs);
        }

        private void ValidateInput(TIOutput input)
        {
            // Stream inputs are never checked for format. The first other input supplies a clone
            // of its output format as InputFormat when none is set, and every later one must be
            // compatible with it.
            if (!(input is Stream))
            {
                if (this.InputFormat == null)
                {
                    this.InputFormat = input.OutputFormat.Clone();
                }
                if (!input.OutputFormat.IsCompatible(this.InputFormat))
                {
                    throw new Exception("Output format [" + input.OutputFormat + "] of input (" + input.Label + ") is not compatible with input format [" + this.InputFormat + "] of self (" + this.Label + ").");
                }
            }
        }

        /// <summary>
        /// Called when an input is added.
        /// </summary>
        /// <param name="input">The input.</param>
        protected virtual void InputAdded(TIOutput input)
        {
        }

        /// <summary>
        /// Called when an input is removed.
        /// </summary>
        /// <param name="input">The input.</param>
        protected virtual void InputRemoved(TIOutput input)
        {
        }

        /// <summary>
        /// Processes an SDP media description from an input.
        /// </summary>
        /// <param name="mediaDescription">The media description.</param>
        /// <param name="isOffer">Whether the description is an offer.</param>
        /// <param name="isLocalDescription">Whether the description is a local description.</param>
        /// <returns></returns>
        public Error ProcessSdpMediaDescriptionFromInput(VALMEBEX.BelneLio.Sdp.MediaDescription mediaDescription, bool isOffer, bool isLocalDescription)
        {
            return DoProcessSdpMediaDescription(mediaDescription, isOffer, isLocalDescription);
        }

        protected virtual Error DoProcessSdpMediaDescription(VALMEBEX.BelneLio.Sdp.MediaDescription mediaDescription, bool isOffer, bool isLocalDescription)
        {
            // Null means no error. The base sink accepts every description without acting on it.
            return null;
        }

        /// <summary>
        /// A partial JSON representation of self pipeline element.
        /// </summary>
        public string PipelineJsonFromInput
        {
            get
            {
                return "{ " + PipelineJsonBase + " }";
            }
        }

        /// <summary>
        /// A full JSON representation of self pipeline element.
        /// </summary>
        public string PipelineJson
        {
            get
            {
                return "{ " + PipelineJsonBase + ", " + PipelineJsonInputs + " }";
            }
        }

        private string PipelineJsonBase
        {
            get
            {
                return PipelineJsonId + ", " + PipelineJsonLabel + ", " +
                    PipelineJsonTag + ", " + PipelineJsonDisabled + ", " +
                    PipelineJsonInput;
            }
        }

        private string PipelineJsonId
        {
            get
            {
                return "\"id\": " + JsonSerializer.SerializeString(Id);
            }
        }

        private string PipelineJsonLabel
        {
            get
            {
                return "\"label\": " + JsonSerializer.SerializeString(Label);
            }
        }

        private string PipelineJsonTag
        {
            get
            {
                return "\"tag\": " + JsonSerializer.SerializeString(Tag);
            }
        }

        private string PipelineJsonInput
        {
            get
            {
                // An unknown format is written as a JSON null literal rather than as a string.
                return "\"inputFormat\": " + (InputFormat == null ? "null" : JsonSerializer.SerializeString(InputFormat.ToString()));
            }
        }

        private string PipelineJsonDisabled
        {
            get
            {
                return "\"disabled\": " + (Disabled ? "true" : "false");
            }
        }

        private string PipelineJsonInputs
        {
            get
            {
                var json = new List<string>();
                foreach (var input in Inputs)
                {
                    json.Add(input.PipelineJsonFromOutput);
                }
                // With no inputs this gives "inputs": [].
                return "\"inputs\": [" + string.Join(", ", json.ToArray()) + "]";
            }
        }

        /// <summary>
        /// Increments the CCM sequence number.
        /// </summary>
        public void IncrementCcmSequenceNumber()
        {
            // Without a primary input this call does nothing.
            var input = Input;
            if (input != null)
            {
                input.IncrementCcmSequenceNumber();
            }
        }

        /// <summary>
        /// Get the Continuous Congestion Monitoring (CCM) sequence number.
        /// </summary>
        /// <returns></returns>
        public int GetCcmSequenceNumber()
        {
            var input = Input;
            // Without a primary input the sequence number is reported as 0.
            return input == null ? 0 : input.GetCcmSequenceNumber();
        }

        /// <summary>
        /// Processes the track stats from input
        /// </summary>
        /// <param name="trackStats">The track stats.</param>
        public void ProcessTrackStatsFromInput(MediaTrackStats trackStats)
        {
            // && binds tighter than ||, so this is Muted || (!Disabled && InputMuted). A muted
            // input on a disabled sink is not reported as muted. Reading Disabled here can raise
            // OnDisabledChange.
            trackStats.Muted = trackStats.Muted || !Disabled && InputMuted;
            DoProcessTrackStatsFromInput(trackStats);
        }

        /// <summary>
        /// Does the process track stats from input.
        /// </summary>
        /// <param name="trackStats">The track stats.</param>
        protected virtual void DoProcessTrackStatsFromInput(MediaTrackStats trackStats)
        {
        }

        /// <summary>
        /// Processes the sink stats from input.
        /// </summary>
        /// <param name="sinkStats">The sink stats.</param>
        public void ProcessSinkStatsFromInput(MediaSinkStats sinkStats)
        {
            sinkStats.Id = Id;
            sinkStats.Tag = Tag;
            sinkStats.Label = Label;
            // Same precedence as in ProcessTrackStatsFromInput: an incoming true is never cleared,
            // and InputMuted counts only while the sink is not disabled.
            sinkStats.Muted = sinkStats.Muted || !Disabled && InputMuted;

            var output = Output;
            if (output != null)
            {
                sinkStats.OutputId = output.Id;
                sinkStats.OutputName = output.Name;
            }

            var inputFormat = InputFormat;
            if (inputFormat != null)
            {
                sinkStats.InputFormat = inputFormat.Info;
            }

            DoProcessSinkStatsFromInput(sinkStats);
        }

        /// <summary>
        /// Does the process sink stats from input.
        /// </summary>
        /// <param name="sinkStats">The sink stats.</param>
        protected virtual void DoProcessSinkStatsFromInput(MediaSinkStats sinkStats)
        {
        }

        /// <summary>
        /// Identifies the stream by session-council-unique integer.
        /// </summary>
        private long _InputSynchronizationSource = StreamBase.StatelessSynchronizationSource;

        /// <summary>
        /// Gets or sets the input synchronization source.
        /// </summary>
        /// <value>
        /// The input synchronization source.
        /// </value>
        public long InputSynchronizationSource
        {
            get
            {
                // if we are not configured, delegate to our input.
                var source = _InputSynchronizationSource;
                // When no value was set explicitly, the first input with a real synchronization
                // source supplies it. If no input has one, the stateless value is returned.
                if (source == StreamBase.StatelessSynchronizationSource)
                {
                    foreach (var input in Inputs)
                    {
                        // we can inherit the sync source from our input.
                        source = input.OutputSynchronizationSource;
                        if (source != StreamBase.StatelessSynchronizationSource)
                        {
                            break;
                        }
                    }
                }
                return source;
            }
            set
            {
                _InputSynchronizationSource = value;
            }
        }

        private string _InputRtpStreamId = null;

        /// <summary>
        /// Gets or sets the input stream identifier.
        /// </summary>
        /// <value>
        /// The input stream identifier.
        /// </value>
        public string InputRtpStreamId
        {
            get
            {
                // if we are not configured, delegate to our input.
                var rtpStreamId = _InputRtpStreamId;
                // When no value was set explicitly, the first input with a non-null RTP stream id
                // supplies it. If none has one, null is returned.
                if (rtpStreamId == null)
                {
                    foreach (var input in Inputs)
                    {
                        // we can inherit the stream identifier from our input.
                        rtpStreamId = input.OutputRtpStreamId;
                        if (rtpStreamId != null)
                        {
                            break;
                        }
                    }
                }
                return rtpStreamId;
            }
            set
            {
                _InputRtpStreamId = value;
            }
        }

        private bool _InputDeactivated = false;
        /// <summary>
        /// Determines whether the media input has been 'deactivated' such that it should disable its outputs until otherwise declared.
        /// </summary>
        /// <value>
        /// <c>true</c> if the media input has been 'deactivated'; otherwise, <c>false</c>.
        /// </value>
        public bool InputDeactivated
        {
            get { return _InputDeactivated; }
            set
            {
                _InputDeactivated = value;
                // Each assignment recomputes Disabled and raises OnDisabledChange when it changes.
                UpdateDisabled();
            }
        }

        /// <summary>
        /// Determines whether there are over constrained media constraints.
        /// </summary>
        /// <value>
        ///   <c>true</c> if there are over constrained media constraints; otherwise, <c>false</c>.
        /// </value>
        public virtual bool OverConstrained
        {
            get
            {
                return OverConstrainedInput;
            }
        }

        /// <summary>
        /// Determines whether there are over constrained media input constraints.
        /// </summary>
        /// <value>
        ///   <c>true</c> if there are over constrained media input constraints; otherwise, <c>false</c>.
        /// </value>
        public virtual bool OverConstrainedInput
        {
            get
            {
                return OverConstrainedInputBitrate;
            }
        }

        /// <summary>
        /// Determines whether there are over constrained media output constraints.
        /// </summary>
        /// <value>
        ///   <c>true</c> if there are over constrained media output constraints; otherwise, <c>false</c>.
        /// </value>
        public virtual bool OverConstrainedBitrate
        {
            get
            {
                return OverConstrainedInputBitrate;
            }
        }

        /// <summary>
        /// Determines whether [over constrained input bitrate].
        /// </summary>
        /// <value>
        /// <c>true</c> if [over constrained input bitrate]; otherwise, <c>false</c>.
        /// </value>
        public bool OverConstrainedInputBitrate
        {
            get
            {
                // Both bounds may come from the inputs when no local value is set, so this result
                // can change as inputs are added or removed.
                return ConstraintUtility.OverConstrained(MinInputBitrate, MaxInputBitrate);
            }
        }

        private int _MinInputBitrate = -1;

        /// <summary>
        /// Gets the minimum input bitrate.
        /// </summary>
        /// <value>
        /// The minimum input bitrate.
        /// </value>
        public virtual int MinInputBitrate
        {
            get
            {
                int minInputBitrate = _MinInputBitrate;

                // if we are local constrained...
                if (minInputBitrate == -1)
                {
                    // select our minimum bitrate constraint
                    foreach (var input in Inputs)
                    {
                        minInputBitrate = ConstraintUtility.Max(minInputBitrate, input.MinOutputBitrate);
                    }
                }
                return minInputBitrate;
            }
            protected set
            {
                _MinInputBitrate = value;
            }
        }

        private int _MaxInputBitrate = -1;

        /// <summary>
        /// Gets the maximum input bitrate.
        /// </summary>
        /// <value>
        /// The maximum input bitrate.
        /// </value>
        public virtual int MaxInputBitrate
        {
            get
            {
                int maxInputBitrate = _MaxInputBitrate;

                // if we are local constrained...
                if (maxInputBitrate == -1)
                {
                    // select our maximum bitrate constraint
                    foreach (var input in Inputs)
                    {
                        maxInputBitrate = ConstraintUtility.Min(maxInputBitrate, input.MaxOutputBitrate);
                    }
                }
                return maxInputBitrate;
            }
            protected set
            {
                _MaxInputBitrate = value;
            }
        }

        /// <summary>
        /// Gets the minimum input encoding.
        /// </summary>
        /// <value>
        /// The minimum input encoding.
        /// </value>
        public virtual EncodingInfo MinInputEncoding
        {
            get
            {
                return new EncodingInfo
                {
                    RtpStreamId = InputRtpStreamId,
                    SynchronizationSource = InputSynchronizationSource,
                    Deactivated = InputDeactivated,
                    Bitrate = MinInputBitrate
                };
            }
            protected set
            {
                // A null encoding resets the minimum bitrate to -1, which means it is inherited
                // from inputs again. It also clears InputDeactivated, which MaxInputEncoding
                // shares, so whichever setter runs last decides it.
                if (value == null)
                {
                    InputDeactivated = false;
                    MinInputBitrate = -1;
                    return;
                }
                // If the stream identifier has not been set, set it.
                if (InputRtpStreamId == null)
                {
                    InputRtpStreamId = value.RtpStreamId;
                }
                // If the synchronization source has not been set, set it.
                if (InputSynchronizationSource < 0)
                {
                    InputSynchronizationSource = value.SynchronizationSource;
                }
                InputDeactivated = value.Deactivated;
                MinInputBitrate = value.Bitrate;
            }
        }

        /// <summary>
        /// Gets the maximum input encoding.
        /// </summary>
        /// <value>
        /// The maximum input encoding.
        /// </value>
        public virtual EncodingInfo MaxInputEncoding
        {
            get
            {
                return new EncodingInfo
                {
                    RtpStreamId = InputRtpStreamId,
                    SynchronizationSource = InputSynchronizationSource,
                    Deactivated = InputDeactivated,
                    Bitrate = MaxInputBitrate
                };
            }
            protected set
            {
                // Mirrors MinInputEncoding: null resets the maximum bitrate to -1 and clears the
                // shared InputDeactivated flag.
                if (value == null)
                {
                    InputDeactivated = false;
                    MaxInputBitrate = -1;
                    return;
                }
                // If the stream identifier has not been set, set it.
                if (InputRtpStreamId == null)
                {
                    InputRtpStreamId = value.RtpStreamId;
                }
                // If the synchronization source has not been set, set it.
                if (InputSynchronizationSource < 0)
                {
                    InputSynchronizationSource = value.SynchronizationSource;
                }
                InputDeactivated = value.Deactivated;
                MaxInputBitrate = value.Bitrate;
            }
        }

        /// <summary>
        /// Gets the content. If null, then there is no content-type configured for self media.
        /// </summary>
        /// <value>
        /// The content.
        /// </value>
        public virtual string Content
        {
            get
            {
                return null;
            }
        }

        /// <summary>
        /// Gets the end-to-end delay, from the sender of the sink's inputs to the callback of the
        /// first sink in the recipient media pipeline.
        /// </summary>
        public long SystemDelay
        {
            get;
            protected set;
        }

        /// <summary>
        /// Gets the system delay plus the pipeline-specific delay related to converting
        /// an output frame with a given output format into an input frame for the sink.
        /// </summary>
        /// <param name="outputFormat">The output format.</param>
        /// <returns></returns>
        public long GetPipelineSystemDelay(TFormat outputFormat)
        {
            // The output format does not affect the result. The delay is always SystemDelay.
            return SystemDelay;
        }

        /// <summary>
        /// Determines whether media from an input will be silenced.
        /// </summary>
        /// <value>
        ///   <c>true</c> if muted; otherwise, <c>false</c>.
        /// </value>
        public bool InputMuted
        {
            get;
            set;
        }

        private static ILog _log = Log.GetLogger(typeof(MediaSink<,,,,,,,>));

        /// <summary>
        /// Returns a <see cref="System.String" /> that represents this instance.
        /// </summary>
        /// <returns>
        /// A <see cref="System.String" /> that represents this instance.
        /// </returns>
        public override string ToString()
        {
            var label = Label;
            if (label == null)
                label = string.Empty;

            // With label "Speaker" and no format name, this gives "Speaker ()". A null label gives
            // " ()".
            var format = string.Empty;
            var inputFormat = InputFormat;
            if (inputFormat != null && inputFormat.Name != null)
                format = inputFormat.Name;

            return string.Format("{0} ({1})", label, format);
        }

        /// <summary>
        /// Gets the state of the media sink.
        /// </summary>
        public MediaSinkState State
        {
            get
            {
                return _State;
            }
            private set
            {
                lock (_StateLock)
                {
                    if (_State != value)
                    {
                        _State = value;
                        var onStateChange = OnStateChange;
                        // OnStateChange handlers run while _StateLock is held. The lock is
                        // reentrant, so this setter can also be called from inside the locked
                        // blocks of Destroy.
                        if (onStateChange != null) { onStateChange((TSink)(object)this); }
                    }
                }
            }
        }
    }
}
