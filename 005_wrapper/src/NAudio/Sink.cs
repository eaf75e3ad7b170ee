/*
 * Plays PCM by queueing each incoming buffer into an NAudio buffered provider that a WaveOutEvent
 * drains. The constructor creates and starts the device. If that throws, or if playback later
 * stops with an error, the provider reference is null and DoProcessFrame drops frames. A lock
 * guards the provider and device references across frame processing, the playback-stopped callback
 * and DoDestroy.
 */
using System;
using NAudio.Wave;

namespace VALMEBEX.BelneLio.NAudio
{
    /// <summary>
    /// Plays PCM frames on the default output device through NAudio. With no device (or no winmm, as off Windows)
    /// the frames are dropped after a warning, so the pipeline around the sink keeps running.
    /// </summary>
    public class Sink : AudioSink
    {
        private static readonly ILog _Log = Log.GetLogger(typeof(Sink));

        private const int BufferLength = 500; // ms queued for the device at most

        private readonly object _Lock = new object();
        private BufferedWaveProvider _Provider;
        private WaveOutEvent _WaveOut;

        public override string Label
        {
            get { return "NAudio Sink"; }
        }

        public Sink(AudioConfig config)
            : base(new Pcm.Format(config))
        {
            // The 16-bit format matches the PCM frames; at most 500 ms is held, and overflow is
            // discarded instead of blocking the caller.
            var provider = new BufferedWaveProvider(new WaveFormat(config.ClockRate, 16, config.ChannelCount))
            {
                BufferDuration = TimeSpan.FromMilliseconds(BufferLength),
                DiscardOnBufferOverflow = true
            };
            WaveOutEvent waveOut = null;
            try
            {
                waveOut = new WaveOutEvent();
                waveOut.PlaybackStopped += WaveOut_PlaybackStopped;
                waveOut.Init(provider);
                waveOut.Play();
                // The fields are set only after Play succeeds, so any failure leaves both null and
                // the sink dropping frames.
                _Provider = provider;
                _WaveOut = waveOut;
            }
            catch (Exception ex)
            {
                _Log.Warn("No audio output device; the sink drops its frames.", ex);
                if (waveOut != null)
                {
                    try
                    {
                        // Dispose failures are swallowed so that the original warning stands and
                        // construction still completes.
                        waveOut.Dispose();
                    }
                    catch (Exception)
                    {
                    }
                }
            }
        }

        private void WaveOut_PlaybackStopped(object sender, StoppedEventArgs e)
        {
            // A stop without an exception keeps the provider; only an error switches the sink to
            // dropping frames.
            if (e.Exception != null)
            {
                _Log.Warn("Audio output stopped; the sink drops its frames.", e.Exception);
                lock (_Lock)
                {
                    _Provider = null;
                }
            }
        }

        protected override void DoProcessFrame(AudioFrame frame, AudioBuffer inputBuffer)
        {
            lock (_Lock)
            {
                var provider = _Provider;
                if (provider != null)
                {
                    var data = inputBuffer.DataBuffer;
                    // The buffer's byte range is added as it is; when the device falls behind,
                    // overflow discard loses samples rather than letting latency grow past 500 ms.
                    provider.AddSamples(data.Data, data.Index, data.Length);
                }
            }
        }

        protected override void DoDestroy()
        {
            WaveOutEvent waveOut;
            lock (_Lock)
            {
                // The fields are cleared under the lock so that DoProcessFrame stops feeding at
                // once; the device itself is stopped outside the lock.
                waveOut = _WaveOut;
                _WaveOut = null;
                _Provider = null;
            }
            if (waveOut != null)
            {
                try
                {
                    // Unsubscribing before Stop keeps the handler from running during teardown.
                    waveOut.PlaybackStopped -= WaveOut_PlaybackStopped;
                    waveOut.Stop();
                    waveOut.Dispose();
                }
                catch (Exception ex)
                {
                    _Log.Warn("Could not close the audio output device.", ex);
                }
            }
        }
    }
}
