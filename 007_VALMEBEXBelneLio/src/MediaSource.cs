/*
 * Base for an element that pushes media frames to a set of downstream inputs, here called outputs,
 * and takes control frames back from them. A state machine (New, Starting, Started, Stopping,
 * Stopped, Destroying, Destroyed) is changed only under _StateLock and wraps the subclass hooks
 * DoStart, DoStop and DoDestroy. Frames go through RaiseFrame: they are stamped, filtered, cloned
 * when several outputs accept them, and handed to each output. TMMBR requests arriving in
 * ProcessControlFrames adjust MaxOutputBitrate and can answer with TMMBN through
 * RaiseControlFrameResponses. Disabled is re-derived from deactivation, the output format and
 * whether any output can take frames. Stop waits until no raise or control call is still in
 * progress.
 */
using System;
using VALMEBEX.BelneLio.Diagnostics;
using VALMEBEX.BelneLio.Sdp;
using System.Collections.Generic;

namespace VALMEBEX.BelneLio
{
    public abstract class MediaSource<TIOutput, TIInput, TIInputCollection, TSource, TFrame, TBuffer, TBufferCollection, TFormat> : MediaSourceBase, IMediaOutput<TIOutput, TIInput, TFrame, TBuffer, TBufferCollection, TFormat>, IOutput<TIOutput, TIInput, TFrame, TBuffer, TBufferCollection, TFormat>, IElement, IMediaElement
        where TIOutput : class, IMediaOutput<TIOutput, TIInput, TFrame, TBuffer, TBufferCollection, TFormat>
        where TIInput : class, IMediaInput<TIOutput, TIInput, TFrame, TBuffer, TBufferCollection, TFormat>
        where TIInputCollection : IMediaInputCollection<TIOutput, TIInput, TFrame, TBuffer, TBufferCollection, TFormat, TIInputCollection>
        where TSource : MediaSource<TIOutput, TIInput, TIInputCollection, TSource, TFrame, TBuffer, TBufferCollection, TFormat>, TIOutput
        where TFrame : MediaFrame<TBuffer, TBufferCollection, TFormat, TFrame>
        where TBuffer : MediaBuffer<TFormat, TBuffer>
        where TBufferCollection : MediaBufferCollection<TBuffer, TBufferCollection, TFormat>
        where TFormat : MediaFormat<TFormat>
    {
        private static ILog _log = Log.GetLogger(typeof(MediaSource<,,,,,,,>));

        #region Stats

        /// <summary>
        /// Bitrate caps recorded separately for requests from this source's own SSRC (or sender 0)
        /// and for requests from other senders; -1 means no cap has been recorded. MaxOutputBitrate
        /// is recomputed from both.
        /// </summary>
        private int _LocalMaxOutputBitrate = -1;
        private int _RemoteMaxOutputBitrate = -1;
        private Diagnostics.RateTimer _outputRateTimer;

        protected virtual bool AllowDiagnosticTimer => true;
        /// <summary>
        /// Creates the rate timer on first use, and only when both AllowDiagnosticTimer and
        /// AllowOutputRateTimer are true. Once created it is reused; otherwise the null field is
        /// returned and RaiseFrame skips the tick.
        /// </summary>
        private VALMEBEX.BelneLio.Diagnostics.RateTimer LazyGetOutputRateTimer() => _outputRateTimer == null && AllowDiagnosticTimer && AllowOutputRateTimer ? _outputRateTimer = VALMEBEX.BelneLio.Diagnostics.Timers.GetRateTimer($"{Label} Output Rate ({(OutputFormat != null ? OutputFormat.Name : "null")})") : _outputRateTimer;
        protected virtual bool AllowOutputRateTimer => true;

        public bool DeactivatedByApplication => _ExternalDeactivated;
        public bool DeactivatedByServer => _InternalDeactivated;
        /// <summary>
        /// Setting Deactivated writes both OutputDeactivated, which also re-evaluates Disabled, and
        /// the application flag. Reading it returns OutputDeactivated, which a zero bitrate request
        /// can also change.
        /// </summary>
        public bool Deactivated { get => OutputDeactivated; set => OutputDeactivated = _ExternalDeactivated = value; }

        private volatile bool _ExternalDeactivated = false;
        private volatile bool _InternalDeactivated = false;

        protected virtual bool CanPauseBitrate => false;
        protected virtual bool CanChangeBitrate => false;

        /// <summary>
        /// Applies a TMMBR bitrate from senderSynchronizationSource and returns the updated
        /// Disabled value. A value of 0 means pause, and only sources with CanPauseBitrate act on
        /// it. Any other value is stored only when CanChangeBitrate, first raised to at least
        /// MinOutputBitrate unless it is -1.
        /// </summary>
        private bool UpdateMaxOutputBitrate(int maxOutputBitrate, long senderSynchronizationSource)
        {
            var wasDeactivated = Deactivated;

            if (this.CanPauseBitrate)
            {
                _InternalDeactivated = (maxOutputBitrate == 0);
                // Writes the field directly to skip the setter's extra UpdateDisabled. A pause
                // always deactivates, but lifting it reactivates only when the application has not
                // deactivated the source itself.
                if (_InternalDeactivated || !_ExternalDeactivated)
                {
                    _OutputDeactivated = _InternalDeactivated;
                }
            }

            var disabled = UpdateDisabled();

            if (maxOutputBitrate != 0 && CanChangeBitrate)
            {
                if (maxOutputBitrate != -1)
                {
                    maxOutputBitrate = ConstraintUtility.Max(maxOutputBitrate, MinOutputBitrate);
                }

                // Sender 0 or this source's own SSRC fills the local slot; any other sender fills
                // the remote slot. The effective cap comes from ConstraintUtility.Min over both
                // slots.
                if (senderSynchronizationSource == 0 || senderSynchronizationSource == OutputSynchronizationSource)
                {
                    _LocalMaxOutputBitrate = maxOutputBitrate;
                }
                else
                {
                    _RemoteMaxOutputBitrate = maxOutputBitrate;
                }

                maxOutputBitrate = ConstraintUtility.Min(_LocalMaxOutputBitrate, _RemoteMaxOutputBitrate);

                MaxOutputBitrate = maxOutputBitrate;

                // A TMMBN notification goes out only for a request from a non-zero sender, when
                // the source was active before and after the update and is not disabled.
                if (senderSynchronizationSource != 0 && !wasDeactivated && wasDeactivated == Deactivated && !disabled)
                {
                    RaiseControlFrameResponse(TmmbnControlFrame.Normalized(MaxOutputBitrate, OutputSynchronizationSource));
                }
            }

            return disabled;
        }

        #endregion

        #region Disabled

        /// <summary>
        /// Last computed Disabled value. It starts true, so the first evaluation that finds a
        /// usable output raises a change event.
        /// </summary>
        private bool _Disabled = true;

        public virtual bool Disabled => UpdateDisabled();

        /// <summary>
        /// Recomputes Disabled and raises the change events only when the value flips. It is called
        /// from the Disabled getter, from output add and remove, from an output's own disabled
        /// change and from the OutputDeactivated setter. An injected output format counts as
        /// enabled even with no outputs.
        /// </summary>
        protected bool UpdateDisabled()
        {
            var disabled = true;
            if (!OutputDeactivated)
            {
                if (OutputFormat != null && OutputFormat.IsInjected)
                {
                    disabled = false;
                }
                else
                {
                    // need to check if we are enabled
                    foreach (var output in Outputs)
                    {
                        if (OutputCanProcessFrame(output))
                        {
                            disabled = false;
                            break;
                        }
                    }
                }
            }
            if (_Disabled != disabled)
            {
                _Disabled = disabled;
                RaiseDisabledChange();
            }
            return disabled;
        }

        /// <summary>
        /// An output can take frames when it is enabled, its input format is non-null and
        /// compatible, and the two bitrate ranges overlap, where -1 on either side means unbounded.
        /// For example, an output needing at least 500 is rejected when MaxOutputBitrate is 300.
        /// </summary>
        protected virtual bool OutputCanProcessFrame(TIInput output)
        {
            if (output.Disabled)
            {
                return false;
            }
            var outputFormat = OutputFormat;
            var inputFormat = output.InputFormat;
            if (inputFormat == null || !inputFormat.IsCompatible(outputFormat))
            {
                return false;
            }
            var maxOutputBitrate = MaxOutputBitrate;
            var minInputBitrate = output.MinInputBitrate;
            if (minInputBitrate != -1 && maxOutputBitrate != -1 && minInputBitrate > maxOutputBitrate)
            {
                return false;
            }
            var minOutputBitrate = MinOutputBitrate;
            var maxInputBitrate = output.MaxInputBitrate;
            if (maxInputBitrate != -1 && minOutputBitrate != -1 && maxInputBitrate < minOutputBitrate)
            {
                return false;
            }
            return true;
        }

        protected void RaiseDisabledChange()
        {
            this.OnDisabledChange?.Invoke();
            this.OnDisabledChangeWithCaller?.Invoke(this);
        }

        private bool _Paused;
        /// <summary>
        /// Set only from the State setter: it is true in every state except Started, and
        /// OnPausedChange fires only when the value actually changes.
        /// </summary>
        public bool Paused
        {
            get => _Paused;
            private set
            {
                if (_Paused != value)
                {
                    _Paused = value;
                    this.OnPausedChange?.Invoke();
                }
            }
        }

        public bool Persistent { get; set; }

        #endregion

        #region Events

        public event Action1<TFrame> OnRaiseFrame;
        public event Action1<TFrame> OnRaisedFrame;
        public event Action1<MediaControlFrame[]> OnProcessControlFrames;
        public event Action1<MediaControlFrame[]> OnProcessedControlFrames;
        public event Action1<MediaControlFrame[]> OnRaiseControlFrameResponses;
        public event Action1<MediaControlFrame[]> OnRaisedControlFrameResponses;
        public event Action0 OnDisabledChange;
        public event Action1<object> OnDisabledChangeWithCaller;
        public event Action0 OnPausedChange;

        #endregion

        #region Synchronization Source

        public long SynchronizationSource
        {
            get => OutputSynchronizationSource;
            set => OutputSynchronizationSource = value;
        }

        #endregion

        #region Format

        public TFormat OutputFormat { get; private set; }

        #endregion

        #region Input

        /// <summary>
        /// Can't be set while Started; ChangeInput handles that case by stopping, swapping and
        /// restarting.
        /// </summary>
        public virtual SourceInput Input
        {
            get => _Input;
            set
            {
                if (State == MediaSourceState.Started)
                {
                    throw new Exception("Cannot set input while the source is started. Use ChangeInput instead or stop the source first.");
                }
                _Input = value;
            }
        }

        private SourceInput _Input;

        /// <summary>
        /// Default for sources with no selectable inputs: resolves at once with an empty array.
        /// </summary>
        public virtual Future<SourceInput[]> GetInputs()
        {
            var promise = new Promise<SourceInput[]>();
            promise.Resolve(new SourceInput[] { });
            return promise;
        }

        public virtual Future<object> ChangeInput(SourceInput input)
        {
            return DoChangeInput(new Promise<object>(), input);
        }

        /// <summary>
        /// An unchanged input resolves on a dispatched thread without touching state. A Started
        /// source is stopped, switched and started again, and a failure in Stop or Start rejects
        /// the returned promise. Any other state swaps the input on a dispatched thread.
        /// </summary>
        private Future<object> DoChangeInput(Promise<object> promise, SourceInput input)
        {
            if (input == _Input)
            {
                ManagedThread.Dispatch(() => promise.Resolve(null));
            }
            else if (State == MediaSourceState.Started)
            {
                Stop().Then(result =>
                {
                    _Input = input;
                    return Start();
                }, exception =>
                {
                    promise.Reject(exception);
                }).Then(result =>
                {
                    promise.Resolve(null);
                }, exception =>
                {
                    promise.Reject(exception);
                });
            }
            else
            {
                ManagedThread.Dispatch(() =>
                {
                    _Input = input;
                    promise.Resolve(null);
                });
            }
            return promise;
        }

        #endregion

        #region Raise Frame

        /// <summary>
        /// True while RaiseFrame is delivering a frame; StopInternal waits on this flag.
        /// </summary>
        private volatile bool _RaisingFrame;
        /// <summary>
        /// System timestamp of the first frame that was auto-stamped. Later auto-stamped frames get
        /// clock-rate timestamps relative to it, so the first is 0 and one 0.5 s later at 90000 Hz
        /// gets 45000.
        /// </summary>
        private long _AutoTimestampBaseSystemTimestamp = -1;

        /// <summary>
        /// The first frame raised while OutputFormat is null sets it from its last buffer's format.
        /// Frames without a Timestamp are stamped only when a clock rate is known.
        /// </summary>
        protected virtual void RaiseFrame(TFrame frame)
        {
            if (OutputFormat == null)
            {
                var buffer = frame.LastBuffer;
                if (buffer != null)
                {
                    OutputFormat = buffer.Format;
                }
            }

            // a frame raised without a timestamp (camera, screen, generated frames) is stamped with the time it is
            // raised: the RTP sender discards frames that have none
            if (frame.Timestamp == -1 && OutputFormat != null && OutputFormat.ClockRate > 0)
            {
                if (frame.SystemTimestamp == -1)
                {
                    frame.SystemTimestamp = ManagedStopwatch.GetTimestamp();
                }
                if (_AutoTimestampBaseSystemTimestamp == -1)
                {
                    _AutoTimestampBaseSystemTimestamp = frame.SystemTimestamp;
                }
                frame.Timestamp = MediaFrame<TBuffer, TBufferCollection, TFormat, TFrame>.CalculateTimestamp(_AutoTimestampBaseSystemTimestamp, frame.SystemTimestamp, OutputFormat.ClockRate);
            }

            // The rate timer counts each raised frame, including those dropped just below because
            // the source is not started or is deactivated.
            var outputRateTimer = LazyGetOutputRateTimer();
            if (outputRateTimer != null)
            {
                outputRateTimer.AddTick();
            }

            if (_State != MediaSourceState.Started || OutputDeactivated)
            {
                return;
            }

            try
            {
                _RaisingFrame = true;
                // Checked again after _RaisingFrame is set. A Stop that changed the state between
                // the first check and the flag being set is caught here, before any output sees
                // the frame, and Stop's wait loop covers every frame past this point.
                if (_State != MediaSourceState.Started || OutputDeactivated)
                {
                    return;
                }
                var buffer = frame.LastBuffer;
                if (buffer != null)
                {
                    // The source Id is stamped onto the newest buffer only when that buffer has no
                    // SourceId yet. Muting also acts only on that buffer.
                    if (string.IsNullOrEmpty(buffer.SourceId))
                    {
                        buffer.SourceId = Id;
                    }
                    if (OutputMuted)
                    {
                        buffer.Mute();
                    }
                }
                // This source's SSRC and RTP stream id override the frame's values only when they
                // are set (not -1 and non-null).
                if (OutputSynchronizationSource != -1)
                {
                    frame.SynchronizationSource = OutputSynchronizationSource;
                }
                if(OutputRtpStreamId != null)
                {
                    frame.RtpStreamId = OutputRtpStreamId;
                }
                // Handlers can set Discard to drop the frame. The early return happens before the
                // inner try, so OnRaisedFrame is not raised for a discarded frame.
                this.OnRaiseFrame?.Invoke(frame);
                if (frame.Discard)
                {
                    return;
                }
                try
                {
                    var outputs = GetRaiseFrameOutputs();
                    if (outputs != null)
                    {
                        var actualFrame = frame;
                        // Disabled or incompatible outputs are nulled out in place in the array
                        // from GetRaiseFrameOutputs, and count ends as the number of outputs still
                        // eligible. With an injected output format the compatibility test is
                        // skipped.
                        var count = outputs.Length;
                        for (var i = 0; i < outputs.Length; i++)
                        {
                            var output = outputs[i];
                            if (output == null)
                            {
                                count--;
                                continue;
                            }
                            if (output.Disabled || (!OutputFormat.IsInjected && !OutputFormat.IsCompatible(output.InputFormat)))
                            {
                                outputs[i] = default;
                                count--;
                                continue;
                            }
                        }
                        // With more than one receiver, each gets its own Clone and the original
                        // frame is passed to none of them. The HasOutput check skips any output
                        // removed since the array was taken.
                        if (count > 1)
                        {
                            for (int i = 0; i < outputs.Length; i++)
                            {
                                var output = outputs[i];

                                if (output != null && HasOutput(output))
                                {
                                    // we need to clone each frame
                                    output.ProcessFrame(actualFrame.Clone());
                                }
                            }
                        }
                        else if (count == 1)
                        {
                            // A single receiver gets the original frame itself, with no clone.
                            for (int i = 0; i < outputs.Length; i++)
                            {
                                var output = outputs[i];
                                if (output != null && HasOutput(output))
                                {
                                    output.ProcessFrame(frame);
                                }
                            }
                        }
                        else if (Log.IsVerboseEnabled)
                        {
                            if (outputs.Length > 0)
                            {
                                _log.Verbose(this.LogContext, "Discarding frame. All outputs disabled.");
                            }
                            else
                            {
                                _log.Verbose(this.LogContext, "Discarding frame. No outputs.");
                            }
                        }
                    }
                }
                finally
                {
                    // Runs even when an output throws; the exception then reaches the outer catch,
                    // which logs it and does not rethrow.
                    this.OnRaisedFrame?.Invoke(frame);
                }
            }
            catch (Exception error)
            {
                _log.Error(this.LogContext, $"Media source ({Label}) could not raise frame.", error);
            }
            finally
            {
                _RaisingFrame = false;
            }
        }

        /// <summary>
        /// Returns a member array that is reused between calls to avoid allocating one per frame.
        /// It is rebuilt from _Outputs when the output count changes; otherwise it is refilled from
        /// Outputs, which restores the entries RaiseFrame nulled out last time. It returns null
        /// when there are no outputs.
        /// </summary>
        private TIInput[] GetRaiseFrameOutputs()
        {
            var outputs = Outputs;
            if (outputs.Length == 0)
            {
                return null;
            }
            var raiseFrameOutputs = _RaiseFrameOutputs;
            if (raiseFrameOutputs == null || raiseFrameOutputs.Length != outputs.Length)
            {
                var localRaiseFrameOutputs = _Outputs.ToArray();
                outputs = localRaiseFrameOutputs;
                // Try to keep the local array as our member array to avoid unnecessary allocations.
                _RaiseFrameOutputs = localRaiseFrameOutputs;
                if (outputs.Length == 0)
                {
                    return null;
                }
            }
            else
            {
                for (var count = 0; count < outputs.Length; count++)
                {
                    raiseFrameOutputs[count] = outputs[count];
                }
            }
            return _RaiseFrameOutputs;
        }

        #endregion

        #region Control Frames

        private volatile bool _ProcessingControlFrames;
        private volatile bool _RaisingControlFrameResponses;

        public void ProcessControlFrame(MediaControlFrame controlFrame)
        {
            ProcessControlFrames(new MediaControlFrame[] { controlFrame });
        }

        /// <summary>
        /// Uses the same flag-then-recheck order as RaiseFrame so Stop can wait for it. Each TMMBR
        /// entry addressed to this source's current SSRC updates the bitrate caps before
        /// DoProcessControlFrames runs. Exceptions are logged, not rethrown.
        /// </summary>
        public void ProcessControlFrames(MediaControlFrame[] controlFrames)
        {
            if (_State != MediaSourceState.Started)
            {
                return;
            }
            try
            {
                _ProcessingControlFrames = true;
                if (_State != MediaSourceState.Started)
                {
                    return;
                }
                var onProcessControlFrames = this.OnProcessControlFrames;
                if (onProcessControlFrames != null)
                {
                    onProcessControlFrames(controlFrames);
                }
                foreach (var controlFrame in controlFrames)
                {
                    var tmmbr = controlFrame as TmmbrControlFrame;
                    if (tmmbr != null)
                    {
                        foreach (var entry in tmmbr.Entries)
                        {
                            var synchronizationSource = OutputSynchronizationSource;
                            if (entry.SynchronizationSource == synchronizationSource)
                            {
                                UpdateMaxOutputBitrate(entry.NormalizedMaximumBitrate, tmmbr.PacketSenderSynchronizationSource);
                            }
                        }
                    }
                }
                try
                {
                    DoProcessControlFrames(controlFrames);
                }
                finally
                {
                    // OnProcessedControlFrames fires even when the subclass hook throws.
                    var onProcessedControlFrames = this.OnProcessedControlFrames;
                    if (onProcessedControlFrames != null)
                    {
                        onProcessedControlFrames(controlFrames);
                    }
                }
            }
            catch (Exception error)
            {
                _log.Error(this.LogContext, $"Media source ({Label}) could not process control frames.", error);
            }
            finally
            {
                _ProcessingControlFrames = false;
            }
        }

        protected virtual void DoProcessControlFrames(MediaControlFrame[] controlFrames)
        {
        }

        protected void RaiseControlFrameResponse(MediaControlFrame controlFrameResponse)
        {
            RaiseControlFrameResponses(new MediaControlFrame[] { controlFrameResponse });
        }

        protected void RaiseControlFrameResponse(MediaControlFrame controlFrameResponse, TIInput[] outputs)
        {
            RaiseControlFrameResponses(new MediaControlFrame[] { controlFrameResponse }, outputs);
        }

        protected void RaiseControlFrameResponses(MediaControlFrame[] controlFrameResponses)
        {
            RaiseControlFrameResponses(controlFrameResponses, Outputs);
        }

        /// <summary>
        /// Only runs while Started. Feedback frames with a MediaSourceSynchronizationSource of 0
        /// get this source's SSRC, when one is set, before the handlers and the outputs see them.
        /// </summary>
        protected void RaiseControlFrameResponses(MediaControlFrame[] controlFrameResponses, TIInput[] outputs)
        {
            if (_State != MediaSourceState.Started)
            {
                return;
            }
            try
            {
                _RaisingControlFrameResponses = true;
                if (_State != MediaSourceState.Started)
                {
                    return;
                }
                foreach (var controlFrameResponse in controlFrameResponses)
                {
                    if (controlFrameResponse is FeedbackControlFrame)
                    {
                        var fcf = (FeedbackControlFrame)controlFrameResponse;
                        if (fcf.MediaSourceSynchronizationSource == 0 && OutputSynchronizationSource != -1)
                        {
                            fcf.MediaSourceSynchronizationSource = OutputSynchronizationSource;
                        }
                    }
                }
                var onRaiseControlFrameResponses = this.OnRaiseControlFrameResponses;
                if (onRaiseControlFrameResponses != null)
                {
                    onRaiseControlFrameResponses(controlFrameResponses);
                }
                try
                {
                    // Sends the same array to every given output, with no cloning.
                    foreach (var output in outputs)
                    {
                        output.ProcessControlFrameResponses(controlFrameResponses);
                    }
                }
                finally
                {
                    var onRaisedControlFrameResponses = this.OnRaisedControlFrameResponses;
                    if (onRaisedControlFrameResponses != null)
                    {
                        onRaisedControlFrameResponses(controlFrameResponses);
                    }
                }
            }
            catch (Exception error)
            {
                _log.Error(this.LogContext, $"Media source ({Label}) could not raise control frame responses.", error);
            }
            finally
            {
                _RaisingControlFrameResponses = false;
            }
        }

        #endregion

        #region Outputs

        public TIInput Output
        {
            get => _Outputs.Value;
            // Replaces every current output with the single given one.
            set
            {
                RemoveOutputs();
                AddOutput(value);
            }
        }

        public TIInput[] Outputs
        {
            get => _Outputs.Values;
            set
            {
                RemoveOutputs();
                AddOutputs(value);
            }
        }

        public bool HasOutput(TIInput output)
        {
            foreach(var singleOutput in Outputs)
            {
                if(singleOutput == output)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Null throws, and an incompatible input format throws from ValidateOutput. The hooks and
        /// the disabled re-check run only when the collection's Add returns true.
        /// </summary>
        public void AddOutput(TIInput output)
        {
            if (output == null)
            {
                throw new Exception($"Cannot add null output to {Label}.");
            }
            ValidateOutput(output);
            if (_Outputs.Add(output))
            {
                OutputAdded(output);
                output.OnDisabledChange += OutputDisabledChanged;
                UpdateDisabled();
            }
        }

        public void AddOutputs(TIInput[] outputs)
        {
            if (outputs == null)
            {
                throw new Exception($"Cannot add null outputs to {Label}.");
            }
            foreach (var output in outputs)
            {
                AddOutput(output);
            }
        }

        /// <summary>
        /// Returns false when the collection's Remove reports no removal; in that case no events
        /// are unhooked and Disabled is not re-evaluated.
        /// </summary>
        public bool RemoveOutput(TIInput output)
        {
            if (output == null)
            {
                throw new Exception($"Cannot remove null output from {Label}.");
            }
            if (_Outputs.Remove(output))
            {
                OutputRemoved(output);
                output.OnDisabledChange -= OutputDisabledChanged;
                UpdateDisabled();
                return true;
            }
            return false;
        }

        public void RemoveOutputs(TIInput[] outputs)
        {
            if (outputs == null)
            {
                throw new Exception($"Cannot remove null outputs from {Label}.");
            }
            foreach (var output in outputs)
            {
                RemoveOutput(output);
            }
        }

        public void RemoveOutputs()
        {
            RemoveOutputs(Outputs);
        }

        private void ValidateOutput(TIInput output)
        {
            // Outputs that are Streams, or that have no input format yet, skip the compatibility
            // check.
            if (!(output is Stream) && output.InputFormat != null && !output.InputFormat.IsCompatible(OutputFormat))
            {
                throw new Exception($"Input format [{output.InputFormat}] of output ({output.Label}) is not compatible with output format [{OutputFormat}] of self ({Label}).");
            }
        }

        private void OutputDisabledChanged()
        {
            UpdateDisabled();
        }

        protected virtual void OutputAdded(TIInput output)
        {
        }

        protected virtual void OutputRemoved(TIInput output)
        {
        }

        private TIInput[] _RaiseFrameOutputs;
        private TIInputCollection _Outputs;

        #endregion

        #region SDP

        public Error ProcessSdpMediaDescriptionFromOutput(MediaDescription mediaDescription, bool isOffer, bool isLocalDescription)
        {
            return DoProcessSdpMediaDescription(mediaDescription, isOffer, isLocalDescription);
        }

        protected virtual Error DoProcessSdpMediaDescription(MediaDescription mediaDescription, bool isOffer, bool isLocalDescription)
        {
            return null;
        }

        #endregion

        #region Pipeline

        /// <summary>
        /// Same description without the outputs list. Because PipelineJson includes each output's
        /// PipelineJsonFromInput, this short form is the one used when the description is requested
        /// from an output.
        /// </summary>
        public string PipelineJsonFromOutput => "{ " + PipelineJsonBase + " }";

        public string PipelineJson => "{ " + PipelineJsonBase + ", " + PipelineJsonOutputs + " }";

        private string PipelineJsonBase => PipelineJsonId + ", " + PipelineJsonLabel + ", " + PipelineJsonTag + ", " + PipelineJsonOutput;
        private string PipelineJsonId => "\"id\": " + JsonSerializer.SerializeString(Id);
        private string PipelineJsonLabel => "\"label\": " + JsonSerializer.SerializeString(Label);
        private string PipelineJsonTag => "\"tag\": " + JsonSerializer.SerializeString(Tag);
        private string PipelineJsonOutput => "\"outputFormat\": " + (OutputFormat == null ? "null" : JsonSerializer.SerializeString(OutputFormat.ToString()));

        /// <summary>
        /// Builds a JSON array by hand from each output's own description, joined with ", "; no
        /// outputs gives an empty array.
        /// </summary>
        private string PipelineJsonOutputs
        {
            get
            {
                var outputJsonItems = new List<string>();
                foreach (var output in Outputs)
                {
                    outputJsonItems.Add(output.PipelineJsonFromInput);
                }
                return "\"outputs\": [" + string.Join(", ", outputJsonItems.ToArray()) + "]";
            }
        }

        #endregion

        #region CCM Sequence Number

        public void IncrementCcmSequenceNumber()
        {
        }

        public int GetCcmSequenceNumber()
        {
            return 0;
        }

        #endregion

        #region Track/Source Stats

        /// <summary>
        /// Muted stays true if it was already set, and otherwise becomes true only for a muted
        /// source that is not disabled. Reading Disabled here also re-runs UpdateDisabled.
        /// </summary>
        public void ProcessTrackStatsFromOutput(MediaTrackStats trackStats)
        {
            trackStats.Muted = trackStats.Muted || (!this.Disabled && this.OutputMuted);
            trackStats.Stopped = State == MediaSourceState.Stopped;
            this.DoProcessTrackStatsFromOutput(trackStats);
        }

        protected virtual void DoProcessTrackStatsFromOutput(MediaTrackStats trackStats)
        {
        }

        /// <summary>
        /// Fills the identity, input and format fields before the subclass hook, so
        /// DoProcessSourceStatsFromOutput sees them already set and can override them.
        /// </summary>
        public void ProcessSourceStatsFromOutput(MediaSourceStats sourceStats)
        {
            sourceStats.Id = Id;
            sourceStats.Tag = Tag;
            sourceStats.Label = Label;
            sourceStats.Muted = sourceStats.Muted || (!this.Disabled && this.OutputMuted);
            var input = Input;
            if (input != null)
            {
                sourceStats.InputId = input.Id;
                sourceStats.InputName = input.Name;
            }
            var format = OutputFormat;
            if (format != null)
            {
                sourceStats.OutputFormat = format.Info;
            }
            DoProcessSourceStatsFromOutput(sourceStats);
        }

        protected virtual void DoProcessSourceStatsFromOutput(MediaSourceStats sourceStats)
        {
        }

        #endregion

        #region Styled Bitrates

        public long OutputSynchronizationSource { get => _OutputSynchronizationSource; set => _OutputSynchronizationSource = value; }
        public string OutputRtpStreamId { get => _OutputRtpStreamId; set => _OutputRtpStreamId = value; }
        /// <summary>
        /// Every write re-evaluates Disabled, even when the value is unchanged.
        /// </summary>
        public bool OutputDeactivated { get => _OutputDeactivated; set { _OutputDeactivated = value; UpdateDisabled(); } }
        public virtual bool OverConstrained => OverConstrainedOutput;
        public virtual bool OverConstrainedOutput => OverConstrainedOutputBitrate;
        public virtual bool OverConstrainedBitrate => OverConstrainedOutputBitrate;
        public bool OverConstrainedOutputBitrate => ConstraintUtility.OverConstrained(MinOutputBitrate, MaxOutputBitrate);
        public virtual int MinOutputBitrate { get => _MinOutputBitrate; protected set => _MinOutputBitrate = value; }
        public virtual int MaxOutputBitrate { get => _MaxOutputBitrate; protected set => _MaxOutputBitrate = value; }
        /// <summary>
        /// The stored target is clamped into the current min/max range on every read, so changing
        /// either bound changes the reported target without a new write.
        /// </summary>
        public virtual int TargetOutputBitrate { get => ConstraintUtility.ClampMin(_TargetOutputBitrate, MinOutputBitrate, MaxOutputBitrate); protected set => _TargetOutputBitrate = value; }

        public virtual EncodingInfo MinOutputEncoding
        {
            get
            {
                return new EncodingInfo()
                {
                    SynchronizationSource = OutputSynchronizationSource,
                    Deactivated = OutputDeactivated,
                    Bitrate = MinOutputBitrate
                };
            }
            // Null resets deactivation to false and the bitrate to -1. A non-null value adopts its
            // SSRC only when none is set (below 0), then overwrites both OutputDeactivated and the
            // bitrate.
            protected set
            {
                if (value == null)
                {
                    OutputDeactivated = false;
                    MinOutputBitrate = -1;
                    return;
                }
                if (OutputSynchronizationSource < 0)
                {
                    OutputSynchronizationSource = value.SynchronizationSource;
                }
                OutputDeactivated = value.Deactivated;
                MinOutputBitrate = value.Bitrate;
            }
        }

        public virtual EncodingInfo MaxOutputEncoding
        {
            get
            {
                return new EncodingInfo()
                {
                    SynchronizationSource = OutputSynchronizationSource,
                    Deactivated = OutputDeactivated,
                    Bitrate = MaxOutputBitrate
                };
            }
            protected set
            {
                if (value == null)
                {
                    OutputDeactivated = false;
                    MaxOutputBitrate = -1;
                    return;
                }
                if (OutputSynchronizationSource < 0)
                {
                    OutputSynchronizationSource = value.SynchronizationSource;
                }
                OutputDeactivated = value.Deactivated;
                MaxOutputBitrate = value.Bitrate;
            }
        }

        public virtual EncodingInfo TargetOutputEncoding
        {
            get
            {
                return new EncodingInfo()
                {
                    SynchronizationSource = OutputSynchronizationSource,
                    Deactivated = OutputDeactivated,
                    Bitrate = TargetOutputBitrate
                };
            }
            protected set
            {
                if (value == null)
                {
                    OutputDeactivated = false;
                    TargetOutputBitrate = -1;
                    return;
                }
                if (OutputSynchronizationSource < 0)
                {
                    OutputSynchronizationSource = value.SynchronizationSource;
                }
                OutputDeactivated = value.Deactivated;
                TargetOutputBitrate = value.Bitrate;
            }
        }

        /// <summary>
        /// -1 means no SSRC is assigned; the constructor replaces it with a generated one.
        /// </summary>
        private long _OutputSynchronizationSource = -1;
        private string _OutputRtpStreamId;
        private bool _OutputDeactivated;
        private int _MinOutputBitrate = -1;
        private int _MaxOutputBitrate = -1;
        private int _TargetOutputBitrate = -1;

        #endregion

        #region Shared Sources

        public virtual string Content => null;

        #endregion

        #region System Delay

        public long SystemDelay { get; protected set; }

        /// <summary>
        /// Recurses down the first output whose input format is compatible and adds that output's
        /// delay to this source's own; any other compatible outputs are not considered.
        /// </summary>
        public long GetPipelineSystemDelay(TFormat outputFormat)
        {
            foreach (var output in Outputs)
            {
                var inputFormat = output.InputFormat;
                if (inputFormat != null && inputFormat.IsCompatible(outputFormat))
                {
                    return SystemDelay + output.GetPipelineSystemDelay(outputFormat);
                }
            }
            return SystemDelay;
        }

        #endregion

        #region Muted

        public bool OutputMuted
        {
            get => _OutputMuted;
            // OnMuted or OnUnmuted fires only when the value actually changes.
            set
            {
                if (_OutputMuted != value)
                {
                    _OutputMuted = value;
                    var onMuted = value ? OnMuted : OnUnmuted;
                    if (onMuted != null)
                    {
                        onMuted();
                    }
                }
            }
        }
        private bool _OutputMuted;
        public bool Muted { get => OutputMuted; set => OutputMuted = value; }

        public event Action0 OnMuted;
        public event Action0 OnUnmuted;

        #endregion

        #region Output Synchronizable

        public bool OutputSynchronizable { get; protected set; }

        #endregion

        #region Abstract

        public abstract string Label
        {
            get;
        }

        protected abstract TIInputCollection CreateInputCollection(TIOutput output);

        #endregion

        #region Constructors

        /// <summary>
        /// The output collection is created with this source as its owner, through the subclass's
        /// CreateInputCollection, so that override runs during base construction.
        /// </summary>
        public MediaSource(TFormat outputFormat)
        {
            OutputFormat = outputFormat;
            OutputSynchronizationSource = Utility.GenerateSynchronizationSource();
            _Outputs = CreateInputCollection(this as TIOutput);
        }

        #endregion

        #region Common

        public override string ToString()
        {
            return Label;
        }

        #endregion

        #region State

        public bool IsStarted => State == MediaSourceState.Started;
        public bool IsStopped => State == MediaSourceState.Stopped;
        public bool IsDestroyed => State == MediaSourceState.Destroyed;
        /// <summary>
        /// Under _StateLock, and only when the value changes, it fires OnStateChange and sets
        /// Paused to true in every state other than Started. The lock can be re-entered by a thread
        /// that already holds it, as the Start, Stop and Destroy paths do.
        /// </summary>
        public MediaSourceState State { get => _State; private set { lock (_StateLock) { if (_State != value) { _State = value; this.OnStateChange?.Invoke(this as TSource); Paused = !(value == MediaSourceState.Started); } } } }
        public event Action1<TSource> OnStateChange;

        private MediaSourceState _State = MediaSourceState.New;

        #endregion

        #region Start

        public override Future<object> Start()
        {
            return StartInternal(new Promise<object>());
        }

        /// <summary>
        /// New and Stopped move to Starting; Started resolves at once; the other states reject.
        /// DoStart runs outside the lock, and its outcome sets Started or falls back to Stopped
        /// before the promise settles.
        /// </summary>
        private Future<object> StartInternal(Promise<object> promise)
        {
            lock (_StateLock)
            {
                switch (State)
                {
                    case MediaSourceState.Starting:
                        promise.Reject(new Exception("A media source cannot be started while it is being started on a different thread." ));
                        return promise;
                    case MediaSourceState.Started:
                        promise.Resolve(null);
                        return promise;
                    case MediaSourceState.Stopping:
                        promise.Reject(new Exception("A media source cannot be started while it is being stopped."));
                        return promise;
                    case MediaSourceState.Destroying:
                        promise.Reject(new Exception("A media source cannot be started while it is being destroyed."));
                        return promise;
                    case MediaSourceState.Destroyed:
                        promise.Reject(new Exception("A media source cannot be started while it is destroyed."));
                        return promise;
                    default:
                        State = MediaSourceState.Starting;
                        break;
                }
            }
            _log.Debug(LogContext, $"Media source ({Label}) is being started.");
            DoStart().Then(result =>
            {
                _log.Debug(LogContext, $"Media source ({Label}) has been started.");
                lock (_StateLock)
                {
                    State = MediaSourceState.Started;
                    promise.Resolve(result);
                }
            }, exception =>
            {
                _log.Debug(LogContext, $"Media source ({Label}) could not be started.");
                lock (_StateLock)
                {
                    State = MediaSourceState.Stopped;
                    promise.Reject(exception);
                }
            });
            return promise;
        }

        protected abstract Future<object> DoStart();

        #endregion

        #region Stop

        public override Future<object> Stop()
        {
            return StopInternal(new Promise<object>());
        }

        /// <summary>
        /// New and Stopped resolve at once; only Started moves to Stopping. The caller's thread
        /// then sleeps in 10 ms steps until no raise, control-frame or response call is still in
        /// progress. A failed DoStop returns the state to Started.
        /// </summary>
        private Future<object> StopInternal(Promise<object> promise)
        {
            lock (_StateLock)
            {
                switch (State)
                {
                    case MediaSourceState.New:
                        promise.Resolve(null);
                        return promise;
                    case MediaSourceState.Starting:
                        promise.Reject(new Exception("A media source cannot be stopped while it is being started."));
                        return promise;
                    case MediaSourceState.Stopping:
                        promise.Reject(new Exception("A media source cannot be stopped while it is being stopped on a different thread."));
                        return promise;
                    case MediaSourceState.Stopped:
                        promise.Resolve(null);
                        return promise;
                    case MediaSourceState.Destroying:
                        promise.Reject(new Exception("A media source cannot be stopped while it is being destroyed."));
                        return promise;
                    case MediaSourceState.Destroyed:
                        promise.Reject(new Exception("A media source cannot be stopped while it is destroyed."));
                        return promise;
                    default:
                        State = MediaSourceState.Stopping;
                        break;
                }
            }
            _log.Debug(LogContext, $"Media source ({Label}) is being stopped.");
            while (_RaisingFrame || _ProcessingControlFrames || _RaisingControlFrameResponses)
            {
                ManagedThread.Sleep(10);
            }
            DoStop().Then(result =>
            {
                _log.Debug(LogContext, $"Media source ({Label}) has been stopped.");
                lock (_StateLock)
                {
                    State = MediaSourceState.Stopped;
                    promise.Resolve(result);
                }
            }, exception =>
            {
                _log.Debug(LogContext, $"Media source ({Label}) could not be stopped.");
                lock (_StateLock)
                {
                    State = MediaSourceState.Started;
                    promise.Reject(exception);
                }
            });
            return promise;
        }

        protected abstract Future<object> DoStop();

        #endregion

        #region Destroy

        private object _StateLock = new object();

        /// <summary>
        /// Only New and Stopped can be destroyed; Destroyed returns true, and Started and the
        /// transitional states throw. The state is marked Destroyed before outputs are unhooked. An
        /// exception from DoDestroy or the cleanup restores the previous state and returns false.
        /// </summary>
        public bool Destroy()
        {
            MediaSourceState previousState;

            lock (_StateLock)
            {
                switch (State)
                {
                    case MediaSourceState.Starting:
                        throw new Exception("A media source cannot be destroyed while it is being started.");
                    case MediaSourceState.Started:
                        throw new Exception("A media source cannot be destroyed while it is started. (Stop the media source first.)");
                    case MediaSourceState.Stopping:
                        throw new Exception("A media source cannot be destroyed while it is being stopped.");
                    case MediaSourceState.Destroying:
                        throw new Exception("A media source cannot be destroyed while it is being destroyed on a different thread.");
                    case MediaSourceState.Destroyed:
                        return true;
                    default:
                        previousState = State;
                        State = MediaSourceState.Destroying;
                        break;
                }
            }
            _log.Verbose(LogContext, $"Media source ({Label}) is being destroyed.");
            try
            {
                DoDestroy();
                if (this._outputRateTimer != null)
                {
                    this._outputRateTimer.Destroy();
                    this._outputRateTimer = null;
                }
                lock (_StateLock)
                {
                    State = MediaSourceState.Destroyed;
                }
                foreach (var output in _Outputs.Values)
                {
                    output.OnDisabledChange -= OutputDisabledChanged;
                }
                _Outputs.Destroy();
                _RaiseFrameOutputs = null;
                _log.Verbose(LogContext, $"Media source ({Label}) has been destroyed.");
                return true;
            }
            catch(Exception exception)
            {
                lock (_StateLock)
                {
                    State = previousState;
                }

                _log.Error(LogContext, $"Media source ({Label}) could not be destroyed.", exception);
                return false;
            }
        }

        protected virtual void DoDestroy()
        {
        }

        #endregion
    }
}
