namespace VALMEBEX.BelneLio {
  /// <summary>
  /// Base AEC processor pipe.
  /// </summary>
  public abstract class AecPipe : AudioPipe {
    /// <summary>
    /// Input and output formats are separate clones, so neither shares state with the caller's
    /// format or with each other.
    /// </summary>
    private IAudioInput _Speaker;

    /// <summary>
    /// Creates a new AEC pipe.
    /// </summary>
    /// <param name="format">The output format.</param>
    public AecPipe(AudioFormat format) : base(format.Clone(), format.Clone()) { }

    /// <summary>
    /// Called when a speaker frame is received.
    /// </summary>
    /// <param name="frame"></param>
    protected abstract void ProcessSpeakerFrame(AudioFrame frame);

    /// <summary>
    /// The speaker.
    /// </summary>
    /// <returns></returns>
    public IAudioInput Speaker {
      get {
        return _Speaker;
      }
      set {
        // An unchanged value is skipped so the handler is never attached twice; the old speaker is
        // detached before the new one is attached.
        if (_Speaker != value) {
          if (_Speaker != null) {
            _Speaker.OnProcessFrame -= Speaker_ProcessFrame;
          }
          _Speaker = value;
          if (_Speaker != null) {
            _Speaker.OnProcessFrame += Speaker_ProcessFrame;
          }
        }
      }
    }

    protected override void DoDestroy() {
      // Detaching stops the speaker from calling into a destroyed pipe.
      if (_Speaker != null) {
        _Speaker.OnProcessFrame -= Speaker_ProcessFrame;
        _Speaker = null;
      }
    }

    private void Speaker_ProcessFrame(AudioFrame frame) {
      ProcessSpeakerFrame(frame);
    }
  }
}
