namespace VALMEBEX.BelneLio {
  /// <summary>
  /// A base class for audio depacketizers.
  /// </summary>
  public abstract class AudioDepacketizer : AudioPipe {
    /// <summary>
    /// Clones so the caller's format object is never modified.
    /// </summary>
    private static AudioFormat CloneFormat(AudioFormat format, bool isPacketized, bool littleEndian) {
      var clone = format.Clone();
      clone.IsPacketized = isPacketized;
      clone.LittleEndian = littleEndian;
      return clone;
    }

    private static AudioFormat PrepareInputFormat(AudioFormat format) {
      // A null format stays null.
      if (format != null) {
        // Input is always marked packetized and big-endian.
        return CloneFormat(format, true, false);
      }
      return null;
    }

    private static AudioFormat PrepareOutputFormat(AudioFormat format) {
      if (format != null) {
        // Output is unpacketized and keeps the format's own byte order.
        return CloneFormat(format, false, format.LittleEndian);
      }
      return null;
    }

    private AtomicLong _FramesReceived = new AtomicLong();

    protected override bool AllowDiagnosticTimer {
      get {
        return false;
      }
    }

    /// <summary>
    /// Creates a new audio depacketizer.
    /// </summary>
    /// <param name="format">The non-packetized format.</param>
    public AudioDepacketizer(AudioFormat format)
      : base(PrepareInputFormat(format), PrepareOutputFormat(format)) { }

    /// <summary>
    /// Creates a new audio depacketizer.
    /// </summary>
    /// <param name="inputFormat">The packetized format.</param>
    /// <param name="outputFormat">The non-packetized format.</param>
    public AudioDepacketizer(AudioFormat inputFormat, AudioFormat outputFormat)
      : base(PrepareInputFormat(inputFormat), PrepareOutputFormat(outputFormat)) { }

    /// <summary>
    /// Creates a new audio depacketizer.
    /// </summary>
    /// <param name="input">The input.</param>
    public AudioDepacketizer(IAudioOutput input)
      : base(PrepareInputFormat(input.OutputFormat), PrepareOutputFormat(input.OutputFormat)) {
      // Formats come from the input's output format, and the input is connected at once.
      AddInput(input);
    }

   /// <summary>
   /// Raises a frame.
   /// </summary>
   /// <param name="frame">The frame.</param>
    protected override void RaiseFrame(AudioFrame frame) {
      // Counts frames this stage emits; track stats report the count as FramesReceived.
      _FramesReceived.Increment();

      base.RaiseFrame(frame);
    }

    public long FramesReceived {
      get {
        return _FramesReceived.Value;
      }
    }

    protected override void DoProcessTrackStatsFromInput(MediaTrackStats trackStats) {
      base.DoProcessTrackStatsFromInput(trackStats);
      trackStats.FramesReceived = FramesReceived;
    }
  }
}
