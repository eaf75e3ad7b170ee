/*
 * Declares P/Invoke bindings to the native libspeexdsp echo canceller and preprocessor, all with
 * the C calling convention. Native states come back as IntPtr handles that must later go to the
 * matching destroy function. Sample buffers are marshalled as short arrays sized to the frame
 * given at init.
 */
using System;
using System.Runtime.InteropServices;

namespace VALMEBEX.BelneLio.AudioProcessing
{
    /// <summary>
    /// The libspeexdsp echo canceller and preprocessor (speex/speex_echo.h, speex/speex_preprocess.h).
    /// </summary>
    internal static class SpeexDsp
    {
        /// <summary>
        /// The library is resolved by this exact file name at the first call; if the loader cannot
        /// find it, a DllNotFoundException is thrown.
        /// </summary>
        private const string LibraryName = "libspeexdsp.so.1";

        /// <summary>
        /// Both request codes are 24, but each goes to a different control function, so they do not
        /// clash.
        /// </summary>
        public const int SPEEX_ECHO_SET_SAMPLING_RATE = 24;
        public const int SPEEX_PREPROCESS_SET_ECHO_STATE = 24;

        [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr speex_echo_state_init(int frameSize, int filterLength);

        [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr speex_echo_state_init_mc(int frameSize, int filterLength, int nbMic, int nbSpeakers);

        [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
        public static extern void speex_echo_state_destroy(IntPtr state);

        /// <summary>
        /// Both arrays must hold at least one frame of interleaved samples, as sized at init.
        /// </summary>
        [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
        public static extern void speex_echo_capture(IntPtr state, short[] rec, short[] output);

        [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
        public static extern void speex_echo_playback(IntPtr state, short[] play);

        [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int speex_echo_ctl(IntPtr state, int request, ref int value);

        [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr speex_preprocess_state_init(int frameSize, int samplingRate);

        [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
        public static extern void speex_preprocess_state_destroy(IntPtr state);

        [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int speex_preprocess_run(IntPtr state, short[] x);

        /// <summary>
        /// ptr is passed as a raw pointer; AecProcessor passes the echo state handle here.
        /// </summary>
        [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int speex_preprocess_ctl(IntPtr state, int request, IntPtr ptr);
    }
}
