// Stand-in for a Windows host feature: the Windows Voice Capture DSP (the "CWMAudioAEC" DirectX Media Object),
// which does echo cancellation in Windows itself. This stand-in has no binding to that DMO and passes the microphone
// frames through unchanged, so it never claims the host feature: IsSupported() is false everywhere, and AecContext
// uses the libspeexdsp canceller.
using System;

namespace VALMEBEX.BelneLio.Dmo
{
    /// <summary>
    /// The Windows DMO echo canceller (stand-in: see the file's top comment).
    /// </summary>
    public class AecProcessor : AecPipe
    {
        /// <summary>
        /// Whether the Windows voice capture DMO can run here: never, since this stand-in cancels nothing.
        /// </summary>
        public static bool IsSupported()
        {
            return false;
        }

        public override string Label
        {
            get { return "DMO Acoustic Echo Canceller"; }
        }

        public AecProcessor(AudioConfig config)
            : base(new Pcm.Format(config))
        {
        }

        protected override void ProcessSpeakerFrame(AudioFrame frame)
        {
        }

        protected override void DoProcessFrame(AudioFrame frame, AudioBuffer inputBuffer)
        {
            RaiseFrame(frame);
        }
    }
}
