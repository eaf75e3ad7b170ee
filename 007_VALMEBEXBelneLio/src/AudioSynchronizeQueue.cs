/*
 * Binds the generic synchronize queue to audio types, passing the audio stream type and the frame
 * callback through to the base.
 */
namespace VALMEBEX.BelneLio {
    internal class AudioSynchronizeQueue : SynchronizeQueue<AudioBuffer, AudioBufferCollection, AudioFormat, AudioFrame> {

        public AudioSynchronizeQueue(Action1<AudioFrame> raiseFrame)
            : base(StreamType.Audio, raiseFrame) {
        }
    }
}
