/*
 * Wraps one libopus encoder or decoder handle through P/Invoke, turning pooled 16-bit PCM buffers
 * into Opus packets and back. The constructor creates the native state, and SetEncoderConfig and
 * the Bitrate setter push encoder settings through opus_encoder_ctl. Encode or Decode moves one
 * buffer through opus_encode or opus_decode, and Destroy frees the handle. Each method that
 * touches the handle holds one per-instance lock and first checks that the handle is non-zero and
 * of the right kind, so calls after Destroy or on the wrong kind return null or an error code
 * instead of reaching libopus. Failures are logged with libopus's own error text.
 */
using System;
using System.Runtime.InteropServices;

namespace VALMEBEX.BelneLio.Opus
{
    /// <summary>
    /// A libopus encoder or decoder instance.
    /// </summary>
    [System.Security.SuppressUnmanagedCodeSecurity]
    public class Native
    {
        private const string LibraryName = "libopus.so.0";

        /// <summary>
        /// libopus calls return OpusOK on success. SetEncoderConfig also returns OpusBadArg itself,
        /// for a null config or a handle that is not a live encoder.
        /// </summary>
        private const int OpusOK = 0;
        private const int OpusBadArg = -1;

        /// <summary>
        /// Request codes passed as the second argument of opus_encoder_ctl. SetEncoderConfig pairs
        /// each with one NativeEncoderConfig field; OpusSetBitrateRequest is used by the Bitrate
        /// property instead.
        /// </summary>
        private const int OpusSetApplicationRequest = 4000;
        private const int OpusSetBitrateRequest = 4002;
        private const int OpusSetMaxBandwidthRequest = 4004;
        private const int OpusSetVbrRequest = 4006;
        private const int OpusSetBandwidthRequest = 4008;
        private const int OpusSetComplexityRequest = 4010;
        private const int OpusSetInbandFecRequest = 4012;
        private const int OpusSetPacketLossPercRequest = 4014;
        private const int OpusSetDtxRequest = 4016;
        private const int OpusSetVbrConstraintRequest = 4020;
        private const int OpusSetForceChannelsRequest = 4022;
        private const int OpusSetSignalRequest = 4024;
        private const int OpusSetExpertFrameDurationRequest = 4040;
        private const int OpusSetPredictionDisabledRequest = 4042;

        // largest packet opus_encode can produce for one frame (RFC 6716: 1275 bytes per frame, up to 3 frames)
        private const int MaxPacketSize = 4000;

        // longest frame a packet can carry
        private const double MaxFrameDuration = 120;

        /// <summary>
        /// Every import binds to the library named in LibraryName with the C calling convention.
        /// The handle they take is the pointer from a create call and must not be used after the
        /// matching destroy call.
        /// </summary>
        [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr opus_encoder_create(int fs, int channels, int application, out int error);

        [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
        private static extern void opus_encoder_destroy(IntPtr st);

        [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
        private static extern int opus_encoder_ctl(IntPtr st, int request, int value);

        [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
        private static extern unsafe int opus_encode(IntPtr st, short* pcm, int frameSize, byte* data, int maxDataBytes);

        [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr opus_decoder_create(int fs, int channels, out int error);

        [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
        private static extern void opus_decoder_destroy(IntPtr st);

        [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
        private static extern unsafe int opus_decode(IntPtr st, byte* data, int len, short* pcm, int frameSize, int decodeFec);

        [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr opus_strerror(int error);

        /// <summary>
        /// Both statics are shared by all instances; buffers taken from the pool are freed back on
        /// every failure path below.
        /// </summary>
        private static ILog _log = Log.GetLogger(typeof(Native));
        private static IDataBufferPool _DataBufferPool = DataBufferPool.GetTracer(typeof(Native));

        /// <summary>
        /// Guards _State and serializes the native calls that use it, so Destroy cannot free the
        /// handle while Encode, Decode or a ctl call is using it.
        /// </summary>
        private readonly object _Lock = new object();
        /// <summary>
        /// Zero means no live handle: either creation failed or Destroy has run.
        /// </summary>
        private IntPtr _State;
        private bool _IsEncoder;
        private int _ClockRate;
        private int _Channels;
        /// <summary>
        /// Frame duration in ms, used only by Decode to size PLC and FEC requests; Encode derives
        /// its frame size from the input length instead.
        /// </summary>
        private double _PacketTime;
        /// <summary>
        /// Last value accepted by the setter, in kbps; it reads 0 until the setter first succeeds.
        /// </summary>
        private int _Bitrate;

        /// <summary>
        /// Gets or sets the encoder's target bitrate in kbps.
        /// </summary>
        public int Bitrate
        {
            get { return _Bitrate; }
            set
            {
                // Zero and negative values are ignored without logging.
                if (value <= 0)
                {
                    return;
                }
                lock (_Lock)
                {
                    // On a decoder or a destroyed handle the value is only stored. libopus takes
                    // bits per second, so 64 kbps is sent as 64000.
                    if (_IsEncoder && _State != IntPtr.Zero)
                    {
                        var result = opus_encoder_ctl(_State, OpusSetBitrateRequest, value * 1000);
                        // On failure the stored value is left unchanged, so the getter keeps the
                        // last value that was accepted.
                        if (result != OpusOK)
                        {
                            _log.Error(string.Format("Could not set Opus bitrate to {0}kbps. {1}", value.ToString(), ErrorMessage(result)));
                            return;
                        }
                    }
                    _Bitrate = value;
                }
            }
        }

        /// <summary>
        /// Creates an Opus encoder or decoder.
        /// </summary>
        /// <param name="isEncoder">Whether to create an encoder (else a decoder).</param>
        /// <param name="clockRate">The sampling rate (8000, 12000, 16000, 24000 or 48000).</param>
        /// <param name="channels">The channel count (1 or 2).</param>
        /// <param name="packetTime">The frame duration in milliseconds.</param>
        public Native(bool isEncoder, int clockRate, int channels, double packetTime)
        {
            _IsEncoder = isEncoder;
            _ClockRate = clockRate;
            _Channels = channels;
            _PacketTime = packetTime;

            int error;
            if (isEncoder)
            {
                // The encoder starts with the default application of a fresh NativeEncoderConfig;
                // SetEncoderConfig can change it later.
                _State = opus_encoder_create(clockRate, channels, new NativeEncoderConfig().Application, out error);
            }
            else
            {
                _State = opus_decoder_create(clockRate, channels, out error);
            }

            // A zero handle counts as failure even when the error code is OpusOK. The field is
            // zeroed before throwing, so the instance reads as not live.
            if (error != OpusOK || _State == IntPtr.Zero)
            {
                _State = IntPtr.Zero;
                throw new Exception(string.Format("Could not create Opus {0} ({1}Hz, {2} channel(s)). {3}", isEncoder ? "encoder" : "decoder", clockRate.ToString(), channels.ToString(), ErrorMessage(error)));
            }
        }

        /// <summary>
        /// Applies the encoder settings.
        /// </summary>
        /// <returns>0 on success, else the first libopus error code.</returns>
        public int SetEncoderConfig(NativeEncoderConfig config)
        {
            // Validation failures return OpusBadArg without logging.
            if (config == null)
            {
                return OpusBadArg;
            }

            lock (_Lock)
            {
                if (!_IsEncoder || _State == IntPtr.Zero)
                {
                    return OpusBadArg;
                }

                // Settings go out in this fixed order and stop at the first failure. Later
                // settings are not sent, the ones before it stay applied, and the failing code is
                // returned.
                var result = Control(OpusSetApplicationRequest, config.Application, "application");
                if (result == OpusOK)
                {
                    result = Control(OpusSetSignalRequest, config.Signal, "signal");
                }
                // MaxBandwidth is skipped when it holds OpusAuto.Value, so the encoder keeps its
                // current maximum bandwidth. Every other setting is sent whatever its value.
                if (result == OpusOK && config.MaxBandwidth != OpusAuto.Value)
                {
                    result = Control(OpusSetMaxBandwidthRequest, config.MaxBandwidth, "maximum bandwidth");
                }
                if (result == OpusOK)
                {
                    result = Control(OpusSetBandwidthRequest, config.Bandwidth, "bandwidth");
                }
                if (result == OpusOK)
                {
                    result = Control(OpusSetForceChannelsRequest, config.ForceChannels, "forced channels");
                }
                if (result == OpusOK)
                {
                    result = Control(OpusSetDtxRequest, config.Dtx, "DTX");
                }
                if (result == OpusOK)
                {
                    result = Control(OpusSetComplexityRequest, config.Complexity, "complexity");
                }
                if (result == OpusOK)
                {
                    result = Control(OpusSetInbandFecRequest, config.ForwardErrorCorrection, "in-band FEC");
                }
                if (result == OpusOK)
                {
                    result = Control(OpusSetPacketLossPercRequest, config.PacketLossPercent, "packet loss percentage");
                }
                if (result == OpusOK)
                {
                    result = Control(OpusSetVbrRequest, config.IsVbr, "VBR");
                }
                if (result == OpusOK)
                {
                    result = Control(OpusSetVbrConstraintRequest, config.UseConstrainedVBR, "constrained VBR");
                }
                if (result == OpusOK)
                {
                    result = Control(OpusSetExpertFrameDurationRequest, config.ExpertFrameDuration, "expert frame duration");
                }
                if (result == OpusOK)
                {
                    result = Control(OpusSetPredictionDisabledRequest, config.IsPredictionDisabled, "prediction disabled");
                }
                return result;
            }
        }

        /// <summary>
        /// Takes no lock and does not check _State. Callers must hold _Lock and have checked for a
        /// live encoder, as SetEncoderConfig does. libopus's code is returned unchanged after
        /// logging.
        /// </summary>
        private int Control(int request, int value, string name)
        {
            var result = opus_encoder_ctl(_State, request, value);
            if (result != OpusOK)
            {
                _log.Error(string.Format("Could not set Opus encoder {0} to {1}. {2}", name, value.ToString(), ErrorMessage(result)));
            }
            return result;
        }

        /// <summary>
        /// Encodes a buffer of interleaved 16-bit PCM (one Opus frame: 2.5, 5, 10, 20, 40 or 60 ms).
        /// </summary>
        /// <returns>The Opus packet, or <c>null</c> on failure.</returns>
        public unsafe AudioBuffer Encode(AudioBuffer buffer, AudioFormat outputFormat)
        {
            // A null buffer returns null without logging.
            if (buffer == null)
            {
                return null;
            }

            lock (_Lock)
            {
                if (!_IsEncoder || _State == IntPtr.Zero)
                {
                    return null;
                }

                var input = buffer.DataBuffer;
                // Samples per channel come from the byte count, at 2 bytes per sample times the
                // channel count. For example, 20 ms of 48 kHz stereo is 3840 bytes, and 3840 / 4 =
                // 960. Leftover bytes that don't fill a whole group are ignored.
                var frameSize = input.Length / (2 * _Channels);
                // Input shorter than one sample per channel is rejected before a buffer is taken.
                if (frameSize == 0)
                {
                    return null;
                }

                // The output comes from the pool sized to MaxPacketSize, which is the same limit
                // handed to opus_encode.
                var output = _DataBufferPool.Take(MaxPacketSize);
                int length;
                // Pinning keeps both arrays in place for the native call. Each pointer is offset
                // by its buffer's Index so libopus sees the buffer's own start.
                fixed (byte* inputBytes = input.Data)
                fixed (byte* outputBytes = output.Data)
                {
                    length = opus_encode(_State, (short*)(inputBytes + input.Index), frameSize, outputBytes + output.Index, MaxPacketSize);
                }

                // A negative return is a libopus error code; the pooled buffer is freed before
                // logging.
                if (length < 0)
                {
                    output.Free();
                    _log.Error(string.Format("Could not encode Opus frame ({0} samples per channel). {1}", frameSize.ToString(), ErrorMessage(length)));
                    return null;
                }

                // The packet is the first length bytes of the pooled buffer, tagged with the
                // caller's format.
                return new AudioBuffer(output.Subset(0, length), outputFormat);
            }
        }

        /// <summary>
        /// Decodes an Opus packet to interleaved 16-bit PCM. With no packet, conceals one lost frame (PLC);
        /// with <paramref name="fec"/>, recovers the frame before this packet from its in-band FEC data.
        /// </summary>
        /// <returns>The PCM, or <c>null</c> on failure.</returns>
        public unsafe AudioBuffer Decode(AudioBuffer encodedBuffer, AudioFormat outputFormat, bool fec)
        {
            lock (_Lock)
            {
                if (_IsEncoder || _State == IntPtr.Zero)
                {
                    return null;
                }

                // A null buffer and an empty one both count as a lost packet and lead to
                // concealment.
                var input = encodedBuffer == null ? null : encodedBuffer.DataBuffer;
                if (input != null && input.Length == 0)
                {
                    input = null;
                }

                // PLC and FEC must be asked for exactly one frame; a packet can hold up to 120ms
                int frameSize;
                if (input == null || fec)
                {
                    // Asks for one frame of the configured duration. For example, 48000 Hz at 20
                    // ms gives 48000 * 20 / 1000 = 960 samples per channel.
                    frameSize = (int)(_ClockRate * _PacketTime / 1000);
                }
                else
                {
                    // A normal packet gets room for the 120 ms maximum: at 48000 Hz that is 5760
                    // samples per channel, whatever frame count the packet holds.
                    frameSize = (int)(_ClockRate * MaxFrameDuration / 1000);
                }

                // The size is samples times channels times 2, so 5760 stereo samples need 23040
                // bytes. outputFormat must be non-null here, because its LittleEndian flag is
                // read.
                var output = _DataBufferPool.Take(frameSize * _Channels * 2, outputFormat.LittleEndian);
                int samples;
                fixed (byte* outputBytes = output.Data)
                {
                    if (input == null)
                    {
                        // Null data with length 0 asks libopus to conceal the missing frame. The
                        // FEC flag is 0 because there is no packet to recover it from.
                        samples = opus_decode(_State, null, 0, (short*)(outputBytes + output.Index), frameSize, 0);
                    }
                    else
                    {
                        fixed (byte* inputBytes = input.Data)
                        {
                            samples = opus_decode(_State, inputBytes + input.Index, input.Length, (short*)(outputBytes + output.Index), frameSize, fec ? 1 : 0);
                        }
                    }
                }

                // Zero samples also returns null, but only negative results, which are libopus
                // errors, are logged.
                if (samples <= 0)
                {
                    output.Free();
                    if (samples < 0)
                    {
                        _log.Error(string.Format("Could not decode Opus frame{0}. {1}", fec ? " (FEC)" : (input == null ? " (PLC)" : ""), ErrorMessage(samples)));
                    }
                    return null;
                }

                // The result is trimmed to what was decoded: 960 stereo samples give 960 * 2 * 2 =
                // 3840 bytes.
                return new AudioBuffer(output.Subset(0, samples * _Channels * 2), outputFormat);
            }
        }

        /// <summary>
        /// Releases the native encoder or decoder.
        /// </summary>
        public void Destroy()
        {
            // A second call does nothing, because the handle is zeroed after the first. Later
            // Encode, Decode and ctl paths see the zero and return early.
            lock (_Lock)
            {
                if (_State != IntPtr.Zero)
                {
                    // The destroy function must match the create function that made the handle, so
                    // _IsEncoder selects it.
                    if (_IsEncoder)
                    {
                        opus_encoder_destroy(_State);
                    }
                    else
                    {
                        opus_decoder_destroy(_State);
                    }
                    _State = IntPtr.Zero;
                }
            }
        }

        private static string ErrorMessage(int error)
        {
            // The returned C string is read but not freed here. A zero pointer falls back to the
            // bare error code.
            var message = opus_strerror(error);
            return message == IntPtr.Zero ? ("Error " + error.ToString() + ".") : Marshal.PtrToStringAnsi(message);
        }
    }
}
