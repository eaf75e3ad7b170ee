/*
 * Base for audio decoders: it counts decoded frames and sends one FrameDecoded stat control frame
 * the first time a frame is raised. For PCM output it remembers the last raised frame's timestamp
 * and duration to measure timestamp gaps. With PLC enabled, a gap under 1000 ms is filled by
 * raising a pooled buffer flagged GeneratedByPlc just before the real frame. With PLC disabled,
 * ProcessFrame only stores the gap in MissingDuration. Track stats receive FramesDecoded.
 */
namespace VALMEBEX.BelneLio {
  /// <summary>
  /// A base class for implementing audio decoders.
  /// </summary>
  public abstract class AudioDecoder : AudioPipe {
    /// <summary>
    /// A value of -1 means no PCM frame has been raised yet, so CalculateMissingDuration returns 0.
    /// </summary>
    private long _DecoderLastTimestamp = -1;
    private int _DecoderLastDuration = -1;

    private AtomicLong _FramesDecoded = new AtomicLong();
    private bool _FirstFrameDecoded;

    public bool DisablePlc { get; set; }

    public override int MinInputBitrate {
      get { return -1; }
    }

    public override int MaxInputBitrate {
      get { return -1; }
    }

    public override int MinOutputBitrate {
      get { return -1; }
    }

    public override int MaxOutputBitrate {
      get { return -1; }
    }

    /// <summary>
    /// Creates a new audio decoder.
    /// </summary>
    /// <param name="inputFormat">The input format.</param>
    /// <param name="outputFormat">The output format.</param>
    public AudioDecoder(AudioFormat inputFormat, AudioFormat outputFormat)
      : base(inputFormat, outputFormat) {
      // PLC starts enabled only for PCM output.
      DisablePlc = !outputFormat.IsPcm;
    }

    protected int MissingDuration { get; set; }

    /// <summary>
    /// Raises a frame.
    /// </summary>
    /// <param name="frame">The frame.</param>
    public override bool ProcessFrame(AudioFrame frame) {
      if (OutputFormat.IsPcm && DisablePlc) {
        // The gap is measured before base processing, so code running inside it can read
        // MissingDuration.
        MissingDuration = CalculateMissingDuration(frame);
      }

      return base.ProcessFrame(frame);
    }

    /// <summary>
    /// Raises a frame.
    /// </summary>
    /// <param name="frame">The frame.</param>
    protected override void RaiseFrame(AudioFrame frame) {
      _FramesDecoded.Increment();

      if (!_FirstFrameDecoded) {
        _FirstFrameDecoded = true;

        RaiseControlFrame(new StatControlFrame() { Type = StatControlFrameType.FrameDecoded, Timestamp = ManagedStopwatch.GetTimestamp() });
      }

      if (OutputFormat.IsPcm) {
        if (!DisablePlc) {
          var missingDuration = CalculateMissingDuration(frame);
          if (missingDuration > 0) {
            MissingDuration = missingDuration;
            if (MissingDuration < 1000) {
              // The clone keeps the frame's metadata but gets its own buffer and duration, and it
              // is raised ahead of the real frame so timestamps stay in order.
              var missingFrame = frame.Clone();
              missingFrame.RemoveBuffers();
              var missingBuffer = GeneratePlc(MissingDuration);
              missingFrame.AddBuffer(missingBuffer);
              missingFrame.Duration = MissingDuration;
              base.RaiseFrame(missingFrame);
              missingBuffer.Free();
            } else {
              Log.Warn(LogContext, string.Format("Will not generate PLC of duration greater than 1,000 ms. {0} ms was requested.", missingDuration.ToString()));
            }
          }
        }
        // This is updated after any PLC frame is raised, so the next gap is measured from this
        // frame.
        _DecoderLastTimestamp = frame.Timestamp;
        _DecoderLastDuration = frame.Duration;
      }

      base.RaiseFrame(frame);
    }

    private int CalculateMissingDuration(AudioFrame frame) {
      // At 48000 Hz with a last timestamp of 0 and a last duration of 20 ms, a frame at timestamp
      // 1920 gives 1920*1000/48000 - 20 = 20 ms missing. A frame at 960 gives 0.
      return (_DecoderLastTimestamp == -1 || _DecoderLastDuration == -1) ? 0 : (int)((((frame.Timestamp - _DecoderLastTimestamp) * 1000) / Config.ClockRate) - _DecoderLastDuration);
    }

    protected AudioBuffer GeneratePlc(int duration) {
      return new AudioBuffer(
        _DataBufferPool.Take(SoundUtility.CalculateDataLength(duration, Config), OutputFormat.LittleEndian, true), 
        OutputFormat
      ) { GeneratedByPlc = true };
    }

    public long FramesDecoded {
      get {
        return _FramesDecoded.Value;
      }
    }

    protected override void DoProcessTrackStatsFromInput(MediaTrackStats trackStats) {
      base.DoProcessTrackStatsFromInput(trackStats);
      trackStats.FramesDecoded = FramesDecoded;
    }

    private static IDataBufferPool _DataBufferPool = BelneLio.DataBufferPool.GetTracer(typeof(AudioDecoder));
  }
}
