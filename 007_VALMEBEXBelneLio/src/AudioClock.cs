using System;

namespace VALMEBEX.BelneLio {
  /// <summary>
  /// Raises a callback as wall-clock time passes. It reports how many bytes of 16-bit PCM that time
  /// covers, rounded up to whole blocks.
  /// </summary>
  public class AudioClock {
    private const int BytesPerSample = 2;

    private ManagedThread _thread;

    private Action2<int, int> _raiseCallback;

    /// <summary>
    /// The sample rate
    /// </summary>
    public int ClockRate { get; private set; }

    /// <summary>
    /// The channel count.
    /// </summary>
    public int ChannelCount { get; private set; }

    /// <summary>
    /// The block alignment.
    /// </summary>
    public int BlockAlign { get; private set; }

    /// <summary>
    /// Indicates whether or not this clock is running.
    /// </summary>
    public bool Running { get; private set; }

    /// <summary>
    /// Defines the size in milliseconds that will raise events.
    /// </summary>
    public int StrictDuration { get; set; }

    /// <summary>
    /// Creates a new audio clock.
    /// </summary>
    /// <param name="clockRate">The sample rate.</param>
    /// <param name="channelCount">The channel count.</param>
    /// <param name="raiseCallback">The raise callback.</param>
    public AudioClock(int clockRate, int channelCount, Action2<int, int> raiseCallback)
      : this(clockRate, channelCount, channelCount * 2, raiseCallback) { }

    /// <summary>
    /// Creates a new audio clock.
    /// </summary>
    /// <param name="clockRate">The sample rate.</param>
    /// <param name="channelCount">The channel count.</param>
    /// <param name="blockAlign">The block align.</param>
    /// <param name="raiseCallback">The raise callback.</param>
    public AudioClock(int clockRate, int channelCount, int blockAlign, Action2<int, int> raiseCallback) {
      ClockRate = clockRate;
      ChannelCount = channelCount;
      BlockAlign = blockAlign;
      StrictDuration = 0;
      _raiseCallback = raiseCallback;
    }

    public void Start() {
      if (Running) {
        throw new Exception("Already running.");
      }
      Running = true;
      _thread = new ManagedThread(InnerLoop);
      _thread.Start();
    }

    public void Stop() {
      Running = false;
      _thread = null;
    }

    private void InnerLoop(ManagedThread thread) {
      // Strict mode is decided once per run. Setting StrictDuration while running changes the tick
      // size but does not switch modes.
      var hasStrictDuration = StrictDuration > 0;
      ManagedStopwatch timestamp = new ManagedStopwatch();
      long elapsedMilliseconds = 0;
      timestamp.Start();
      // The loop ends once Stop clears _thread or a later Start replaces it.
      while (Running && _thread == thread) {
        var ellapsed = (int)(timestamp.ElapsedMilliseconds - elapsedMilliseconds);
        // A gap over 10 s restarts the count instead of raising a burst of catch-up callbacks.
        if (ellapsed > 10000) {
          elapsedMilliseconds = 0;
          timestamp.Restart();
        } else if (ellapsed > 0) {
          if (hasStrictDuration && ellapsed >= StrictDuration) {
            // At 48000 Hz, 2 channels and 20 ms, each tick is 48000*2*2*20/1000 = 3840 bytes,
            // already a multiple of BlockAlign 4. If 45 ms have passed, that gives 2 ticks, and
            // the remaining 5 ms carries over.
            var ticks = ellapsed / StrictDuration;
            var bufferLength = ((ClockRate * ChannelCount * BytesPerSample * StrictDuration / 1000) + BlockAlign - 1) / BlockAlign * BlockAlign;
            for (int i = 0; i < ticks; i++) {
              _raiseCallback(bufferLength, StrictDuration);
              elapsedMilliseconds += StrictDuration;
            }
          } else {
            // Without strict mode, one callback covers exactly the elapsed milliseconds.
            var bufferLength = ((ClockRate * ChannelCount * BytesPerSample * ellapsed / 1000) + BlockAlign - 1) / BlockAlign * BlockAlign;
            _raiseCallback(bufferLength, ellapsed);
            elapsedMilliseconds += ellapsed;
          }
          ManagedThread.Sleep(hasStrictDuration ? StrictDuration : Constants.DefaultMillisecondsPerAudioFrame);
        }
      }
    }
  }
}
