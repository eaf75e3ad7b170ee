using System.Collections.Generic;

namespace VALMEBEX.BelneLio {
  /// <summary>
  /// A collection of audio buffers.
  /// </summary>
  public class AudioBufferCollection : MediaBufferCollection<AudioBuffer, AudioBufferCollection, AudioFormat> {
    /// <summary>
    /// Converts the list to an array.
    /// </summary>
    protected override AudioBuffer[] ArrayFromList(List<AudioBuffer> list) {
      // ToArray copies, so the returned array is independent of the list.
      return list.ToArray();
    }

    /// <summary>
    /// Creates a new collection.
    /// </summary>
    /// <returns></returns>
    protected override AudioBufferCollection CreateCollection() {
      // Lets the generic base create collections of this concrete type.
      return new AudioBufferCollection();
    }
  }
}
