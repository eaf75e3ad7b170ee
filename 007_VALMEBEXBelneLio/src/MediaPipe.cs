/*
 * Implements a generic media pipeline element that acts as both a receiver of frames from upstream
 * inputs and a sender of frames to downstream outputs. Frames enter through ProcessFrame, either
 * on the caller's thread or through a dispatch queue. They pass through the subclass hooks, and
 * RaiseFrame fans them out to outputs that are enabled and format-compatible. Control frames
 * travel upstream through Inputs and control frame responses travel downstream through Outputs;
 * bitrate entries in either kind update the pipe's bitrate limits, pause and deactivation flags.
 * Busy flags and a state lock let Destroy wait for in-flight work before it tears down the timers,
 * the neighbour collections and the queue.
 */
using System;
using System.Collections.Generic;

namespace VALMEBEX.BelneLio
{
	/// <summary>
	/// TPipe is the concrete subclass itself, and it must implement both TIOutput and TIInput. The
	/// (object) casts in Initialize and State rely on this pipe being such a TPipe. Downstream
	/// neighbours are held as TIInput, which is their receiving side, and upstream neighbours are
	/// held as TIOutput, which is their sending side.
	/// </summary>
	public abstract class MediaPipe<TIOutput, TIOutputCollection, TIInput, TIInputCollection, TPipe, TFrame, TBuffer, TBufferCollection, TFormat> : Dynamic, IMediaOutput<TIOutput, TIInput, TFrame, TBuffer, TBufferCollection, TFormat>, IOutput<TIOutput, TIInput, TFrame, TBuffer, TBufferCollection, TFormat>, IElement, IMediaElement, IMediaInput<TIOutput, TIInput, TFrame, TBuffer, TBufferCollection, TFormat>, IInput<TIOutput, TIInput, TFrame, TBuffer, TBufferCollection, TFormat>
		where TIOutput : class, IMediaOutput<TIOutput, TIInput, TFrame, TBuffer, TBufferCollection, TFormat>
		where TIOutputCollection : IMediaOutputCollection<TIOutput, TIInput, TFrame, TBuffer, TBufferCollection, TFormat, TIOutputCollection>
		where TIInput : class, IMediaInput<TIOutput, TIInput, TFrame, TBuffer, TBufferCollection, TFormat>
		where TIInputCollection : IMediaInputCollection<TIOutput, TIInput, TFrame, TBuffer, TBufferCollection, TFormat, TIInputCollection>
		where TPipe : MediaPipe<TIOutput, TIOutputCollection, TIInput, TIInputCollection, TPipe, TFrame, TBuffer, TBufferCollection, TFormat>, TIOutput, TIInput
		where TFrame : MediaFrame<TBuffer, TBufferCollection, TFormat, TFrame>
		where TBuffer : MediaBuffer<TFormat, TBuffer>
		where TBufferCollection : MediaBufferCollection<TBuffer, TBufferCollection, TFormat>
		where TFormat : MediaFormat<TFormat>
	{
		/// <summary>
		/// A static field of a generic class exists once per closed generic type, so each concrete
		/// pipe type gets its own logger instance.
		/// </summary>
		static ILog _log = Log.GetLogger(typeof(MediaSource<,,,,,,,>));

		public abstract string Label { get; }
		/// <summary>
		/// Called once from Initialize with this pipe as owner; the result becomes _Outputs, the
		/// downstream elements that receive raised frames and control frame responses.
		/// </summary>
		protected abstract TIInputCollection CreateInputCollection(TIOutput output);
		/// <summary>
		/// Called once from Initialize with this pipe as owner; the result becomes _Inputs, the
		/// upstream elements that receive control frames.
		/// </summary>
		protected abstract TIOutputCollection CreateOutputCollection(TIInput input);
		/// <summary>
		/// Subclass teardown hook. Destroy calls it only after every busy flag has cleared. A throw
		/// here skips the timer and collection teardown, and Destroy then restores the prior state
		/// and returns false.
		/// </summary>
		protected abstract void DoDestroy();
		/// <summary>
		/// Wraps an incoming buffer for ProcessBuffer. The returned frame is the key later used to
		/// find that buffer's promise, so it must be the same instance that the pipe raises.
		/// </summary>
		protected abstract TFrame CreateFrame(TBuffer buffer);
		/// <summary>
		/// Core per-frame work, called only from ProcessFrameSync. It runs between
		/// DoPreProcessFrame and DoPostProcessFrame and receives the buffer chosen for InputFormat.
		/// In this class, results reach downstream elements only through RaiseFrame.
		/// </summary>
		protected abstract void DoProcessFrame(TFrame frame, TBuffer inputBuffer);

		public LogContext LogContext { get; protected set; }
		/// <summary>
		/// Replaces LogContext with a clone of the given context, or with a new one when null. It
		/// then stamps this pipe's Label and Id onto the result, so log lines from this pipe can be
		/// traced back to it.
		/// </summary>
		public void UpdateLogContext(LogContext context)
		{
			if (context != null)
			{
				this.LogContext = context.Clone();
			}
			else
			{
				this.LogContext = new LogContext();
			}

			this.LogContext.Label = this.Label;
			this.LogContext.MediaPipeId = this.Id;
		}

		/// <summary>
		/// Diagnostic timers are created lazily on first use and released in Destroy. A null value
		/// means the timer was either not yet created or is disallowed by the Allow properties.
		/// </summary>
		Diagnostics.RateTimer _inputRateTimer;
		Diagnostics.DurationTimer _durationTimer;
		Diagnostics.RateTimer _outputRateTimer;

		/// <summary>
		/// Creates the timer on the first call when both switches allow it. The timer name embeds
		/// the input format as it is at that moment, or "null" if none is set yet, and that name is
		/// not updated later. Returns null when the timer is disallowed.
		/// </summary>
		Diagnostics.RateTimer LazyGetInputRateTimer()
		{
			if (_inputRateTimer == null && AllowDiagnosticTimer && AllowInputRateTimer)
			{
				var inputFormat = InputFormat;
				_inputRateTimer = Diagnostics.Timers.GetRateTimer($"{Label} Input Rate ({(inputFormat != null ? inputFormat.Name : "null")})");
			}
			return _inputRateTimer;
		}

		Diagnostics.DurationTimer LazyGetDurationTimer()
		{
			// Same lazy pattern as the input rate timer. The name records both formats at creation
			// time. The sample started in ProcessFrameSync is ended in RaiseFrame.
			if (_durationTimer == null && AllowDiagnosticTimer && AllowDurationTimer)
			{
				var inputFormat = InputFormat;
				var outputFormat = OutputFormat;
				_durationTimer = Diagnostics.Timers.GetDurationTimer($"{Label} Duration ({(inputFormat != null ? inputFormat.Name : "null")} -> {(outputFormat != null ? outputFormat.Name : "null")})");
			}
			return _durationTimer;
		}

		Diagnostics.RateTimer LazyGetOutputRateTimer()
		{
			// Same lazy pattern as the other timers, named after the output format at creation
			// time; RaiseFrame ticks it once per raised frame.
			if (_outputRateTimer == null && AllowDiagnosticTimer && AllowOutputRateTimer)
			{
				var outputFormat = OutputFormat;
				_outputRateTimer = Diagnostics.Timers.GetRateTimer($"{Label} Output Rate ({(outputFormat != null ? outputFormat.Name : "null")})");
			}
			return _outputRateTimer;
		}

		/// <summary>
		/// Master switch, checked together with each per-timer switch. Overriding it to return
		/// false leaves all three timers null, which skips every AddTick and sample call.
		/// </summary>
		protected virtual bool AllowDiagnosticTimer
		{
			get
			{
				return true;
			}
		}

		protected virtual bool AllowInputRateTimer
		{
			get
			{
				return true;
			}
		}

		protected virtual bool AllowDurationTimer
		{
			get
			{
				return true;
			}
		}

		protected virtual bool AllowOutputRateTimer
		{
			get
			{
				return true;
			}
		}

		/// <summary>
		/// Set to Synchronous in Initialize, directly on the field, so no dispatch queue is created
		/// by default.
		/// </summary>
		ProcessFramePolicy _processPolicy;
		IDispatchQueue<TFrame> _dispatchQueue;
		public ProcessFramePolicy ProcessFramePolicy
		{
			get
			{
				return _processPolicy;
			}
			set
			{
				// The queue is created only the first time the policy becomes Asynchronous. It is
				// kept if the policy later returns to Synchronous, because ProcessFrame checks the
				// policy and not the queue.
				if (value == ProcessFramePolicy.Asynchronous && _dispatchQueue == null)
				{
					// Queue worker: runs the same synchronous path on the dispatch thread. A frame
					// that was not processed fails its ProcessBuffer promise, but only if
					// ProcessBuffer has ever created the promise list.
					_dispatchQueue = new DispatchQueue<TFrame>(frame => {
						try
						{
							if (!ProcessFrameSync(frame) && _ProcessBufferPromises != null)
							{
								ProcessBufferPromise(frame, null, new Exception("Frame could not be processed."));
							}
						}
						finally
						{
							// dispose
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
		/// Generated once per instance. It becomes the default SourceId of buffers this pipe
		/// touches, and it is the MediaPipeId in its log context.
		/// </summary>
		string _Id = Utility.GenerateId();
		public string Id
		{
			get
			{
				return _Id;
			}
		}

		public string ExternalId { get; set; }

		/// <summary>
		/// Records only the application's choice, made through the Deactivated setter.
		/// UpdateMaxOutputBitrate reads it to decide whether a nonzero bitrate may reactivate the
		/// pipe.
		/// </summary>
		volatile bool _ExternalDeactivated;
		public bool DeactivatedByApplication
		{
			get
			{
				return _ExternalDeactivated;
			}
		}

		/// <summary>
		/// Set by UpdateMaxOutputBitrate when CanPauseBitrate is true: a bitrate of 0 sets it and
		/// any other value clears it.
		/// </summary>
		volatile bool _InternalDeactivated;
		public bool DeactivatedByServer
		{
			get
			{
				return _InternalDeactivated;
			}
		}

		/// <summary>
		/// Reads true only when both directions are deactivated. Setting it records the
		/// application's choice and applies it to both directions, and each direction setter
		/// recomputes Disabled. On a change from deactivated to active, a bitrate request built
		/// from MaxOutputBitrate and OutputSynchronizationSource is sent upstream through Inputs.
		/// </summary>
		public bool Deactivated
		{
			get
			{
				return InputDeactivated && OutputDeactivated;
			}
			set
			{
				var priorDeactivated = Deactivated;

				_ExternalDeactivated = value;
				InputDeactivated = value;
				OutputDeactivated = value;

				if (priorDeactivated && !value)
				{
					RaiseControlFrame(TmmbrControlFrame.Normalized(MaxOutputBitrate, OutputSynchronizationSource, OutputSynchronizationSource));
				}
			}
		}

		/// <summary>
		/// Subclasses opt in. While this is false, a bitrate of 0 neither deactivates the pipe nor
		/// clears a server deactivation.
		/// </summary>
		protected virtual bool CanPauseBitrate
		{
			get
			{
				return false;
			}
		}

		/// <summary>
		/// Subclasses opt in. While this is false, bitrate values leave the local and remote limits
		/// and MaxOutputBitrate unchanged.
		/// </summary>
		protected virtual bool CanChangeBitrate
		{
			get
			{
				return false;
			}
		}

		/// <summary>
		/// A value of -1 means no limit from that side. Requests from sender 0 or from our own
		/// output source fill the local slot, and requests from any other sender fill the remote
		/// slot. The effective MaxOutputBitrate is ConstraintUtility.Min of the two.
		/// </summary>
		int _LocalMaxOutputBitrate = -1;
		int _RemoteMaxOutputBitrate = -1;
		/// <summary>
		/// Applies a bitrate value from a control frame. With CanPauseBitrate, 0 marks the pipe
		/// server-deactivated and forces both directions off. A nonzero value clears the server
		/// flag, and it turns the directions back on only if the application has not deactivated
		/// the pipe. A nonzero value with CanChangeBitrate is raised to at least MinOutputBitrate
		/// unless it is -1, stored in its slot, and combined into MaxOutputBitrate. Returns the
		/// disabled state computed before the bitrate change.
		/// </summary>
		bool UpdateMaxOutputBitrate(int maxOutputBitrate, long senderSynchronizationSource)
		{
			// Captured before any change, so that a notification is sent back only when the
			// activation state did not change during this call.
			var deactivated = Deactivated;

			if (CanPauseBitrate)
			{
				_InternalDeactivated = maxOutputBitrate == 0;
				if (_InternalDeactivated || !_ExternalDeactivated) {
					_InputDeactivated = _InternalDeactivated;
					_OutputDeactivated = _InternalDeactivated;
				}
			}

			// Recomputed after the direction fields are written directly, since writing the fields
			// bypasses the setters. This can fire OnDisabledChange. It runs before
			// MaxOutputBitrate changes, so OutputCanProcessFrame still sees the old limit.
			var disabled = UpdateDisabled();
			if (maxOutputBitrate != 0 && CanChangeBitrate)
			{
				if (maxOutputBitrate != -1)
				{
					maxOutputBitrate = ConstraintUtility.Max(maxOutputBitrate, MinOutputBitrate);
				}

				// ProcessControlFrameResponses passes sender 0 for notifications that arrive from
				// upstream. Those, and requests that name our own output source, count as local.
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

				// Only requests from a named sender get a notification back. The pipe must have
				// been active both before and after this call, and not disabled. The notification
				// carries the new MaxOutputBitrate downstream through Outputs.
				if (senderSynchronizationSource != 0)
				{
					if (!deactivated && deactivated == Deactivated)
					{
						if (!disabled)
						{
							RaiseControlFrameResponse(TmmbnControlFrame.Normalized(MaxOutputBitrate, OutputSynchronizationSource));
						}
					}
				}
			}
			return disabled;
		}

		/// <summary>
		/// Last published disabled state. It starts at true, so the first computation that finds a
		/// usable output raises OnDisabledChange.
		/// </summary>
		bool _Disabled = true;
		/// <summary>
		/// Reading this is not passive: it recomputes the state and may fire the disabled-change
		/// events.
		/// </summary>
		public virtual bool Disabled
		{
			get
			{
				return UpdateDisabled();
			}
		}

		/// <summary>
		/// The pipe counts as enabled only when neither direction is deactivated and at least one
		/// of two things holds: the output format is injected, or an output passes
		/// OutputCanProcessFrame. With no outputs and a non-injected format, the pipe is disabled.
		/// Change events fire only when the result differs from _Disabled.
		/// </summary>
		bool UpdateDisabled()
		{
			var disabled = true;
			if (!InputDeactivated && !OutputDeactivated)
			{
				if (OutputFormat.IsInjected) {
					disabled = false;
				}
				else
				{
					var outputs = this.Outputs;
					foreach (var output in outputs)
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
		/// Rejects a downstream element in any of these cases: it is disabled, it has no input
		/// format, its input format is incompatible, or its bitrate range cannot meet ours. A value
		/// of -1 on either side skips that bitrate test. Example: an output MinInputBitrate of
		/// 500000 against our MaxOutputBitrate of 300000 fails because 500000 &gt; 300000. If our
		/// max is -1, the same output passes.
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
			var minInputBitrateOfOutput = output.MinInputBitrate;
			if (minInputBitrateOfOutput != -1 && maxOutputBitrate != -1 && minInputBitrateOfOutput > maxOutputBitrate)
			{
				return false;
			}

			var minOutputBitrate = MinOutputBitrate;
			var maxInputBitrateOfOutput = output.MaxInputBitrate;
			// Example: an output MaxInputBitrate of 100000 against our MinOutputBitrate of 200000
			// fails because 100000 < 200000.
			if (maxInputBitrateOfOutput != -1 && minOutputBitrate != -1 && maxInputBitrateOfOutput < minOutputBitrate)
			{
				return false;
			}
			return true;
		}

		/// <summary>
		/// Parameterless handlers run before handlers that receive this pipe as the caller. Each
		/// delegate is copied to a local first, so an unsubscribe on another thread cannot null it
		/// between the check and the call.
		/// </summary>
		protected void RaiseDisabledChange()
		{
			var onDisabledChange = OnDisabledChange;
			if (onDisabledChange != null)
			{
				onDisabledChange.Invoke();
			}
			var onDisabledChangeWithCaller = OnDisabledChangeWithCaller;
			if (onDisabledChangeWithCaller != null)
			{
				onDisabledChangeWithCaller.Invoke(this);
			}
		}

		bool _Paused = false;
		public bool Paused
		{
			get
			{
				return _Paused;
			}
			// Changed by bitrate notifications in ProcessControlFrameResponses and cleared by each
			// frame that reaches the processing stage. OnPausedChange fires only on an actual
			// change.
			private set
			{
				if (_Paused != value)
				{
					_Paused = value;
					var onPausedChange = OnPausedChange;
					if (onPausedChange != null)
					{
						onPausedChange.Invoke();
					}
				}
			}
		}

		public bool Persistent { get; set; }

		/// <summary>
		/// Alias for OutputSynchronizationSource, so reading it goes through that property's
		/// fallback to the input source.
		/// </summary>
		public long SynchronizationSource
		{
			get
			{
				return this.OutputSynchronizationSource;
			}
			set
			{
				this.OutputSynchronizationSource = value;
			}
		}

		/// <summary>
		/// Hooks fire in a fixed order around each stage. Process* fires before a stage, Processed*
		/// fires in a finally block after it, Raise* fires before handing off to neighbours, and
		/// Raised* fires after. A handler can set frame.Discard in OnProcessFrame or OnRaiseFrame
		/// to stop the frame at that point.
		/// </summary>
		public event Action1<TFrame> OnProcessFrame;
		internal event Action2<object, TFrame> OnProcessFrameWithCaller;
		public event Action1<TFrame> OnProcessedFrame;
		public event Action1<TFrame> OnRaiseFrame;
		public event Action1<TFrame> OnRaisedFrame;
		public event Action1<MediaControlFrame[]> OnProcessControlFrames;
		public event Action1<MediaControlFrame[]> OnProcessedControlFrames;
		public event Action1<MediaControlFrame[]> OnRaiseControlFrames;
		public event Action1<MediaControlFrame[]> OnRaisedControlFrames;
		public event Action1<MediaControlFrame[]> OnProcessControlFrameResponses;
		public event Action1<MediaControlFrame[]> OnProcessedControlFrameResponses;
		public event Action1<MediaControlFrame[]> OnRaiseControlFrameResponses;
		public event Action1<MediaControlFrame[]> OnRaisedControlFrameResponses;
		public event Action0 OnDisabledChange;
		public event Action1<object> OnDisabledChangeWithCaller;
		public event Action0 OnPausedChange;
		/// <summary>
		/// Raised from ProcessFrameSync after logging, when any step including the subclass hooks
		/// throws; ProcessFrameSync then returns false for that frame.
		/// </summary>
		public event Action2<TFrame, Exception> OnProcessFrameException;

		/// <summary>
		/// Output-only constructor. The input format starts unset and is later taken from the first
		/// input added, the first buffer processed or the first frame processed.
		/// </summary>
		public MediaPipe(TFormat outputFormat)
		{
			Initialize(default(TFormat), outputFormat);
		}

		/// <summary>
		/// A null context leaves LogContext unset until UpdateLogContext is called.
		/// </summary>
		internal MediaPipe(TFormat outputFormat, LogContext logContext)
		{
			if (logContext != null)
			{
				UpdateLogContext(logContext);
			}
			Initialize(default(TFormat), outputFormat);
		}

		public MediaPipe(TFormat inputFormat, TFormat outputFormat)
		{
			Initialize(inputFormat, outputFormat);
		}

		public MediaPipe(TFormat inputFormat, TFormat outputFormat, LogContext logContext)
		{
			if (logContext != null)
			{
				UpdateLogContext(logContext);
			}
			Initialize(inputFormat, outputFormat);
		}

		/// <summary>
		/// Creates both neighbour collections with this pipe as their owner. The policy is written
		/// to the field, bypassing the setter, so no dispatch queue exists until the policy is set
		/// to Asynchronous.
		/// </summary>
		void Initialize(TFormat inputFormat, TFormat outputFormat)
		{
			_processPolicy = ProcessFramePolicy.Synchronous;
			this.InputFormat = inputFormat;
			this.OutputFormat = outputFormat;

			_Outputs = CreateInputCollection((TIOutput)(object)this);
			_Inputs = CreateOutputCollection((TIInput)(object)this);
		}

		/// <summary>
		/// Frames and control frames move only while the state is Initialized. The setter takes
		/// _StateLock and fires OnStateChange while holding it, so handlers run under the lock.
		/// Destroy sets the state while it already holds the lock, which works because Monitor
		/// locks are re-entrant on the same thread.
		/// </summary>
		MediaPipeState _State = MediaPipeState.Initialized;
		public MediaPipeState State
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
						if (onStateChange != null)
						{
							onStateChange.Invoke((TPipe)(object)this);
						}
					}
				}
			}
		}
		object _StateLock = new object();

		public event Action1<TPipe> OnStateChange;

		/// <summary>
		/// A call after teardown has completed returns true, and a call during another thread's
		/// teardown throws. Moving to Destroying under the lock makes every processing and raising
		/// method refuse new work. Destroy then polls every 10 ms until all six busy flags clear.
		/// After that it runs subclass cleanup, timer release, the Destroyed state and neighbour
		/// teardown, in that order. On any exception the prior state is restored and false is
		/// returned.
		/// </summary>
		public bool Destroy()
		{
			MediaPipeState priorState;
			lock (_StateLock)
			{
				if (State == MediaPipeState.Destroying)
				{
					throw new Exception("A media pipe cannot be destroyed while it is being destroyed on a different thread.");
				}
				else if (State == MediaPipeState.Destroyed)
				{
					return true;
				}

				priorState = State;
				State = MediaPipeState.Destroying;
			}
			_log.Verbose(LogContext, string.Format("Media pipe ({0}) is being destroyed.", Label));

			while (_ProcessingFrame || _ProcessingControlFrames || _ProcessingControlFrameResponses || _RaisingFrame || _RaisingControlFrames || _RaisingControlFrameResponses) ManagedThread.Sleep(10);

			try
			{
				// A throw here skips every later step, timer release included, and lands in the
				// catch below.
				DoDestroy();

				if (_outputRateTimer != null)
				{
					_outputRateTimer.Destroy();
					_outputRateTimer = null;
				}

				if (_durationTimer != null)
				{
					_durationTimer.Destroy();
					_durationTimer = null;
				}

				if (_inputRateTimer != null)
				{
					_inputRateTimer.Destroy();
					_inputRateTimer = null;
				}

				lock (_StateLock)
				{
					State = MediaPipeState.Destroyed;
				}

				// Inputs are destroyed first. Each output is unsubscribed from
				// OutputDisabledChanged before its collection is destroyed, so later disabled
				// changes downstream no longer reach this pipe. A new delegate with the same
				// target and method compares equal, which is why the unsubscribe works.
				_Inputs.Destroy();

				var outputs = _Outputs.Values;
				foreach (var output in outputs)
				{
					output.OnDisabledChange -= new Action0(OutputDisabledChanged);
				}

				_Outputs.Destroy();

				// Drops the reused fan-out array; GetRaiseFrameOutputs would build a new one if it
				// were called again.
				_RaiseFrameOutputs = null;

				// The queue exists only if the policy was ever set to Asynchronous.
				if (_dispatchQueue != null)
				{
					_dispatchQueue.Destroy();
					_dispatchQueue = null;
				}
				_log.Verbose(LogContext, string.Format("Media pipe ({0}) has been destroyed.", Label));
				return true;
			}
			catch (Exception ex)
			{
				lock (_StateLock)
				{
					State = priorState;
				}
				_log.Error(LogContext, string.Format("Media pipe ({0}) could not be destroyed.", Label), ex);
				return false;
			}
		}

		/// <summary>
		/// Pending ProcessBuffer calls in submission order, each paired with the frame created for
		/// it. The list stays null until the first ProcessBuffer call, which also installs the
		/// OnRaiseFrame handler that settles the promises.
		/// </summary>
		LinkedList<Pair<TFrame, Promise<TBuffer>>> _ProcessBufferPromises;
		object _ProcessBufferPromisesLock = new object();
		/// <summary>
		/// Promise-based entry point. It validates the buffer, wraps it with CreateFrame, records
		/// the frame and promise pair, and pushes the frame through ProcessFrame. The promise
		/// resolves once the pipe raises the frame, with that frame's last buffer after Keep is
		/// called on it. It rejects on a validation error, a false return, or an exception.
		/// Failures are reported through the returned promise and are not thrown to the caller.
		/// </summary>
		public Future<TBuffer> ProcessBuffer(TBuffer buffer)
		{
			var processBufferPromise = new Promise<TBuffer>();
			try
			{
				if (buffer == null)
				{
					throw new Exception("Cannot process null buffer.");
				}
				else if (buffer.Format == null)
				{
					throw new Exception("Cannot process buffer with null format.");
				}

				// First call only: adopts the buffer's format as InputFormat when none is set,
				// then subscribes to OnRaiseFrame.
				if (_ProcessBufferPromises == null)
				{
					if (InputFormat == null)
					{
						InputFormat = buffer.Format;
					}
					_ProcessBufferPromises = new LinkedList<Pair<TFrame, Promise<TBuffer>>>();
					OnRaiseFrame += (raisedFrame) => {
						// Each raised frame settles its tracked promise through
						// ProcessBufferPromise. Keep is called on the last buffer before it is
						// handed to the promise.
						ProcessBufferPromise(raisedFrame, raisedFrame.LastBuffer.Keep(), null);
					};
				}

				// Once InputFormat is fixed, for example by the first buffer, a later buffer in an
				// incompatible format is rejected here, before any frame or promise entry is
				// created.
				if (!buffer.Format.IsCompatible(InputFormat))
				{
					throw new Exception(string.Format("Buffer input format '{0}' is not compatible with input format '{1}'.", buffer.Format.FullName, InputFormat.FullName));
				}

				var frame = CreateFrame(buffer);

				lock (_ProcessBufferPromisesLock)
				{
					// Added before processing starts, because synchronous processing can raise the
					// frame and look up this entry before ProcessFrame returns.
					_ProcessBufferPromises.AddLast(new Pair<TFrame, Promise<TBuffer>>(frame, processBufferPromise));
				}

				try
				{
					// In Asynchronous mode this returns true as soon as the frame is queued; a
					// later failure is reported by the queue worker instead.
					if (!ProcessFrame(frame))
					{
						ProcessBufferPromise(frame, null, new Exception("Frame could not be processed."));
					}
				}
				catch (Exception ex)
				{
					ProcessBufferPromise(frame, null, ex);
				}
			}
			catch (Exception ex)
			{
				processBufferPromise.Reject(ex);
			}
			return processBufferPromise;
		}

		/// <summary>
		/// Settles the promise paired with frame and removes it. When buffer is non-null, which
		/// means a frame was raised, every other pending entry is also removed and rejected as
		/// discarded. Example: with A, B and C pending and B raised, B resolves while A and C
		/// reject. A failure call for B removes and rejects only B. If the raised frame is not
		/// tracked at all, every pending promise is rejected.
		/// </summary>
		void ProcessBufferPromise(TFrame frame, TBuffer buffer, Exception ex)
		{
			Promise<TBuffer> processBufferPromise = null;
			List<Promise<TBuffer>> processBufferDiscardPromises = null;
			lock (_ProcessBufferPromisesLock)
			{
				var processFrameBufferPromiseNode = _ProcessBufferPromises.First;
				while (processFrameBufferPromiseNode != null)
				{
					var frameValue = processFrameBufferPromiseNode.Value.Item1;
					var bufferPromise = processFrameBufferPromiseNode.Value.Item2;
					var processFrameBufferPromiseNodeNext = processFrameBufferPromiseNode.Next;
					if (frameValue == frame)
					{
						processBufferPromise = bufferPromise;
						_ProcessBufferPromises.RemoveNode(processFrameBufferPromiseNode);
					}
					else if (buffer != null)
					{
						if (processBufferDiscardPromises == null)
						{
							processBufferDiscardPromises = new List<Promise<TBuffer>>();
						}
						processBufferDiscardPromises.Add(bufferPromise);
						_ProcessBufferPromises.RemoveNode(processFrameBufferPromiseNode);
					}
					processFrameBufferPromiseNode = processFrameBufferPromiseNodeNext;
				}
			}
			// Settling happens after the lock is released, so promise callbacks do not run while
			// the list is locked.
			if (processBufferDiscardPromises != null)
			{
				foreach (var bufferPromise in processBufferDiscardPromises)
				{
					bufferPromise.Reject(new Exception("Buffer was discarded."));
				}
			}
			if (processBufferPromise != null)
			{
				if (buffer != null)
				{
					processBufferPromise.Resolve(buffer);
				}
				else
				{
					processBufferPromise.Reject(ex);
				}
			}
		}

		/// <summary>
		/// When true, ProcessFrameSync leaves the frame's synchronization source and stream id as
		/// they are, instead of stamping the input values onto it.
		/// </summary>
		protected virtual bool IsMixer
		{
			get
			{
				return false;
			}
		}

		/// <summary>
		/// Busy flags like this one are set around each stage and polled by Destroy. Volatile makes
		/// a write on a worker thread visible to Destroy's polling thread.
		/// </summary>
		volatile bool _ProcessingFrame = false;
		/// <summary>
		/// Dispatches by policy. Synchronous processes the frame on the caller's thread and returns
		/// the real result. Asynchronous keeps every buffer, queues the frame and returns true at
		/// once. Any other policy value returns false without touching the frame.
		/// </summary>
		public virtual bool ProcessFrame(TFrame frame)
		{
			if (ProcessFramePolicy == ProcessFramePolicy.Synchronous)
			{
				return ProcessFrameSync(frame);
			}
			else if (ProcessFramePolicy == ProcessFramePolicy.Asynchronous)
			{
				// Each Keep here is matched by a Free in the queue worker.
				foreach (var buffer in frame.Buffers)
				{
					buffer.Keep();
				}
				_dispatchQueue.Enqueue(frame);
				return true;
			}
			return false;
		}

		/// <summary>
		/// Adopts the format of the frame's last buffer when no input format is set yet; returns
		/// whether it did so.
		/// </summary>
		protected bool TrySetInputFormat(TFrame frame)
		{
			if (InputFormat == null)
			{
				InputFormat = frame.LastBuffer.Format;
				return true;
			}
			return false;
		}

		/// <summary>
		/// Returns false when the pipe is not Initialized, input is deactivated, a handler
		/// discarded the frame, or an exception was caught. A frame with no buffer for InputFormat
		/// is skipped but still returns true. State and deactivation are checked again after the
		/// busy flag is set. Destroy changes the state first and then waits on the flag, so either
		/// this check sees Destroying or Destroy sees the flag.
		/// </summary>
		bool ProcessFrameSync(TFrame frame)
		{
			// Runs before the state check, so even a frame that is rejected below can still fix
			// InputFormat.
			TrySetInputFormat(frame);

			if (_State == MediaPipeState.Initialized && !InputDeactivated)
			{
				_ProcessingFrame = true;
				try
				{
					if (_State == MediaPipeState.Initialized && !InputDeactivated)
					{
						// Only the buffer chosen for InputFormat is processed; a null result skips
						// the frame without an error.
						var buffer = frame.GetBuffer(InputFormat);
						if (buffer != null)
						{
							// A buffer keeps the id of the first pipe that stamped it; later pipes
							// leave the id unchanged.
							if (string.IsNullOrEmpty(buffer.SourceId))
							{
								buffer.SourceId = this.Id;
							}
							if (InputMuted)
							{
								buffer.Mute();
							}

							// A value of -1 means no input source is known, so the frame keeps its
							// own value.
							if (InputSynchronizationSource != -1 && !IsMixer)
							{
								frame.SynchronizationSource = InputSynchronizationSource;
							}
							if (InputRtpStreamId != null && !IsMixer)
							{
								frame.RtpStreamId = InputRtpStreamId;
							}

							// Any frame that reaches this point clears a pause set by a
							// zero-bitrate notification.
							Paused = false;

							var onProcessFrame = OnProcessFrame;
							if (onProcessFrame != null)
							{
								onProcessFrame.Invoke(frame);
							}

							var onProcessFrameWithCaller = OnProcessFrameWithCaller;
							if (onProcessFrameWithCaller != null)
							{
								onProcessFrameWithCaller.Invoke(this, frame);
							}

							if (frame.Discard)
							{
								return false;
							}

							var inputRateTimer = LazyGetInputRateTimer();
							if (inputRateTimer != null)
							{
								inputRateTimer.AddTick();
							}
							var durationTimer = LazyGetDurationTimer();
							if (durationTimer != null)
							{
								// The sample started here is ended in RaiseFrame for the same
								// frame object, so it measures the time from processing to
								// raising.
								frame.DurationSample = durationTimer.BeginSample();
							}

							// OnProcessedFrame still runs if a hook throws; the exception then
							// goes on to the outer catch and its OnProcessFrameException.
							try
							{
								DoPreProcessFrame(frame, buffer);
								DoProcessFrame(frame, buffer);
								DoPostProcessFrame(frame, buffer);
							}
							finally
							{
								var onProcessedFrame = OnProcessedFrame;
								if (onProcessedFrame != null)
								{
									onProcessedFrame.Invoke(frame);
								}
							}
						}
					}
					// Also reached when no buffer matched InputFormat or the state changed after
					// the first check.
					return true;
				}
				catch (Exception ex)
				{
					_log.Error(LogContext, string.Format("Media pipe ({0}) could not process frame.", Label), ex);

					var onProcessFrameException = OnProcessFrameException;
					if (onProcessFrameException != null)
					{
						onProcessFrameException.Invoke(frame, ex);
					}
				}
				finally
				{
					_ProcessingFrame = false;
				}
			}
			return false;
		}

		protected virtual void DoPreProcessFrame(TFrame frame, TBuffer inputBuffer)
		{
		}

		protected virtual void DoPostProcessFrame(TFrame frame, TBuffer inputBuffer)
		{
		}

		/// <summary>
		/// Timestamps of the first raised frame whose input and output clock rates differ. They
		/// stay fixed for the pipe's lifetime and anchor every later UpdateTimestamp call.
		/// </summary>
		long _BaseTimestamp = -1;
		long _BaseRtpTimestamp = -1;

		volatile bool _RaisingFrame = false;
		/// <summary>
		/// Called by subclasses to send a processed frame downstream. Before the state check it
		/// fills a missing OutputFormat from the frame, ends the duration sample and ticks the
		/// output rate, so these happen even for frames that are then dropped. While the pipe is
		/// Initialized with output active, it stamps source id, mute, synchronization source and
		/// stream id. It then rescales timestamps, lets OnRaiseFrame discard the frame, and
		/// delivers it. Exceptions are logged and not thrown.
		/// </summary>
		protected virtual void RaiseFrame(TFrame frame)
		{
			if (OutputFormat == null)
			{
				var lastBuffer = frame.LastBuffer;
				if (lastBuffer != null)
				{
					OutputFormat = lastBuffer.Format;
				}
			}

			var durationTimer = LazyGetDurationTimer();
			if (durationTimer != null && frame.DurationSample != null)
			{
				durationTimer.EndSample(frame.DurationSample);
				frame.DurationSample = null;
			}

			var outputRateTimer = LazyGetOutputRateTimer();
			if (outputRateTimer != null)
			{
				outputRateTimer.AddTick();
			}

			if (_State == MediaPipeState.Initialized && !OutputDeactivated)
			{
				_RaisingFrame = true;
				try
				{
					if (_State == MediaPipeState.Initialized && !OutputDeactivated)
					{
						var lastBuffer = frame.LastBuffer;
						if (lastBuffer != null)
						{
							if (string.IsNullOrEmpty(lastBuffer.SourceId))
							{
								lastBuffer.SourceId = this.Id;
							}
							if (OutputMuted)
							{
								lastBuffer.Mute();
							}
						}
						if (OutputSynchronizationSource != -1)
						{
							frame.SynchronizationSource = OutputSynchronizationSource;
						}
						if (OutputRtpStreamId != null)
						{
							frame.RtpStreamId = OutputRtpStreamId;
						}

						// Example: an input rate of 48000 and an output rate of 16000 differ, so
						// UpdateTimestamp receives the base timestamps and both rates. Equal rates
						// leave the frame's timestamps untouched.
						var inputClockRate = InputFormat.ClockRate;
						var outputClockRate = OutputFormat.ClockRate;
						if (inputClockRate != outputClockRate)
						{
							if (_BaseTimestamp == -1)
							{
								_BaseTimestamp = frame.Timestamp;
							}
							if (_BaseRtpTimestamp == -1)
							{
								_BaseRtpTimestamp = frame.RtpTimestamp;
							}
							frame.UpdateTimestamp(_BaseTimestamp, _BaseRtpTimestamp, inputClockRate, outputClockRate);
						}

						var onRaiseFrame = OnRaiseFrame;
						if (onRaiseFrame != null)
						{
							onRaiseFrame.Invoke(frame);
						}

						if (frame.Discard)
						{
							return;
						}

						try
						{
							// The returned array is reused between calls and has entries nulled
							// below. GetRaiseFrameOutputs overwrites it on each call, which brings
							// back the outputs removed last time.
							var outputs = GetRaiseFrameOutputs();
							if (outputs != null)
							{
								var multiFrame = frame;
								var multiCount = outputs.Length;
								// First pass: counts the eligible outputs and nulls out any that
								// is disabled or, unless the output format is injected,
								// incompatible with OutputFormat.
								for (int i = 0; i < outputs.Length; i++)
								{
									var output = outputs[i];
									if (output == null)
									{
										multiCount--;
									}
									else if (output.Disabled || (!OutputFormat.IsInjected && !OutputFormat.IsCompatible(output.InputFormat)))
									{
										outputs[i] = null;
										multiCount--;
									}
								}

								// Example: three outputs with one disabled give multiCount 2, so
								// each of the two receives its own Clone and neither shares the
								// original. With exactly one eligible output, that output receives
								// the original frame without a copy.
								if (multiCount > 1)
								{
									for (int i = 0; i < outputs.Length; i++)
									{
										var output = outputs[i];
										// HasOutput checks membership again, because an output may
										// have been removed after the array was filled.
										if (output != null && HasOutput(output))
										{
											output.ProcessFrame(multiFrame.Clone());
										}
									}
								}
								else if (multiCount == 1)
								{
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
									if (outputs.Length == 0)
									{
										_log.Verbose(LogContext, "Discarding frame. No outputs.");
									}
									else
									{
										_log.Verbose(LogContext, "Discarding frame. All outputs disabled.");
									}
								}
							}
						}
						finally
						{
							var onRaisedFrame = OnRaisedFrame;
							if (onRaisedFrame != null)
							{
								onRaisedFrame.Invoke(frame);
							}
						}
					}
				}
				catch (Exception ex)
				{
					_log.Error(LogContext, string.Format("Media pipe ({0}) could not raise frame.", Label), ex);
				}
				finally
				{
					_RaisingFrame = false;
				}
			}
		}

		/// <summary>
		/// Returns a scratch array of the current outputs, or null when there are none. A fresh
		/// array is taken from _Outputs when none exists or the count has changed. Otherwise the
		/// existing array is overwritten in place, which restores entries that RaiseFrame nulled on
		/// the previous call.
		/// </summary>
		TIInput[] _RaiseFrameOutputs;
		TIInput[] GetRaiseFrameOutputs()
		{
			var outputs = Outputs;
			if (outputs.Length == 0)
			{
				return null;
			}
			if (_RaiseFrameOutputs == null || _RaiseFrameOutputs.Length != outputs.Length)
			{
				var result = _Outputs.ToArray();
				outputs = result;
				_RaiseFrameOutputs = result;
				if (outputs.Length == 0)
				{
					return null;
				}
			}
			else
			{
				for (int i = 0; i < outputs.Length; i++)
				{
					_RaiseFrameOutputs[i] = outputs[i];
				}
			}
			return _RaiseFrameOutputs;
		}

		/// <summary>
		/// Control frames travel upstream; these overloads default to every current input.
		/// </summary>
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
			RaiseControlFrames(controlFrames, Inputs);
		}

		volatile bool _RaisingControlFrames = false;
		/// <summary>
		/// Fills a missing media source on feedback frames with InputSynchronizationSource. Here 0
		/// means the field is unset, and -1 means no source is known, in which case nothing is
		/// filled. The whole batch then goes to each given input in order. An exception from one
		/// input stops delivery to the rest and is logged, while OnRaisedControlFrames still runs.
		/// </summary>
		protected void RaiseControlFrames(MediaControlFrame[] controlFrames, TIOutput[] inputs)
		{
			if (_State == MediaPipeState.Initialized)
			{
				_RaisingControlFrames = true;
				try
				{
					if (_State == MediaPipeState.Initialized)
					{
						foreach (var controlFrame in controlFrames)
						{
							if (controlFrame is FeedbackControlFrame)
							{
								var feedbackControlFrame = (FeedbackControlFrame)controlFrame;
								if (feedbackControlFrame.MediaSourceSynchronizationSource == 0 && InputSynchronizationSource != -1)
								{
									feedbackControlFrame.MediaSourceSynchronizationSource = InputSynchronizationSource;
								}
							}
						}

						var onRaiseControlFrames = OnRaiseControlFrames;
						if (onRaiseControlFrames != null)
						{
							onRaiseControlFrames.Invoke(controlFrames);
						}

						try
						{
							foreach (var input in inputs)
							{
								input.ProcessControlFrames(controlFrames);
							}
						}
						finally
						{
							var onRaisedControlFrames = OnRaisedControlFrames;
							if (onRaisedControlFrames != null)
							{
								onRaisedControlFrames.Invoke(controlFrames);
							}
						}
					}
				}
				catch (Exception ex)
				{
					_log.Error(LogContext, string.Format("Media pipe ({0}) could not raise control frames.", Label), ex);
				}
				finally
				{
					_RaisingControlFrames = false;
				}
			}
		}

		public void ProcessControlFrame(MediaControlFrame controlFrame)
		{
			ProcessControlFrames(new MediaControlFrame[] { controlFrame });
		}

		volatile bool _ProcessingControlFrames = false;
		/// <summary>
		/// Entry point for control frames that arrive from downstream. Each bitrate request entry
		/// naming our OutputSynchronizationSource updates the output limit and is attributed to the
		/// frame's sender. Other entries only pass through. The batch then goes to
		/// DoProcessControlFrames, which by default forwards it upstream, so requests travel
		/// through every pipe in the chain. An empty array skips that hook but still fires both
		/// events.
		/// </summary>
		public void ProcessControlFrames(MediaControlFrame[] controlFrames)
		{
			if (_State == MediaPipeState.Initialized)
			{
				_ProcessingControlFrames = true;
				try
				{
					if (_State == MediaPipeState.Initialized)
					{
						var onProcessControlFrames = OnProcessControlFrames;
						if (onProcessControlFrames != null)
						{
							onProcessControlFrames.Invoke(controlFrames);
						}

						foreach (var controlFrame in controlFrames)
						{
							var tmmbrControlFrame = controlFrame as TmmbrControlFrame;
							if (tmmbrControlFrame != null)
							{
								foreach (var entry in tmmbrControlFrame.Entries)
								{
									// Read for each entry because the value can come from the
									// inputs' fallback.
									var outputSynchronizationSource = OutputSynchronizationSource;
									if (entry.SynchronizationSource == outputSynchronizationSource)
									{
										UpdateMaxOutputBitrate(entry.NormalizedMaximumBitrate, tmmbrControlFrame.PacketSenderSynchronizationSource);
									}
								}
							}
						}

						try
						{
							if (controlFrames.Length > 0)
							{
								DoProcessControlFrames(controlFrames);
							}
						}
						finally
						{
							var onProcessedControlFrames = OnProcessedControlFrames;
							if (onProcessedControlFrames != null)
							{
								onProcessedControlFrames.Invoke(controlFrames);
							}
						}
					}
				}
				catch (Exception ex)
				{
					_log.Error(LogContext, string.Format("Media pipe ({0}) could not process control frames.", Label), ex);
				}
				finally
				{
					_ProcessingControlFrames = false;
				}
			}
		}

		/// <summary>
		/// Override to consume or rewrite control frames; the base version forwards them unchanged
		/// to all inputs.
		/// </summary>
		protected virtual void DoProcessControlFrames(MediaControlFrame[] controlFrames)
		{
			RaiseControlFrames(controlFrames);
		}

		/// <summary>
		/// Responses travel the opposite way, downstream; these overloads default to every current
		/// output.
		/// </summary>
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

		volatile bool _RaisingControlFrameResponses = false;
		/// <summary>
		/// Mirror of RaiseControlFrames in the downstream direction. Missing feedback media sources
		/// are filled with OutputSynchronizationSource instead, and delivery goes to outputs with
		/// ProcessControlFrameResponses.
		/// </summary>
		protected void RaiseControlFrameResponses(MediaControlFrame[] controlFrameResponses, TIInput[] outputs)
		{
			if (_State == MediaPipeState.Initialized)
			{
				_RaisingControlFrameResponses = true;
				try
				{
					if (_State == MediaPipeState.Initialized)
					{
						foreach (var controlFrameResponse in controlFrameResponses)
						{
							if (controlFrameResponse is FeedbackControlFrame)
							{
								var feedbackControlFrame = (FeedbackControlFrame)controlFrameResponse;
								if (feedbackControlFrame.MediaSourceSynchronizationSource == 0 && OutputSynchronizationSource != -1)
								{
									feedbackControlFrame.MediaSourceSynchronizationSource = OutputSynchronizationSource;
								}
							}
						}

						var onRaiseControlFrameResponses = OnRaiseControlFrameResponses;
						if (onRaiseControlFrameResponses != null)
						{
							onRaiseControlFrameResponses.Invoke(controlFrameResponses);
						}

						try
						{
							foreach (var output in outputs)
							{
								output.ProcessControlFrameResponses(controlFrameResponses);
							}
						}
						finally
						{
							var onRaisedControlFrameResponses = OnRaisedControlFrameResponses;
							if (onRaisedControlFrameResponses != null)
							{
								onRaisedControlFrameResponses.Invoke(controlFrameResponses);
							}
						}
					}
				}
				catch (Exception ex)
				{
					_log.Error(LogContext, string.Format("Media pipe ({0}) could not raise control frame responses.", Label), ex);
				}
				finally
				{
					_RaisingControlFrameResponses = false;
				}
			}
		}

		public void ProcessControlFrameResponse(MediaControlFrame controlFrameResponse)
		{
			ProcessControlFrameResponses(new MediaControlFrame[] { controlFrameResponse });
		}

		volatile bool _ProcessingControlFrameResponses = false;
		/// <summary>
		/// Entry point for responses that arrive from upstream. A bitrate notification entry
		/// matches when it names our InputSynchronizationSource, or uint.MaxValue when we have no
		/// source. A value of 0 pauses the pipe. Any other value is applied as a local limit and
		/// clears the pause. Unlike the request path, DoProcessControlFrameResponses runs even for
		/// an empty batch.
		/// </summary>
		public void ProcessControlFrameResponses(MediaControlFrame[] controlFrameResponses)
		{
			if (_State == MediaPipeState.Initialized)
			{
				_ProcessingControlFrameResponses = true;
				try
				{
					if (_State == MediaPipeState.Initialized)
					{
						var onProcessControlFrameResponses = OnProcessControlFrameResponses;
						if (onProcessControlFrameResponses != null)
						{
							onProcessControlFrameResponses.Invoke(controlFrameResponses);
						}

						foreach (var controlFrameResponse in controlFrameResponses)
						{
							var tmmbnControlFrame = controlFrameResponse as TmmbnControlFrame;
							if (tmmbnControlFrame != null)
							{
								foreach (var entry in tmmbnControlFrame.Entries)
								{
									var inputSynchronizationSource = InputSynchronizationSource;
									// Example: with InputSynchronizationSource at -1, an entry for
									// 4294967295 (uint.MaxValue) still matches. With source 1234,
									// only entries for 1234 match.
									if (entry.SynchronizationSource == inputSynchronizationSource || (inputSynchronizationSource == -1 && entry.SynchronizationSource == uint.MaxValue))
									{
										var maxBitrate = entry.NormalizedMaximumBitrate;
										if (maxBitrate == 0)
										{
											Paused = true;
										}
										else
										{
											// Sender 0 stores the value in the local slot. Because
											// 0 is not a named sender, no notification is sent
											// back from here.
											UpdateMaxOutputBitrate(maxBitrate, 0);
											Paused = false;
										}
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
							if (onProcessedControlFrameResponses != null)
							{
								onProcessedControlFrameResponses.Invoke(controlFrameResponses);
							}
						}
					}
				}
				catch (Exception ex)
				{
					_log.Error(LogContext, string.Format("Media pipe ({0}) could not process control frame responses.", Label), ex);
				}
				finally
				{
					_ProcessingControlFrameResponses = false;
				}
			}
		}

		/// <summary>
		/// Override to consume or rewrite responses; the base version forwards them unchanged to
		/// all outputs.
		/// </summary>
		protected virtual void DoProcessControlFrameResponses(MediaControlFrame[] controlFrameResponses)
		{
			RaiseControlFrameResponses(controlFrameResponses);
		}

		/// <summary>
		/// Single-output view. Setting it removes every existing output before adding the new one,
		/// so a null value throws after the old outputs are already gone.
		/// </summary>
		public TIInput Output
		{
			get
			{
				return _Outputs.Value;
			}
			set
			{
				RemoveOutputs();
				AddOutput(value);
			}
		}
		TIInputCollection _Outputs;

		public TIInput[] Outputs
		{
			get
			{
				return _Outputs.Values;
			}
			set
			{
				RemoveOutputs();
				AddOutputs(value);
			}
		}

		/// <summary>
		/// Compares by reference, because TIInput is constrained only to class and has no
		/// overloaded equality here.
		/// </summary>
		public bool HasOutput(TIInput output)
		{
			var outputs = Outputs;
			foreach (var o in outputs)
			{
				if (o == output)
				{
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// Validates format compatibility first. Only when the collection's Add returns true does
		/// it notify the subclass, subscribe to the output's disabled changes and recompute
		/// Disabled.
		/// </summary>
		public void AddOutput(TIInput output)
		{
			if (output == null)
			{
				throw new Exception(string.Format("Cannot add null output to {0}.", Label));
			}

			ValidateOutput(output);
			if (_Outputs.Add(output))
			{
				_log.Debug(LogContext, string.Format("Output {0} added to {1} pipe {2}.", output.Id, Label, Id));
				OutputAdded(output);
				output.OnDisabledChange += new Action0(this.OutputDisabledChanged);
				UpdateDisabled();
			}
		}

		public void AddOutputs(TIInput[] outputs)
		{
			if (outputs == null)
			{
				throw new Exception(string.Format("Cannot add null outputs to {0}.", Label));
			}
			foreach (var output in outputs)
			{
				AddOutput(output);
			}
		}

		/// <summary>
		/// Reverses AddOutput's subscription and recomputes Disabled; returns false when the
		/// collection's Remove returns false.
		/// </summary>
		public bool RemoveOutput(TIInput output)
		{
			if (output == null)
			{
				throw new Exception(string.Format("Cannot remove null output from {0}.", Label));
			}
			if (_Outputs.Remove(output))
			{
				_log.Debug(LogContext, string.Format("Output {0} removed from {1} pipe {2}.", output.Id, Label, Id));
				OutputRemoved(output);
				output.OnDisabledChange -= new Action0(this.OutputDisabledChanged);
				UpdateDisabled();
				return true;
			}
			return false;
		}

		public void RemoveOutputs(TIInput[] outputs)
		{
			if (outputs == null)
			{
				throw new Exception(string.Format("Cannot remove null outputs from {0}.", Label));
			}
			foreach (var output in outputs)
			{
				RemoveOutput(output);
			}
		}

		/// <summary>
		/// Removes every current output one at a time, so OutputRemoved and the Disabled
		/// recomputation run for each.
		/// </summary>
		public void RemoveOutputs()
		{
			RemoveOutputs(Outputs);
		}

		/// <summary>
		/// Stream outputs are exempt, as are outputs with no input format yet. For every other
		/// output, its input format must accept our OutputFormat.
		/// </summary>
		void ValidateOutput(TIInput output)
		{
			if (!(output is Stream) && output.InputFormat != null && !output.InputFormat.IsCompatible(this.OutputFormat))
			{
				throw new Exception("Input format [" + output.InputFormat + "] of output (" + output.Label + ") is not compatible with output format [" + this.OutputFormat + "] of self (" + this.Label + ").");
			}
		}

		void OutputDisabledChanged()
		{
			UpdateDisabled();
		}

		protected virtual void OutputAdded(TIInput output)
		{
		}

		protected virtual void OutputRemoved(TIInput output)
		{
		}

		/// <summary>
		/// Single-input view; setting it removes every existing input before adding the new one.
		/// </summary>
		public TIOutput Input
		{
			get
			{
				return _Inputs.Value;
			}
			set
			{
				RemoveInputs();
				AddInput(value);
			}
		}
		TIOutputCollection _Inputs;

		public TIOutput[] Inputs
		{
			get
			{
				return _Inputs.Values;
			}
			set
			{
				RemoveInputs();
				AddInputs(value);
			}
		}

		public bool HasInput(TIOutput input)
		{
			var inputs = Inputs;
			foreach (var i in inputs)
			{
				if (i == input)
				{
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// Unlike AddOutput, this subscribes to no event. Inputs affect this pipe only through the
		/// values read from them: formats, bitrates, sources and stream ids.
		/// </summary>
		public void AddInput(TIOutput input)
		{
			if (input == null)
			{
				throw new Exception(string.Format("Cannot add null input to {0}.", Label));
			}

			ValidateInput(input);
			if (_Inputs.Add(input))
			{
				_log.Debug(LogContext, string.Format("Input {0} added to {1} pipe {2}.", input.Id, Label, Id));
				InputAdded(input);
			}
		}

		public void AddInputs(TIOutput[] inputs)
		{
			if (inputs == null)
			{
				throw new Exception(string.Format("Cannot add null inputs to {0}.", Label));
			}
			foreach (var input in inputs)
			{
				AddInput(input);
			}
		}

		public bool RemoveInput(TIOutput input)
		{
			if (input == null)
			{
				throw new Exception(string.Format("Cannot remove null input from {0}.", Label));
			}
			if (_Inputs.Remove(input))
			{
				_log.Debug(LogContext, string.Format("Input {0} removed from {1} pipe {2}.", input.Id, Label, Id));
				InputRemoved(input);
				return true;
			}
			return false;
		}

		public void RemoveInputs(TIOutput[] inputs)
		{
			if (inputs == null)
			{
				throw new Exception(string.Format("Cannot remove null inputs from {0}.", Label));
			}
			foreach (var input in inputs)
			{
				RemoveInput(input);
			}
		}

		public void RemoveInputs()
		{
			RemoveInputs(Inputs);
		}

		/// <summary>
		/// For a non-stream input, the first one added fixes InputFormat to a clone of its output
		/// format when none is set. Every later input must then be compatible with that format.
		/// </summary>
		void ValidateInput(TIOutput input)
		{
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

		protected virtual void InputAdded(TIOutput input)
		{
		}

		protected virtual void InputRemoved(TIOutput input)
		{
		}

		/// <summary>
		/// Applies the media description to this pipe, then passes it to each output in turn. It
		/// stops at the first non-null error and returns it. This pipe's own error is checked
		/// before any output is visited, and with no outputs it is returned directly.
		/// </summary>
		public Error ProcessSdpMediaDescriptionFromInput(Sdp.MediaDescription mediaDescription, bool isOffer, bool isLocalDescription)
		{
			var error = DoProcessSdpMediaDescription(mediaDescription, isOffer, isLocalDescription);
			var outputs = Outputs;
			foreach (var o in outputs)
			{
				if (error != null)
				{
					return error;
				}
				error = o.ProcessSdpMediaDescriptionFromInput(mediaDescription, isOffer, isLocalDescription);
			}
			return error;
		}

		/// <summary>
		/// Same as the input-side version, but propagates upstream through the inputs.
		/// </summary>
		public Error ProcessSdpMediaDescriptionFromOutput(Sdp.MediaDescription mediaDescription, bool isOffer, bool isLocalDescription)
		{
			var error = DoProcessSdpMediaDescription(mediaDescription, isOffer, isLocalDescription);
			var inputs = Inputs;
			foreach (var i in inputs)
			{
				if (error != null)
				{
					return error;
				}
				error = i.ProcessSdpMediaDescriptionFromOutput(mediaDescription, isOffer, isLocalDescription);
			}
			return error;
		}

		/// <summary>
		/// Returning a non-null Error stops propagation in both directions.
		/// </summary>
		protected virtual Error DoProcessSdpMediaDescription(Sdp.MediaDescription mediaDescription, bool isOffer, bool isLocalDescription)
		{
			return null;
		}

		/// <summary>
		/// Describes this pipe and everything downstream of it as a JSON object string. Each output
		/// expands only its own outputs, so the description never walks back toward the caller.
		/// </summary>
		public virtual string PipelineJsonFromInput
		{
			get
			{
				return "{ " + PipelineJsonBase + ", " + PipelineJsonOutputs + " }";
			}
		}

		/// <summary>
		/// Describes this pipe and everything upstream of it as a JSON object string. Each input
		/// expands only its own inputs.
		/// </summary>
		public virtual string PipelineJsonFromOutput
		{
			get
			{
				return "{ " + PipelineJsonBase + ", " + PipelineJsonInputs + " }";
			}
		}

		/// <summary>
		/// Used at the starting pipe, which is the only place both directions are expanded.
		/// </summary>
		public string PipelineJson
		{
			get
			{
				return "{ " + PipelineJsonBase + ", " + PipelineJsonInputs + ", " + PipelineJsonOutputs + " }";
			}
		}

		/// <summary>
		/// Comma-separated members without braces, so callers can append the inputs and outputs
		/// arrays before closing the object.
		/// </summary>
		protected string PipelineJsonBase
		{
			get
			{
				return PipelineJsonId + ", " + PipelineJsonLabel + ", " + PipelineJsonTag + ", " + PipelineJsonDisabled + ", " + PipelineJsonInput + ", " + PipelineJsonOutput;
			}
		}

		string PipelineJsonId
		{
			get
			{
				return $"\"id\": {JsonSerializer.SerializeString(Id)}";
			}
		}

		string PipelineJsonLabel
		{
			get
			{
				return $"\"label\": {JsonSerializer.SerializeString(Label)}";
			}
		}

		string PipelineJsonTag
		{
			get
			{
				return $"\"tag\": {JsonSerializer.SerializeString(Tag)}";
			}
		}

		string PipelineJsonInput
		{
			get
			{
				return $"\"inputFormat\": {(InputFormat == null ? "null" : JsonSerializer.SerializeString(this.InputFormat.ToString()))}";
			}
		}

		string PipelineJsonOutput
		{
			get
			{
				return $"\"outputFormat\": {(OutputFormat == null ? "null" : JsonSerializer.SerializeString(this.OutputFormat.ToString()))}";
			}
		}

		/// <summary>
		/// Reads Disabled, which recomputes the state and can fire OnDisabledChange.
		/// </summary>
		string PipelineJsonDisabled
		{
			get
			{
				return $"\"disabled\": {(Disabled ? "true" : "false")}";
			}
		}

		/// <summary>
		/// Each input contributes its upstream-only description, so the array nests recursively.
		/// </summary>
		protected string PipelineJsonInputs
		{
			get
			{
				var tracks = new List<string>();
				var inputs = Inputs;
				foreach (var input in inputs)
				{
					tracks.Add(input.PipelineJsonFromOutput);
				}

				return "\"inputs\": [" + string.Join(", ", tracks.ToArray()) + "]";
			}
		}

		protected string PipelineJsonOutputs
		{
			get
			{
				var tracks = new List<string>();
				var outputs = Outputs;
				foreach (var output in outputs)
				{
					tracks.Add(output.PipelineJsonFromInput);
				}

				return "\"outputs\": [" + string.Join(", ", tracks.ToArray()) + "]";
			}
		}

		/// <summary>
		/// Delegates to the collection's single Input value; with no input the call does nothing.
		/// </summary>
		public void IncrementCcmSequenceNumber()
		{
			var input = Input;
			if (input != null)
			{
				input.IncrementCcmSequenceNumber();
			}
		}

		/// <summary>
		/// Returns 0 when there is no input to ask.
		/// </summary>
		public int GetCcmSequenceNumber()
		{
			var input = Input;
			if (input != null)
			{
				return input.GetCcmSequenceNumber();
			}
			return 0;
		}

		/// <summary>
		/// Marks the stats muted when this pipe is enabled and mutes either direction; a disabled
		/// pipe adds no mute flag. Muted is only ever or-ed in, so once it is set it stays set
		/// further downstream. The subclass hook runs before the stats reach each output.
		/// </summary>
		public void ProcessTrackStatsFromInput(MediaTrackStats trackStats)
		{
			trackStats.Muted = trackStats.Muted || ((Disabled == false) && (InputMuted || OutputMuted));

			DoProcessTrackStatsFromInput(trackStats);

			var outputs = Outputs;
			foreach (var output in outputs)
			{
				output.ProcessTrackStatsFromInput(trackStats);
			}
		}

		/// <summary>
		/// Same as the input-side version, but passes the stats upstream through every input.
		/// </summary>
		public void ProcessTrackStatsFromOutput(MediaTrackStats trackStats)
		{
			trackStats.Muted = trackStats.Muted || ((Disabled == false) && (InputMuted || OutputMuted));

			DoProcessTrackStatsFromOutput(trackStats);

			var inputs = Inputs;
			foreach (var input in inputs)
			{
				input.ProcessTrackStatsFromOutput(trackStats);
			}
		}

		protected virtual void DoProcessTrackStatsFromInput(MediaTrackStats trackStats)
		{
		}

		protected virtual void DoProcessTrackStatsFromOutput(MediaTrackStats trackStats)
		{
		}

		/// <summary>
		/// Subclass hook first, then every output, recursively downstream.
		/// </summary>
		public void ProcessSinkStatsFromInput(MediaSinkStats sinkStats)
		{
			DoProcessSinkStatsFromInput(sinkStats);

			var outputs = Outputs;
			foreach (var output in outputs)
			{
				output.ProcessSinkStatsFromInput(sinkStats);
			}
		}

		/// <summary>
		/// Subclass hook first, then every input, recursively upstream.
		/// </summary>
		public void ProcessSourceStatsFromOutput(MediaSourceStats sourceStats)
		{
			DoProcessSourceStatsFromOutput(sourceStats);

			var inputs = Inputs;
			foreach (var input in inputs)
			{
				input.ProcessSourceStatsFromOutput(sourceStats);
			}
		}

		protected virtual void DoProcessSinkStatsFromInput(MediaSinkStats sinkStats)
		{
		}

		protected virtual void DoProcessSourceStatsFromOutput(MediaSourceStats sourceStats)
		{
		}

		/// <summary>
		/// A value of -1 means not set on this pipe, and the getter then falls back to
		/// InputSynchronizationSource. Example: unset here, with inputs reporting -1 and then 5678,
		/// the result is 5678.
		/// </summary>
		long _OutputSynchronizationSource = -1;
		public long OutputSynchronizationSource
		{
			get
			{
				var synchronizationSource = _OutputSynchronizationSource;
				if (synchronizationSource == -1)
				{
					synchronizationSource = InputSynchronizationSource;
				}
				return synchronizationSource;
			}
			set
			{
				_OutputSynchronizationSource = value;
			}
		}

		long _InputSynchronizationSource = -1;
		/// <summary>
		/// When unset, returns the first input's output source that is not -1. With no inputs, or
		/// none set, it stays -1.
		/// </summary>
		public long InputSynchronizationSource
		{
			get
			{
				var synchronizationSource = _InputSynchronizationSource;
				if (synchronizationSource == -1)
				{
					var inputs = Inputs;
					foreach (var input in inputs)
					{
						synchronizationSource = input.OutputSynchronizationSource;
						if (synchronizationSource != -1)
						{
							break;
						}
					}
				}
				return synchronizationSource;
			}
			set
			{
				_InputSynchronizationSource = value;
			}
		}

		/// <summary>
		/// Null means not set here; the getter falls back to InputRtpStreamId.
		/// </summary>
		string _OutputRtpStreamId = null;
		public string OutputRtpStreamId
		{
			get
			{
				var rtpStreamId = _OutputRtpStreamId;
				if (rtpStreamId == null)
				{
					rtpStreamId = InputRtpStreamId;
				}
				return rtpStreamId;
			}
			set
			{
				_OutputRtpStreamId = value;
			}
		}

		/// <summary>
		/// When unset, returns the first non-null stream id among the inputs, or null.
		/// </summary>
		string _InputRtpStreamId = null;
		public string InputRtpStreamId
		{
			get
			{
				var rtpStreamId = _InputRtpStreamId;
				if (rtpStreamId == null)
				{
					var inputs = Inputs;
					foreach (var input in inputs)
					{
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

		/// <summary>
		/// Setting either direction flag recomputes Disabled at once, which can fire the
		/// disabled-change events.
		/// </summary>
		bool _OutputDeactivated = false;
		public bool OutputDeactivated
		{
			get
			{
				return _OutputDeactivated;
			}
			set
			{
				_OutputDeactivated = value;
				UpdateDisabled();
			}
		}

		bool _InputDeactivated = false;
		public bool InputDeactivated
		{
			get
			{
				return _InputDeactivated;
			}
			set
			{
				_InputDeactivated = value;
				UpdateDisabled();
			}
		}

		public bool OverConstrained
		{
			get
			{
				return OverConstrainedInput || OverConstrainedOutput;
			}
		}

		public virtual bool OverConstrainedInput
		{
			get
			{
				return OverConstrainedInputBitrate;
			}
		}

		public virtual bool OverConstrainedOutput
		{
			get
			{
				return OverConstrainedOutputBitrate;
			}
		}

		public bool OverConstrainedBitrate
		{
			get
			{
				return OverConstrainedInputBitrate || OverConstrainedOutputBitrate;
			}
		}

		/// <summary>
		/// Delegates to ConstraintUtility.OverConstrained with the effective input range, including
		/// any fallback to the inputs.
		/// </summary>
		public bool OverConstrainedInputBitrate
		{
			get
			{
				return ConstraintUtility.OverConstrained(MinInputBitrate, MaxInputBitrate);
			}
		}

		public bool OverConstrainedOutputBitrate
		{
			get
			{
				return ConstraintUtility.OverConstrained(MinOutputBitrate, MaxOutputBitrate);
			}
		}

		/// <summary>
		/// An explicit value, or, when it is -1, every input's MinOutputBitrate combined through
		/// ConstraintUtility.Max starting from -1. MinOutputBitrate falls back to this value, so a
		/// limit set far upstream reaches every pipe below that has no limit of its own.
		/// </summary>
		int _MinInputBitrate = -1;
		public virtual int MinInputBitrate
		{
			get
			{
				var minInputBitrate = _MinInputBitrate;
				if (minInputBitrate == -1)
				{
					var inputs = Inputs;
					foreach (var input in inputs)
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

		/// <summary>
		/// An explicit value, or, when it is -1, every input's MaxOutputBitrate combined through
		/// ConstraintUtility.Min starting from -1. MaxOutputBitrate falls back to this value.
		/// </summary>
		int _MaxInputBitrate = -1;
		public virtual int MaxInputBitrate
		{
			get
			{
				var maxInputBitrate = _MaxInputBitrate;
				if (maxInputBitrate == -1)
				{
					var inputs = Inputs;
					foreach (var input in inputs)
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

		int _MinOutputBitrate = -1;
		public virtual int MinOutputBitrate
		{
			get
			{
				var minOutputBitrate = _MinOutputBitrate;
				if (minOutputBitrate == -1)
				{
					minOutputBitrate = MinInputBitrate;
				}
				return minOutputBitrate;
			}
			protected set
			{
				_MinOutputBitrate = value;
			}
		}

		/// <summary>
		/// Also written by UpdateMaxOutputBitrate with the combined local and remote limit.
		/// </summary>
		int _MaxOutputBitrate = -1;
		public virtual int MaxOutputBitrate
		{
			get
			{
				var maxOutputBitrate = _MaxOutputBitrate;
				if (maxOutputBitrate == -1)
				{
					maxOutputBitrate = MaxInputBitrate;
				}
				return maxOutputBitrate;
			}
			protected set
			{
				_MaxOutputBitrate = value;
			}
		}

		/// <summary>
		/// Uses this pipe's own target, or else the inputs' targets combined through
		/// ConstraintUtility.Max. In both cases the result is clamped with
		/// ConstraintUtility.ClampMin to this pipe's min and max output bitrates.
		/// </summary>
		int _TargetOutputBitrate = -1;
		public virtual int TargetOutputBitrate
		{
			get
			{
				var target = _TargetOutputBitrate;
				if (target == -1)
				{
					var inputs = Inputs;
					foreach (var input in inputs)
					{
						target = ConstraintUtility.Max(target, input.TargetOutputBitrate);
					}
				}
				return ConstraintUtility.ClampMin(target, MinOutputBitrate, MaxOutputBitrate);
			}
			protected set
			{
				_TargetOutputBitrate = value;
			}
		}

		/// <summary>
		/// The getter bundles the input identity with the min bitrate. A null assignment
		/// reactivates input and clears the min bitrate. Otherwise the setter adopts the stream id
		/// and the source only when they are not already known, then applies the deactivation and
		/// the bitrate. A value inherited from an input counts as known here.
		/// </summary>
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
				if (value == null)
				{
					InputDeactivated = false;
					MinInputBitrate = -1;
					return;
				}

				if (InputRtpStreamId == null)
				{
					InputRtpStreamId = value.RtpStreamId;
				}
				// The < 0 test covers the -1 unset marker, and it reads through the inputs'
				// fallback.
				if (InputSynchronizationSource < 0)
				{
					InputSynchronizationSource = value.SynchronizationSource;
				}
				InputDeactivated = value.Deactivated;
				MinInputBitrate = value.Bitrate;
			}
		}

		/// <summary>
		/// Same rules as MinInputEncoding, applied to MaxInputBitrate.
		/// </summary>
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
				if (value == null)
				{
					InputDeactivated = false;
					MaxInputBitrate = -1;
					return;
				}

				if (InputRtpStreamId == null)
				{
					InputRtpStreamId = value.RtpStreamId;
				}
				if (InputSynchronizationSource < 0)
				{
					InputSynchronizationSource = value.SynchronizationSource;
				}
				InputDeactivated = value.Deactivated;
				MaxInputBitrate = value.Bitrate;
			}
		}

		/// <summary>
		/// Output encodings carry no stream id. Otherwise they follow the input rules, using the
		/// output source and the output deactivation.
		/// </summary>
		public virtual EncodingInfo MinOutputEncoding
		{
			get
			{
				return new EncodingInfo
				{
					SynchronizationSource = OutputSynchronizationSource,
					Deactivated = OutputDeactivated,
					Bitrate = MinOutputBitrate
				};
			}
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

		/// <summary>
		/// Same rules as MinOutputEncoding, applied to MaxOutputBitrate.
		/// </summary>
		public virtual EncodingInfo MaxOutputEncoding
		{
			get
			{
				return new EncodingInfo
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

		/// <summary>
		/// Same rules again; the getter reports the clamped TargetOutputBitrate.
		/// </summary>
		public virtual EncodingInfo TargetOutputEncoding
		{
			get
			{
				return new EncodingInfo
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

		public virtual string Content
		{
			get
			{
				return null;
			}
		}

		/// <summary>
		/// This pipe's own delay, summed along the chain by GetPipelineSystemDelay.
		/// </summary>
		public long SystemDelay { get; protected set; }

		/// <summary>
		/// Adds this pipe's delay to the pipeline delay of the first output whose input format is
		/// compatible, recursively. Only one branch is followed. Example: delays of 20, 30 and 40
		/// along a chain give 90 from the first pipe, and a pipe with no matching output returns
		/// just its own delay.
		/// </summary>
		public long GetPipelineSystemDelay(TFormat outputFormat)
		{
			var outputs = Outputs;
			foreach (var output in outputs)
			{
				var inputFormat = output.InputFormat;
				if (inputFormat != null && inputFormat.IsCompatible(outputFormat))
				{
					return SystemDelay + output.GetPipelineSystemDelay(outputFormat);
				}
			}
			return SystemDelay;
		}

		/// <summary>
		/// OutputMuted is applied to the last buffer in RaiseFrame, and InputMuted to the chosen
		/// buffer in ProcessFrameSync.
		/// </summary>
		public bool OutputMuted { get; set; }
		public bool InputMuted { get; set; }

		bool _OutputSynchronizable = false;
		/// <summary>
		/// The getter is true when this pipe is marked or any input reports true, checked
		/// recursively upstream.
		/// </summary>
		public bool OutputSynchronizable
		{
			get
			{
				if (_OutputSynchronizable) {
					return true;
				}

				var inputs = Inputs;
				foreach (var input in inputs)
				{
					if (input.OutputSynchronizable) {
						return true;
					}
				}
				return false;
			}
			protected set
			{
				_OutputSynchronizable = true;
			}
		}

		/// <summary>
		/// The private setter is used only by Initialize, by the first buffer or frame processed,
		/// and by the first non-stream input added.
		/// </summary>
		public TFormat InputFormat { get; private set; }

		/// <summary>
		/// Set by Initialize, and otherwise filled from the first raised frame when it is null.
		/// </summary>
		public TFormat OutputFormat { get; private set; }

		/// <summary>
		/// Alias for OutputMuted; input muting is controlled only through InputMuted.
		/// </summary>
		public bool Muted
		{
			get
			{
				return OutputMuted;
			}
			set
			{
				OutputMuted = value;
			}
		}

		public string Tag { get; set; }

		/// <summary>
		/// Returns the label, so log and exception messages show the subclass's Label.
		/// </summary>
		public override string ToString()
		{
			return Label;
		}
	}
}
