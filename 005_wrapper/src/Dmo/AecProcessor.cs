// Stand-in for a Windows host feature: the Windows Voice Capture DSP (the "CWMAudioAEC" DirectX Media Object),
// which does echo cancellation in Windows itself. This stand-in has no binding to that DMO: it reports whether the
// DMO is present on this host and passes the microphone frames through unchanged. Off Windows it is not supported.
using System;

namespace VALMEBEX.BelneLio.Dmo
{
    /// <summary>
    /// The Windows DMO echo canceller (stand-in: see the file's top comment).
    /// </summary>
    public class AecProcessor : AecPipe
    {
        private const string VoiceCaptureDspClsid = "{745057c7-f353-4f2d-a7ee-58434477730e}";

        /// <summary>
        /// Whether the Windows voice capture DMO can run here: Windows, with the DMO registered.
        /// </summary>
        public static bool IsSupported()
        {
            if (Environment.OSVersion.Platform != PlatformID.Win32NT)
            {
                return false;
            }
            try
            {
                using (var key = Microsoft.Win32.Registry.ClassesRoot.OpenSubKey(@"CLSID\" + VoiceCaptureDspClsid))
                {
                    return key != null;
                }
            }
            catch (Exception)
            {
                return false;
            }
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
