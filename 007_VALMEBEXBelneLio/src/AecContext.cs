using System;

namespace VALMEBEX.BelneLio {
  /// <summary>
  /// Audio echo cancellation context.
  /// </summary>
  public abstract class AecContext {
    /// <summary>
    /// Set once under DestroyLock, so only the first Destroy call tears down the processor and the
    /// output track; later calls return false.
    /// </summary>
    private bool Destroyed;
    private object DestroyLock = new object();

    /// <summary>
    /// Creates the AEC processor.
    /// </summary>
    protected abstract AecPipe CreateProcessor();

    /// <summary>
    /// Creates an output mixer sink.
    /// </summary>
    /// <param name="config"></param>
    protected abstract AudioSink CreateOutputMixerSink(AudioConfig config);

    /// <summary>
    /// The audio configuration.
    /// </summary>
    /// <returns></returns>
    public AudioConfig Config {
      get {
        return Processor.Config;
      }
    }

    /// <summary>
    /// The AEC processor.
    /// </summary>
    public AecPipe Processor {
      get;
      private set;
    }

    /// <summary>
    /// The output mixer.
    /// </summary>
    public AudioPipe OutputMixer {
      get;
      private set;
    }

    /// <summary>
    /// The output mixer sink.
    /// </summary>
    public AudioSink OutputMixerSink {
      get;
      private set;
    }

    internal AudioTrack OutputTrack {
      get;
      private set;
    }

    /// <summary>
    /// Creates a new AEC context.
    /// </summary>
    public AecContext() {
      // Processor comes first because its Config sets up the sink and the mixer. These abstract
      // and virtual calls run before any derived constructor body, so overrides must not rely on
      // state that body sets.
      Processor = CreateProcessor();
      if (Processor == null) {
        throw new Exception("AEC processor cannot be null.");
      }

      OutputMixerSink = CreateOutputMixerSink(Processor.Config);
      if (OutputMixerSink == null) {
        throw new Exception("AEC output mixer sink cannot be null.");
      }

      OutputMixer = CreateOutputMixer(Processor.Config);
      if (OutputMixer == null) {
        throw new Exception("AEC output mixer cannot be null.");
      }

      OutputTrack = new AudioTrack(OutputMixer).Next(OutputMixerSink);
      OutputTrack.Persistent = true;
      // Mixed output reaching the sink is also fed to the processor as its speaker signal.
      Processor.Speaker = OutputMixerSink;
    }

    /// <summary>
    /// Creates the output mixer.
    /// </summary>
    protected virtual AudioPipe CreateOutputMixer(AudioConfig config) {
      return new AudioMixer(config);
    }

    /// <summary>
    /// Destroys the context.
    /// </summary>
    public bool Destroy() {
      // Only the flag is guarded; teardown runs outside the lock, after the first caller has
      // claimed it.
      lock (DestroyLock) {
        if (Destroyed) {
          return false;
        }
        Destroyed = true;
      }

      Processor.Destroy();
      OutputTrack.Destroy();

      return true;
    }
  }
}
