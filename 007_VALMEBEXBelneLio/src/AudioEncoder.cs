namespace VALMEBEX.BelneLio {
  public abstract class AudioEncoder : AudioPipe {
    /// <summary>
    /// -1 means unset, and the output bitrate getters then fall back to the input bitrate.
    /// </summary>
    private int _MinBitrate = -1;
    private int _MaxBitrate = -1;
    private int _TargetBitrate = -1;
    private int _Bitrate = -1;

    private AtomicLong _FramesEncoded = new AtomicLong();

    /// <summary>
    /// Gets the minimum codec bitrate.
    /// </summary>
    /// <returns></returns>
    public virtual int MinCodecBitrate {
      get {
        var outputFormat = OutputFormat;
        // With no output format, the codec range is 0 to -1.
        return outputFormat == null ? 0 : outputFormat.MinBitrate;
      }
    }

    /// <summary>
    /// Gets the maximum codec bitrate.
    /// </summary>
    /// <returns></returns>
    public virtual int MaxCodecBitrate {
      get {
        var outputFormat = OutputFormat;
        return outputFormat == null ? -1 : outputFormat.MaxBitrate;
      }
    }

    public bool StaticOutputBitrate { get; set; }

    /// <summary>
    /// Gets the minimum output bitrate.
    /// </summary>
    /// <returns></returns>
    public override int MinOutputBitrate {
      get {
        // StaticOutputBitrate reports the codec's own limits instead of the desired ones.
        int min = StaticOutputBitrate ? MinCodecBitrate : MinBitrate;
        if (min == -1) {
          min = MinInputBitrate;
        }
        return min;
      } protected set {
        // Writes the desired minimum, not the codec limit.
        MinBitrate = value;
      }
    }

    /// <summary>
    /// Gets the minimum desired bitrate; bitrate is not guaranteed.
    /// </summary>
    /// <returns></returns>
    public virtual int MinBitrate {
      get {
        return ConstraintUtility.Max(_MinBitrate, MinCodecBitrate);
      }
      set {
        _MinBitrate = value;
      }
    }

    /// <summary>
    /// Gets the maximum output bitrate.
    /// </summary>
    /// <returns></returns>
    public override int MaxOutputBitrate {
      get {
        int max = StaticOutputBitrate ? MaxCodecBitrate : MaxBitrate;
        if (max == -1) {
          max = MaxInputBitrate;
        }
        return max;
      } protected set {
        MaxBitrate = value;
      }
    }

    /// <summary>
    /// Gets the maximum desired bitrate; bitrate is not guaranteed.
    /// </summary>
    /// <returns></returns>
    public virtual int MaxBitrate {
      get {
        return ConstraintUtility.Min(_MaxBitrate, MaxCodecBitrate);
      }
      set {
        _MaxBitrate = value;
      }
    }

    /// <summary>
    /// Gets the target output bitrate.
    /// </summary>
    /// <returns></returns>
    public override int TargetOutputBitrate {
      get {
        return TargetBitrate;
      }
      protected set {
        TargetBitrate = value;
      }
    }

    /// <summary>
    /// Gets the target desired bitrate; bitrate is not guaranteed.
    /// </summary>
    /// <returns></returns>
    public virtual int TargetBitrate {
      get {
        // The stored target is left as set; limits apply only when it is read.
        return ConstraintUtility.ClampMin(_TargetBitrate, MinOutputBitrate, MaxOutputBitrate);
      }
      set {
        _TargetBitrate = value;
      }
    }

    /// <summary>
    /// Gets the actual bitrate that is being used by the encoder.
    /// </summary>
    /// <returns></returns>
    public virtual int Bitrate {
      get {
        // Uses the codec range, not the desired range, as its limits.
        return ConstraintUtility.ClampMin(_Bitrate, MinCodecBitrate, MaxCodecBitrate);
      }
      protected set {
        // OnBitrateChange fires only on a real change. The handler is copied first, so an
        // unsubscribe between the check and the call cannot cause a null call.
        if (_Bitrate != value) {
          _Bitrate = value;
          var onBitrateChange = OnBitrateChange;
          if (onBitrateChange != null) {
            onBitrateChange();
          }
        }
      }
    }

    /// <summary>
    /// Called when the bitrate changes.
    /// </summary>
    public event Action0 OnBitrateChange;

    protected override bool CanChangeBitrate {
      get {
        // Fixed-bitrate codecs and a missing output format both disallow changes.
        return OutputFormat != null && !OutputFormat.IsFixedBitrate;
      }
    }

    /// <summary>
    /// Creates a new audio encoder.
    /// </summary>
    /// <param name="inputFormat">The input format.</param>
    /// <param name="outputFormat">The output format.</param>
    public AudioEncoder(AudioFormat inputFormat, AudioFormat outputFormat)
      : base(inputFormat, outputFormat) { }

    /// <summary>
    /// Raises a frame.
    /// </summary>
    /// <param name="frame">The frame.</param>
    protected override void RaiseFrame(AudioFrame frame) {
      _FramesEncoded.Increment();

      base.RaiseFrame(frame);
    }

    public long FramesEncoded {
      get {
        return _FramesEncoded.Value;
      }
    }

    protected override void DoProcessTrackStatsFromOutput(MediaTrackStats trackStats) {
      base.DoProcessTrackStatsFromOutput(trackStats);
      // Stats report the desired minimum and maximum alongside the actual bitrate.
      trackStats.MinBitrate = MinBitrate;
      trackStats.MaxBitrate = MaxBitrate;
      trackStats.Bitrate = Bitrate;
      trackStats.FramesEncoded = FramesEncoded;
    }
  }
}
