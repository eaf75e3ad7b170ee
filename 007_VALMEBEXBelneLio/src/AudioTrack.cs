using System;
using System.Collections.Generic;

namespace VALMEBEX.BelneLio
{
	/// <summary>
	/// The class represents an audio track.
	/// </summary>
	public class AudioTrack : MediaTrack<IAudioOutput, IAudioOutputCollection, IAudioInput, IAudioInputCollection, IAudioElement, AudioSource, AudioSink, AudioPipe, AudioTrack, AudioBranch, AudioFrame, AudioBuffer, AudioBufferCollection, AudioFormat>, IAudioTrack
	{
		// input or output
		IAudioInput _PcmGainInput;
		/// <summary>
		/// Gain hook: the first PCM element added, as an input or an output. AddElement sets at
		/// most one of _PcmGainInput and _PcmGainOutput.
		/// </summary>
		IAudioOutput _PcmGainOutput;

		// input or output
		IAudioInput _PcmVolumeInput;
		/// <summary>
		/// Volume hook: the last PCM element added. Each new one unhooks the previous one, so at
		/// most one of these two is set and volume is applied at the latest PCM point.
		/// </summary>
		IAudioOutput _PcmVolumeOutput;

		/// <summary>
		/// Gain has no upper bound, because its setter only clamps negatives to 0. Volume is kept
		/// in 0..1 by its setter.
		/// </summary>
		double _Gain = 1.0;
		double _Volume = 1.0;

		/// <summary>
		/// Created in Initialize, which every constructor calls, so LevelInterval always has a
		/// context to use.
		/// </summary>
		AudioLevelContext _LevelContext;

		/// <summary>
		/// Represents a call back handler for level event.
		/// </summary>
		public event Action1<double> OnLevel;

		/// <summary>
		/// Gets or sets the level interval.
		/// </summary>
		public int LevelInterval { get { return _LevelContext.Interval; } set { _LevelContext.Interval = value; } }

		List<IAudioElement> _Elements = new List<IAudioElement>();

		/// <summary>
		/// Initializes a new instance of the <see cref="AudioTrack"/> class.
		/// </summary>
		public AudioTrack()
		{
			Initialize(null);
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="AudioTrack"/> class.
		/// </summary>
		/// <param name="tracks">The tracks.</param>
		public AudioTrack(AudioTrack[] tracks)
		{
			// A null array gives an empty track. Otherwise the tracks are wrapped in one
			// AudioBranch, and their PCM buffers reach this track through TrackOnPcmBuffer.
			Initialize(tracks == null ? null : new AudioBranch(tracks));
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="AudioTrack"/> class.
		/// </summary>
		/// <param name="element">The element.</param>
		public AudioTrack(IAudioElement element)
		{
			Initialize(element);
		}

		void Initialize(IAudioElement element)
		{
			if (element != null)
			{
				AddElement(element);
			}
			// Subscribed once per track; Destroy removes this handler.
			_LevelContext = new AudioLevelContext();
			_LevelContext.OnLevel += AudioLevelContextOnLevel;
		}

		/// <summary>
		/// Gets or sets the gain.
		/// </summary>
		/// <value>
		/// The gain.
		/// </value>
		public double Gain
		{
			get { return _Gain; }
			// Example: -0.5 becomes 0.0, while 3.0 stays 3.0.
			set { _Gain = MathAssistant.Max(value, 0.0); }
		}
			
		/// <summary>
		/// Gets or sets the volume.
		/// </summary>
		/// <value>
		/// The volume.
		/// </value>
		public double Volume
		{
			get { return _Volume; }
			// Example: 1.5 becomes 1.0 and -0.2 becomes 0.0.
			set { _Volume = MathAssistant.Min(MathAssistant.Max(value, 0.0), 1.0); }
		}

		/// <summary>
		/// Gets the config.
		/// </summary>
		/// <value>
		/// The config.
		/// </value>
		public AudioConfig Config
		{
			get
			{
				// Order of preference is gain input, gain output, volume input, then volume
				// output, and the result is null when no PCM element was added. Each field is read
				// once into a local so the check and the use see the same reference.
				var inputPcmGain = _PcmGainInput;
				if(inputPcmGain != null)
				{
					return inputPcmGain.Config;
				}
				var outputPcmGain = _PcmGainOutput;
				if(outputPcmGain != null)
				{
					return outputPcmGain.Config;
				}
				var inputPcmVolume = _PcmVolumeInput;
				if(inputPcmVolume != null)
				{
					return inputPcmVolume.Config;
				}
				var outputPcmVolume = _PcmVolumeOutput;
				if(outputPcmVolume != null)
				{
					return outputPcmVolume.Config;
				}
				return null;
			}
		}

		/// <summary>
		/// Gets the string that identifies this element.
		/// </summary>
		/// <value>
		/// The label.
		/// </value>
		public override string Label
		{
			get { return "Audio Track"; }
		}

		/// <summary>
		/// Raised with the buffer after gain and before volume. A parent track listens to this for
		/// the tracks inside its AudioBranch.
		/// </summary>
		internal event Action<AudioBuffer> OnPcmBuffer;

		/// <summary>
		/// Gets the elements.
		/// </summary>
		/// <value>
		/// The elements.
		/// </value>
		public override IAudioElement[] Elements
		{
			// Returns a copy, so callers cannot change the track's list.
			get { return _Elements.ToArray(); }
		}

		/// <summary>
		/// Adds the element.
		/// </summary>
		/// <param name="element">The element.</param>
		protected override void AddElement(IAudioElement element)
		{
			// A branch takes no PCM hooks of its own; its tracks' buffers arrive through their
			// OnPcmBuffer instead.
			if (element is AudioBranch branch)
			{
				foreach (var track in branch.Tracks)
				{
					track.OnPcmBuffer += TrackOnPcmBuffer;
				}
			}
			else
			{
				if (element is IAudioInput input)
				{
					var inputFormat = input.InputFormat;
					// Only PCM formats qualify. An input with a null or non-PCM format is still
					// added, but without hooks.
					if (inputFormat != null && inputFormat.IsPcm)
					{
						// The gain hook is taken only by the first PCM element, whether input or
						// output.
						if (_PcmGainInput == null && _PcmGainOutput == null)
						{
							_PcmGainInput = input;
							_PcmGainInput.OnProcessFrame += PcmGainOnProcessFrame;
						}
						// The previous volume hook is released before the new one is set, so only
						// one volume handler stays subscribed.
						if(_PcmVolumeInput != null)
						{
							_PcmVolumeInput.OnProcessFrame -= PcmVolumeOnProcessFrame;
						}
						if(_PcmVolumeOutput != null)
						{
							_PcmVolumeOutput.OnRaiseFrame -= PcmVolumeOnProcessFrame;
						}
						_PcmVolumeInput = input;
						_PcmVolumeInput.OnProcessFrame += PcmVolumeOnProcessFrame;
					}
				}
				if (element is IAudioOutput output)
				{
					var outputFormat = output.OutputFormat;
					if (outputFormat != null && outputFormat.IsPcm)
					{
						// If this same element was just hooked as an input, the gain hook is
						// already set and the volume hook moves from its input side to its output
						// side.
						if (_PcmGainInput == null && _PcmGainOutput == null)
						{
							_PcmGainOutput = output;
							_PcmGainOutput.OnRaiseFrame += PcmGainOnProcessFrame;
						}
						if(_PcmVolumeInput != null)
						{
							_PcmVolumeInput.OnProcessFrame -= PcmVolumeOnProcessFrame;
						}
						if(_PcmVolumeOutput != null)
						{
							_PcmVolumeOutput.OnRaiseFrame -= PcmVolumeOnProcessFrame;
						}
						_PcmVolumeOutput = output;
						_PcmVolumeOutput.OnRaiseFrame += PcmVolumeOnProcessFrame;
					}
				}
			}

			// Mute and state events are forwarded only from an AudioSource that is the first
			// element. Sources added later are not observed.
			if(_Elements.Count == 0 && element is AudioSource source)
			{
				source.OnMuted += SourceOnMuted;
				source.OnUnmuted += SourceOnUnmuted;
				source.OnStateChange += SourceOnStateChange;
			}
			_Elements.Add(element);
		}

		void SourceOnMuted()
		{
			RaiseOnMuted();
		}

		void SourceOnUnmuted()
		{
			RaiseOnUnmuted();
		}

		/// <summary>
		/// States other than Started and Stopped are not forwarded.
		/// </summary>
		void SourceOnStateChange(AudioSource source)
		{
			switch(source.State)
			{
				case MediaSourceState.Started:
					RaiseOnStarted();
					break;
				case MediaSourceState.Stopped:
					RaiseOnStopped();
					break;
			}
		}

		/// <summary>
		/// Per frame the order is gain, then OnPcmBuffer and level, then volume. Listeners and the
		/// level meter therefore get the buffer before volume is applied.
		/// </summary>
		void PcmGainOnProcessFrame(AudioFrame frame)
		{
			var buffer = frame.GetBuffer(AudioFormat.PcmName);
			ApplyGain(buffer);
			RaisePcmBuffer(buffer);
			RaiseLevel(buffer);
			// Volume is applied here only when no volume hook exists, so it is not applied twice.
			if(_PcmVolumeInput == null && _PcmVolumeOutput == null)
			{
				ApplyVolume(buffer);
			}
		}

		/// <summary>
		/// When one element holds both hooks, both handlers sit on the same event. The gain handler
		/// was subscribed first, so it runs first.
		/// </summary>
		void PcmVolumeOnProcessFrame(AudioFrame frame)
		{
			var buffer = frame.GetBuffer(AudioFormat.PcmName); ;
			// Without a gain hook, the gain, buffer and level steps run here instead, still before
			// volume.
			if (_PcmGainInput == null && _PcmGainOutput == null)
			{
				ApplyGain(buffer);
				RaisePcmBuffer(buffer);
				RaiseLevel(buffer);
			}
			ApplyVolume(buffer);
		}

		/// <summary>
		/// Buffers from branch tracks are processed only while this track has no PCM hooks of its
		/// own; otherwise they are ignored here.
		/// </summary>
		void TrackOnPcmBuffer(AudioBuffer pcmBuffer)
		{
			// branch tracks -> output/input cannot exist so gain and volume are done here
			if(_PcmVolumeInput == null && _PcmVolumeOutput == null && _PcmGainInput == null && _PcmGainOutput == null)
			{
				ApplyGain(pcmBuffer);
				RaisePcmBuffer(pcmBuffer);
				RaiseLevel(pcmBuffer);
				ApplyVolume(pcmBuffer);
			}
		}

		void ApplyGain(AudioBuffer pcmBuffer)
		{
			// A frame without a PCM buffer gives null, and every step skips it.
			if(pcmBuffer != null)
			{
				pcmBuffer.ApplyGain(Gain);
			}
		}

		void ApplyVolume(AudioBuffer pcmBuffer)
		{
			if(pcmBuffer != null)
			{
				// Volume goes through the same ApplyGain call, as a second factor in 0..1.
				pcmBuffer.ApplyGain(Volume);
			}
		}

		void RaisePcmBuffer(AudioBuffer pcmBuffer)
		{
			if(pcmBuffer != null)
			{
				OnPcmBuffer?.Invoke(pcmBuffer);
			}
		}

		void AudioLevelContextOnLevel(double level)
		{
			OnLevel?.Invoke(level);
		}

		void RaiseLevel(AudioBuffer pcmBuffer)
		{
			// Level processing is skipped when nothing listens to OnLevel.
			if(pcmBuffer != null && OnLevel != null)
			{
				_LevelContext.Process(pcmBuffer.DataBuffer, pcmBuffer.Format.ClockRate, pcmBuffer.Format.ChannelCount);
			}
		}

		/// <summary>
		/// Creates the outputs array.
		/// </summary>
		/// <param name="outputs">The outputs.</param>
		protected override IAudioOutput[] ArrayFromOutputs(List<IAudioOutput> outputs)
		{
			return outputs.ToArray();
		}

		/// <summary>
		/// Creates the inputs array.
		/// </summary>
		/// <param name="inputs">The inputs.</param>
		protected override IAudioInput[] ArrayFromInputs(List<IAudioInput> inputs)
		{
			return inputs.ToArray();
		}

		/// <summary>
		/// Creates the sinks array.
		/// </summary>
		/// <param name="sinks">The sinks.</param>
		protected override AudioSink[] ArrayFromSinks(List<AudioSink> sinks)
		{
			return sinks.ToArray();
		}

		/// <summary>
		/// Creates a branch from tracks.
		/// </summary>
		/// <param name="tracks">The tracks.</param>
		/// <returns>
		/// The branch.
		/// </returns>
		protected override AudioBranch BranchFromTracks(AudioTrack[] tracks)
		{
			return new AudioBranch(tracks);
		}

		/// <summary>
		/// Gets a value indicating whether the specified element is a branch.
		/// </summary>
		/// <param name="element">The element.</param>
		protected override bool IsBranch(IAudioElement element)
		{
			return element is AudioBranch;
		}

		/// <summary>
		/// Gets a value indicating whether the specified element is a source.
		/// </summary>
		/// <param name="element">The element.</param>
		protected override bool IsSource(IAudioElement element)
		{
			return element is AudioSource;
		}

		/// <summary>
		/// Gets a value indicating whether the specified element is a pipe.
		/// </summary>
		/// <param name="element">The element.</param>
		protected override bool IsPipe(IAudioElement element)
		{
			return element is AudioPipe;
		}

		/// <summary>
		/// Gets a value indicating whether the specified element is a sink.
		/// </summary>
		/// <param name="element">The element.</param>
		protected override bool IsSink(IAudioElement element)
		{
			return element is AudioSink;
		}

		/// <summary>
		/// Gets a value indicating whether the specified element is a stream.
		/// </summary>
		/// <param name="element">The element.</param>
		protected override bool IsStream(IAudioElement element)
		{
			return element is AudioStream;
		}

		/// <summary>
		/// Gets a value indicating whether the specified element is an input.
		/// </summary>
		/// <param name="element">The element.</param>
		protected override bool IsInput(IAudioElement element)
		{
			return element is IAudioInput;
		}

		/// <summary>
		/// Gets a value indicating whether the specified element is an output.
		/// </summary>
		/// <param name="element">The element.</param>
		protected override bool IsOutput(IAudioElement element)
		{
			return element is IAudioOutput;
		}

		/// <summary>
		/// Destroys the track.
		/// </summary>
		/// <returns>The result of the base destroy.</returns>
		public override bool Destroy()
		{
			// Handlers are removed from every element, not just the current hooks. Removing a
			// handler that was never added has no effect in C#.
			_LevelContext.OnLevel -= AudioLevelContextOnLevel;
			
			foreach (var element in _Elements)
			{
				if (element is AudioBranch branch)
				{
					foreach (var track in branch.Tracks)
					{
						track.OnPcmBuffer -= TrackOnPcmBuffer;
					}
				}

				if (element is IAudioInput input)
				{
					input.OnProcessFrame -= PcmGainOnProcessFrame;
					input.OnProcessFrame -= PcmVolumeOnProcessFrame;
				}

				if (element is IAudioOutput output)
				{
					output.OnRaiseFrame -= PcmGainOnProcessFrame;
					output.OnRaiseFrame -= PcmVolumeOnProcessFrame;
				}

				if (element is AudioSource source)
				{
					source.OnMuted -= SourceOnMuted;
					source.OnUnmuted -= SourceOnUnmuted;
					source.OnStateChange -= SourceOnStateChange;
				}
			}

			var outputPcmGain = _PcmGainOutput;
			if (outputPcmGain != null)
			{
				outputPcmGain.OnRaiseFrame -= PcmGainOnProcessFrame;
				outputPcmGain.Destroy();
				_PcmGainOutput = null;
			}

			var outputPcmVolume = _PcmVolumeOutput;
			if (outputPcmVolume != null)
			{
				outputPcmVolume.OnRaiseFrame -= PcmVolumeOnProcessFrame;
				_PcmVolumeOutput = null;
			}

			var inputPcmVolume = _PcmVolumeInput;
			if (inputPcmVolume != null)
			{
				inputPcmVolume.OnProcessFrame -= PcmVolumeOnProcessFrame;
				_PcmVolumeInput = null;
			}

			// _Elements is cleared only after base.Destroy, so Elements still lists every element
			// while it runs.
			var destroyed = base.Destroy();

			_Elements.Clear();

			return destroyed;
		}
	}
}
