/*
 * Cancels echo with libspeexdsp. Speaker frames given to ProcessSpeakerFrame are regrouped into 10
 * ms blocks and fed to the canceller as the echo reference. Microphone frames in DoProcessFrame
 * are cut into the same blocks, run through the canceller and, for mono, the preprocessor, then
 * added as a new PCM buffer before the frame is raised. One lock guards both native states and the
 * speaker backlog across the two paths and DoDestroy. The states are created in the constructor
 * and freed in DoDestroy, after which both paths skip them.
 */
using System;

namespace VALMEBEX.BelneLio.AudioProcessing
{
    /// <summary>
    /// Acoustic echo canceller on libspeexdsp: the speaker's frames (what the output mixer sink plays) are the echo
    /// reference, removed from the microphone frames that pass through this pipe. Works in 10 ms blocks.
    /// </summary>
    public class AecProcessor : AecPipe
    {
        private static readonly ILog _Log = Log.GetLogger(typeof(AecProcessor));

        private const int TailLength = 200; // ms of echo the filter covers
        private const int BlockLength = 10; // ms per block

        private readonly object _Lock = new object();
        private readonly int _ClockRate;
        private readonly int _ChannelCount;
        private readonly int _BlockSamples; // interleaved samples per block
        private readonly short[] _MicBlock;
        private readonly short[] _OutBlock;
        private readonly short[] _SpeakerBlock;
        private short[] _Speaker; // speaker samples waiting for a full block
        /// <summary>
        /// Counts the valid samples at the start of _Speaker; the rest of the array is spare room.
        /// </summary>
        private int _SpeakerCount;
        private IntPtr _Echo;
        private IntPtr _Preprocess;
        /// <summary>
        /// Each warning is logged at most once per instance, so a lasting mismatch does not flood
        /// the log.
        /// </summary>
        private bool _WarnedUnaligned;
        private bool _WarnedSpeakerFormat;

        public override string Label
        {
            get { return "Speex Acoustic Echo Canceller"; }
        }

        public AecProcessor(AudioConfig config)
            : base(new Pcm.Format(config))
        {
            _ClockRate = config.ClockRate;
            _ChannelCount = config.ChannelCount;

            // At 48000 Hz stereo, a block is 480 samples per channel or 960 interleaved samples;
            // the speaker backlog starts with room for four blocks.
            var frameSize = _ClockRate * BlockLength / 1000;
            _BlockSamples = frameSize * _ChannelCount;
            _MicBlock = new short[_BlockSamples];
            _OutBlock = new short[_BlockSamples];
            _SpeakerBlock = new short[_BlockSamples];
            _Speaker = new short[_BlockSamples * 4];

            // The filter length is in samples per channel: 200 ms at 48000 Hz gives 9600.
            var filterLength = _ClockRate * TailLength / 1000;
            // Mono uses the single-channel state; any other count uses the multichannel state with
            // as many speaker channels as microphone channels.
            _Echo = _ChannelCount == 1
                ? SpeexDsp.speex_echo_state_init(frameSize, filterLength)
                : SpeexDsp.speex_echo_state_init_mc(frameSize, filterLength, _ChannelCount, _ChannelCount);
            if (_Echo == IntPtr.Zero)
            {
                throw new Exception("Could not create the speex echo canceller.");
            }
            var rate = _ClockRate;
            // Passed by ref because the native control call takes a pointer to the value.
            SpeexDsp.speex_echo_ctl(_Echo, SpeexDsp.SPEEX_ECHO_SET_SAMPLING_RATE, ref rate);

            if (_ChannelCount == 1)
            {
                // residual echo suppression (the preprocessor is mono only)
                _Preprocess = SpeexDsp.speex_preprocess_state_init(frameSize, _ClockRate);
                if (_Preprocess != IntPtr.Zero)
                {
                    // Linking the preprocessor to the echo state lets it suppress residual echo;
                    // if the preprocessor could not be created, blocks get echo cancellation only.
                    SpeexDsp.speex_preprocess_ctl(_Preprocess, SpeexDsp.SPEEX_PREPROCESS_SET_ECHO_STATE, _Echo);
                }
            }
        }

        protected override void ProcessSpeakerFrame(AudioFrame frame)
        {
            var buffer = frame.LastBuffer;
            // Missing or non-PCM buffers are not used as reference at all.
            if (buffer == null || buffer.Format == null || !buffer.Format.IsPcm)
            {
                return;
            }
            // Reference samples must match the microphone format exactly, because blocks are
            // counted in interleaved samples of that format.
            if (buffer.Format.ClockRate != _ClockRate || buffer.Format.ChannelCount != _ChannelCount)
            {
                if (!_WarnedSpeakerFormat)
                {
                    _WarnedSpeakerFormat = true;
                    _Log.Warn(String.Format("Speaker frames ({0}) do not match the echo canceller's format ({1}Hz/{2}); they are not used.", buffer.Format, _ClockRate, _ChannelCount));
                }
                return;
            }

            // The conversion happens outside the lock to keep the locked section short.
            var samples = ReadSamples(buffer.DataBuffer);
            lock (_Lock)
            {
                if (_Echo == IntPtr.Zero)
                {
                    return;
                }
                // The backlog grows only when the old and new samples together exceed it, and it
                // never shrinks.
                if (_SpeakerCount + samples.Length > _Speaker.Length)
                {
                    Array.Resize(ref _Speaker, _SpeakerCount + samples.Length);
                }
                Array.Copy(samples, 0, _Speaker, _SpeakerCount, samples.Length);
                _SpeakerCount += samples.Length;

                var offset = 0;
                // With 960-sample blocks, 300 left over plus 2000 new gives 2300: two blocks go to
                // the canceller and 380 samples stay for the next call.
                while (_SpeakerCount - offset >= _BlockSamples)
                {
                    Array.Copy(_Speaker, offset, _SpeakerBlock, 0, _BlockSamples);
                    SpeexDsp.speex_echo_playback(_Echo, _SpeakerBlock);
                    offset += _BlockSamples;
                }
                _SpeakerCount -= offset;
                // The leftover samples move to the front so that the next call appends after them.
                Array.Copy(_Speaker, offset, _Speaker, 0, _SpeakerCount);
            }
        }

        protected override void DoProcessFrame(AudioFrame frame, AudioBuffer inputBuffer)
        {
            var samples = ReadSamples(inputBuffer.DataBuffer);
            lock (_Lock)
            {
                if (_Echo != IntPtr.Zero)
                {
                    var offset = 0;
                    // Whole blocks are processed in place within samples; a trailing partial block
                    // stays as captured.
                    for (; offset + _BlockSamples <= samples.Length; offset += _BlockSamples)
                    {
                        Array.Copy(samples, offset, _MicBlock, 0, _BlockSamples);
                        SpeexDsp.speex_echo_capture(_Echo, _MicBlock, _OutBlock);
                        if (_Preprocess != IntPtr.Zero)
                        {
                            SpeexDsp.speex_preprocess_run(_Preprocess, _OutBlock);
                        }
                        Array.Copy(_OutBlock, 0, samples, offset, _BlockSamples);
                    }
                    if (offset != samples.Length && !_WarnedUnaligned)
                    {
                        _WarnedUnaligned = true;
                        _Log.Warn(String.Format("Microphone frames are not a multiple of {0} ms; the remainder passes unprocessed.", BlockLength));
                    }
                }
            }

            // The output is built from samples whether or not the echo state exists, at two bytes
            // per sample.
            var output = DataBuffer.Allocate(samples.Length * 2, true);
            for (var i = 0; i < samples.Length; i++)
            {
                SoundUtility.WritePcmShort(samples[i], output.Data, output.Index + i * 2);
            }
            // The processed samples go on in OutputFormat as a new buffer before the frame is
            // raised onward.
            frame.AddBuffer(new AudioBuffer(output, OutputFormat));
            RaiseFrame(frame);
        }

        protected override void DoDestroy()
        {
            // Native states are freed under the lock so that neither processing path is inside a
            // call on them. The preprocessor goes first because it was given the echo state.
            // Zeroing the handles makes later calls skip them and makes a second destroy do
            // nothing.
            base.DoDestroy();
            lock (_Lock)
            {
                if (_Preprocess != IntPtr.Zero)
                {
                    SpeexDsp.speex_preprocess_state_destroy(_Preprocess);
                    _Preprocess = IntPtr.Zero;
                }
                if (_Echo != IntPtr.Zero)
                {
                    SpeexDsp.speex_echo_state_destroy(_Echo);
                    _Echo = IntPtr.Zero;
                }
            }
        }

        private static short[] ReadSamples(DataBuffer dataBuffer)
        {
            // An odd trailing byte is ignored.
            var samples = new short[dataBuffer.Length / 2];
            for (var i = 0; i < samples.Length; i++)
            {
                samples[i] = SoundUtility.ReadPcmShort(dataBuffer.Data, dataBuffer.Index + i * 2);
            }
            return samples;
        }
    }
}
