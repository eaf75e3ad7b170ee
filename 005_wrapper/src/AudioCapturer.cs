/*
 * Turns raw PCM chunks pushed by the caller into events carrying the chunk, its length in
 * milliseconds and a synthetic timestamp. StartCapturer fixes the first timestamp, and each chunk
 * advances it by its own length, so timestamps follow the amount of audio delivered rather than
 * arrival time. Events fire synchronously on the caller's thread.
 */
using System;
using System.Diagnostics;
using VALMEBEX.BelneLio;

namespace LSWrapperLibrary
{
    class AudioAvailableEventArgs : System.EventArgs
    {
        public int duration { get; set; }
        public byte[] data { get; set; }
        public long systemTimestamp { get; set; }

        public AudioAvailableEventArgs(int duration, byte[] data, long systemTimestamp)
        {
            this.duration = duration;
            this.data = data;
            this.systemTimestamp = systemTimestamp;
        }
    }

    class AudioCapturer
    {
        long _timeStamp;
        readonly int _bytesPerSecond;

        public AudioCapturer(int clockRate, int channelCount)
        {
            _bytesPerSecond = clockRate * channelCount * 2; // 16-bit PCM
        }

        public event EventHandler<AudioAvailableEventArgs> AudioDataAvailable;

        public void StartCapturer()
        {
            _timeStamp = ManagedStopwatch.GetTimestamp(); // 100-ns ticks, as AudioFrame.SystemTimestamp
        }
        public void ConsumeAudioData(byte[] buffer, int size)
        {
            OnAudioDataAvailable(buffer, size);
        }
        protected void OnAudioDataAvailable(byte[] buffer, int size)
        {
            // A partly filled buffer is copied into an exact-length array; when size equals the
            // buffer length, the caller's own array is passed on without a copy.
            if (size < buffer.Length)
            {
                var data = new byte[size];
                Buffer.BlockCopy(buffer, 0, data, 0, size);
                buffer = data;
            }
            // Example: 48000 Hz stereo gives 192000 bytes per second, so a 3840-byte chunk lasts
            // 20 ms and advances the timestamp by 200000 ticks; both divisions truncate.
            int duration = (int)(size * 1000L / _bytesPerSecond); // milliseconds, as AudioFrame.Duration
            AudioAvailableEventArgs evt = new AudioAvailableEventArgs(duration, buffer, _timeStamp);
            _timeStamp += size * 10000000L / _bytesPerSecond;
            var e = this.AudioDataAvailable;
            if (e != null)
            {
                e.Invoke(this, evt);
            }
        }

        public void Destroy()
        {

        }
    }
}
