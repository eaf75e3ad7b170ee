/*
 * Audio source that feeds caller-supplied PCM bytes into the media pipeline. DoStart creates an
 * AudioCapturer sized from the config's clock rate and channel count and subscribes a handler that
 * wraps each chunk as an AudioFrame, carrying the capturer's duration and timestamp, then raises
 * it. ConsumeAudioFrame pushes bytes into that capturer. Start and stop resolve immediately.
 */
using System;
using VALMEBEX.BelneLio;

namespace LSWrapperLibrary
{
    public class FMAudioSource : VALMEBEX.BelneLio.AudioSource
    {
        VALMEBEX.BelneLio.AudioConfig _config;

        public FMAudioSource(VALMEBEX.BelneLio.AudioConfig config):base(new VALMEBEX.BelneLio.Pcm.Format(config), 20)
        {
            _config = config;
        }
        public override string Label
        {
            get
            {
                return "FMAudioSource";
            }
        }
        AudioCapturer _Capture = null;

        public event Action<int, string> m_logCallBack;
        protected override VALMEBEX.BelneLio.Future<object> DoStart()
        {
            var result = new VALMEBEX.BelneLio.Promise<object>();

            // A fresh capturer on each start resets the timestamp base to the moment of starting.
            _Capture = new AudioCapturer(_config.ClockRate, _config.ChannelCount);
            _Capture.StartCapturer();
            _Capture.AudioDataAvailable += delegate (object sender, AudioAvailableEventArgs e)
            {

                    var db = VALMEBEX.BelneLio.DataBuffer.Wrap(e.data, true);

                    var ab = new VALMEBEX.BelneLio.AudioBuffer(db, OutputFormat);
                    var af = new VALMEBEX.BelneLio.AudioFrame(e.duration, ab);
                    af.SystemTimestamp = e.systemTimestamp;
                    RaiseFrame(af);
                
            };
            result.Resolve(null);

            return result;   
        }

        protected override VALMEBEX.BelneLio.Future<object> DoStop()
        {
            var result = new VALMEBEX.BelneLio.Promise<object>();
            _Capture.Destroy();
            _Capture = null;

            result.Resolve(null);

            return result;
        }

        public void ConsumeAudioFrame(byte[] buffer, int size)
        {
            // Valid only between DoStart and DoStop; otherwise _Capture is null and the call
            // throws.
            _Capture.ConsumeAudioData(buffer, size);
        }

        public void setLoggerHandler(Action<int, string> callback)
        {
            m_logCallBack = callback;
        }
    }
}
