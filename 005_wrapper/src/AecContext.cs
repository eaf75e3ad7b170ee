/*
 * Echo-cancellation context that picks its processor when asked to create one and sends mixed
 * output to an NAudio sink. The configuration given to the constructor is kept for the processor
 * factory, while the sink uses the configuration passed to its own factory call.
 */
using VALMEBEX.BelneLio;

namespace LSWrapperLibrary
{
    public class AecContext : VALMEBEX.BelneLio.AecContext
    {
        protected AudioConfig _audioConfig;

        public AecContext(VALMEBEX.BelneLio.AudioConfig config) : base()
        {
            _audioConfig = config;
        }

        protected override VALMEBEX.BelneLio.AecPipe CreateProcessor()
        {

            // A null configuration falls back to 48000 Hz mono, and the fallback is stored so
            // later calls reuse it.
            if (_audioConfig == null)
            {
                _audioConfig = new VALMEBEX.BelneLio.AudioConfig(48000, 1);
            }
            // The Dmo processor is chosen when it reports support; otherwise the AudioProcessing
            // implementation gets the same configuration.
            if (VALMEBEX.BelneLio.Dmo.AecProcessor.IsSupported())
            {
                return new VALMEBEX.BelneLio.Dmo.AecProcessor(_audioConfig);
            }
            else
            {
                return new VALMEBEX.BelneLio.AudioProcessing.AecProcessor(_audioConfig);
            }
        }
        protected override VALMEBEX.BelneLio.AudioSink CreateOutputMixerSink(VALMEBEX.BelneLio.AudioConfig config)
        {
            return new VALMEBEX.BelneLio.NAudio.Sink(config);
        }
    }
}
