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

        public AudioCapturer()
        {
        }

        public event EventHandler<AudioAvailableEventArgs> AudioDataAvailable;

        public void StartCapturer()
        {
            _timeStamp = Stopwatch.GetTimestamp() * 10000L / Stopwatch.Frequency;
        }
        public void ConsumeAudioData(byte[] buffer, int size)
        {
            OnAudioDataAvailable(buffer, size);
        }
        protected void OnAudioDataAvailable(byte[] buffer, int size)
        {
            int duration = size * 10000 / (16 * 2 * 3);
            AudioAvailableEventArgs evt = new AudioAvailableEventArgs(duration, buffer, _timeStamp);
            _timeStamp += duration;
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
