using System.Collections.Generic;

namespace VALMEBEX.BelneLio {
  /// <summary>
  /// An audio branch.
  /// </summary>
  public class AudioBranch : MediaBranch<
    IAudioOutput,
    IAudioOutputCollection,
    IAudioInput,
    IAudioInputCollection,
    IAudioElement,
    AudioSource,
    AudioSink,
    AudioPipe,
    AudioTrack,
    AudioBranch,
    AudioFrame,
    AudioBuffer,
    AudioBufferCollection,
    AudioFormat
    >, IAudioElement {

    /// <summary>
    /// Gets the label.
    /// </summary>
    public override string Label {
      // The same label is used for every audio branch.
      get { return "Audio Branch"; }
    }

    /// <summary>
    /// Creates a new audio branch.
    /// </summary>
    public AudioBranch(AudioTrack[] tracks) : base(tracks) { }

    /// <summary>
    /// Creates a new array from the track list.
    /// </summary>
    /// <param name="tracks"></param>
    /// <returns></returns>
    protected override AudioTrack[] ArrayFromTracks(List<AudioTrack> tracks) {
      // ToArray copies, so later changes to the list do not alter the returned array.
      return tracks.ToArray();
    }
  }
}
