/*
 * Wraps libvpx through P/Invoke as one VP8 or VP9 encoder or decoder, chosen at construction. The
 * constructor allocates and zeroes an unmanaged context block. The codec is initialized lazily on
 * the first Encode or Decode, so Codec and the encoder configuration can still change until then,
 * and the encoder is rebuilt whenever the frame size changes. A managed NativeEncoderConfig is
 * copied into the native vpx_codec_enc_cfg_t by Apply, and the result is kept so that later
 * bitrate and config updates can resend it. One lock serializes encoding, decoding, configuration
 * changes and Destroy. After Destroy the context is gone and both Encode and Decode return null.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace VALMEBEX.BelneLio.Vpx
{
    /// <summary>
    /// A libvpx (VP8/VP9) encoder or decoder instance.
    /// </summary>
    [System.Security.SuppressUnmanagedCodeSecurity]
    public class Native
    {
        /// <summary>
        /// Every DllImport below binds to this library, so the struct layouts and ABI versions in
        /// this class must match the libvpx that it loads.
        /// </summary>
        private const string LibraryName = "libvpx.so.7";

        // ABI versions of the packaged libvpx 1.12 headers (vpx_image 5, vpx_codec 4 + 5, decoder 3 + 9, encoder 15 + 9 + 1)
        private const int VpxDecoderAbiVersion = 12;
        /// <summary>
        /// Passed to the init calls, which fail when the loaded library was built for a different
        /// ABI.
        /// </summary>
        private const int VpxEncoderAbiVersion = 25;

        private const int VpxCodecOK = 0;
        private const int VpxCodecError = 1;
        /// <summary>
        /// SetEncoderConfig returns this code itself for a null config or for a decoder instance.
        /// </summary>
        private const int VpxCodecInvalidParam = 8;
        private const int VpxImgFmtI420 = 0x102;
        private const int VpxCodecCxFramePkt = 0;
        /// <summary>
        /// Sent as the encode flags for one frame when ForceKeyFrame is set.
        /// </summary>
        private const long VpxEflagForceKf = 1;
        /// <summary>
        /// Passed as the encode deadline, so each call returns without waiting for a slower,
        /// higher-quality search.
        /// </summary>
        private const ulong VpxDlRealtime = 1;
        /// <summary>
        /// Used both when the encoder starts and when a later config changes Cpu.
        /// </summary>
        private const int Vp8eSetCpuUsed = 13;

        // vpx_codec_ctx_t is 56 bytes on 64-bit targets
        private const int ContextSize = 128;

        /// <summary>
        /// Timebase as Numerator/Denominator seconds per tick, which NextPts also reads to scale
        /// the clock.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct VpxRational
        {
            public int Numerator;
            public int Denominator;
        }

        /// <summary>
        /// Apply never writes these pointer/size pairs, so they keep whatever
        /// vpx_codec_enc_config_default put there.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct VpxFixedBuffer
        {
            public IntPtr Buffer;
            public UIntPtr Size;
        }

        // vpx_codec_enc_cfg_t
        [StructLayout(LayoutKind.Sequential)]
        private unsafe struct VpxEncoderConfig
        {
            /// <summary>
            /// Passed by ref straight to native code, so the field order and sizes must copy the C
            /// struct exactly, because any shift misplaces every later field.
            /// </summary>
            public uint g_usage;
            public uint g_threads;
            public uint g_profile;
            public uint g_w;
            public uint g_h;
            public int g_bit_depth;
            public uint g_input_bit_depth;
            public VpxRational g_timebase;
            public uint g_error_resilient;
            public int g_pass;
            public uint g_lag_in_frames;
            public uint rc_dropframe_thresh;
            public uint rc_resize_allowed;
            public uint rc_scaled_width;
            public uint rc_scaled_height;
            public uint rc_resize_up_thresh;
            public uint rc_resize_down_thresh;
            public int rc_end_usage;
            public VpxFixedBuffer rc_twopass_stats_in;
            public VpxFixedBuffer rc_firstpass_mb_stats_in;
            public uint rc_target_bitrate;
            public uint rc_min_quantizer;
            public uint rc_max_quantizer;
            public uint rc_undershoot_pct;
            public uint rc_overshoot_pct;
            public uint rc_buf_sz;
            public uint rc_buf_initial_sz;
            public uint rc_buf_optimal_sz;
            public uint rc_2pass_vbr_bias_pct;
            public uint rc_2pass_vbr_minsection_pct;
            public uint rc_2pass_vbr_maxsection_pct;
            public uint rc_2pass_vbr_corpus_complexity;
            public int kf_mode;
            public uint kf_min_dist;
            public uint kf_max_dist;
            public uint ss_number_layers;
            /// <summary>
            /// The array lengths come from NativeEncoderConfig and set the struct size, so they
            /// have to equal the native array lengths for the layout to line up.
            /// </summary>
            public fixed int ss_enable_auto_alt_ref[NativeEncoderConfig.MaxSpatialLayers];
            public fixed uint ss_target_bitrate[NativeEncoderConfig.MaxSpatialLayers];
            public uint ts_number_layers;
            public fixed uint ts_target_bitrate[NativeEncoderConfig.MaxTemporalLayers];
            public fixed uint ts_rate_decimator[NativeEncoderConfig.MaxTemporalLayers];
            public uint ts_periodicity;
            public fixed uint ts_layer_id[NativeEncoderConfig.MaxTemporalPeriodicity];
            public fixed uint layer_target_bitrate[NativeEncoderConfig.MaxLayers];
            public int temporal_layering_mode;
            public int use_vizier_rc_params;
            // 15 vpx_rational_t rate control factors (active_wq_factor .. rd_mult_key_qp_fac)
            public fixed int vizier_factors[30];
        }

        // vpx_image_t
        [StructLayout(LayoutKind.Sequential)]
        private unsafe struct VpxImage
        {
            /// <summary>
            /// Filled by vpx_img_wrap for encoding and read back with PtrToStructure for decoded
            /// frames.
            /// </summary>
            public int fmt;
            public int cs;
            public int range;
            public uint w;
            public uint h;
            public uint bit_depth;
            /// <summary>
            /// The displayed size, which CopyImage copies; w and h may be larger aligned
            /// dimensions.
            /// </summary>
            public uint d_w;
            public uint d_h;
            public uint r_w;
            public uint r_h;
            public uint x_chroma_shift;
            public uint y_chroma_shift;
            public IntPtr plane_y;
            public IntPtr plane_u;
            public IntPtr plane_v;
            public IntPtr plane_alpha;
            /// <summary>
            /// Bytes between the starts of consecutive rows in each plane, set by SetStrides for
            /// encoding and read by CopyImage.
            /// </summary>
            public fixed int stride[4];
            public int bps;
            public IntPtr user_priv;
            public IntPtr img_data;
            public int img_data_owner;
            public int self_allocd;
            public IntPtr fb_priv;
        }

        // the head of vpx_codec_cx_pkt_t for a VPX_CODEC_CX_FRAME_PKT
        [StructLayout(LayoutKind.Sequential)]
        private struct VpxFramePacket
        {
            /// <summary>
            /// Only the leading fields are declared, which is enough to read kind and, for frame
            /// packets, the data pointer and size.
            /// </summary>
            public int kind;
            public IntPtr buf;
            public UIntPtr sz;
        }

        [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr vpx_codec_vp8_cx();

        [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr vpx_codec_vp9_cx();

        [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr vpx_codec_vp8_dx();

        [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr vpx_codec_vp9_dx();

        /// <summary>
        /// Fills cfg with the codec's defaults, so any field that Apply does not set keeps the
        /// libvpx value.
        /// </summary>
        [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
        private static extern int vpx_codec_enc_config_default(IntPtr iface, ref VpxEncoderConfig cfg, uint usage);

        [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
        private static extern int vpx_codec_enc_init_ver(IntPtr ctx, IntPtr iface, ref VpxEncoderConfig cfg, IntPtr flags, int ver);

        /// <summary>
        /// Used by Bitrate and SetEncoderConfig to update an encoder that is already running.
        /// </summary>
        [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
        private static extern int vpx_codec_enc_config_set(IntPtr ctx, ref VpxEncoderConfig cfg);

        /// <summary>
        /// Declared with a single int value, which covers the integer controls sent here.
        /// </summary>
        [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
        private static extern int vpx_codec_control_(IntPtr ctx, int ctrlId, int value);

        /// <summary>
        /// Lays out plane pointers for one contiguous buffer at data and returns null on failure.
        /// Encode then overwrites the planes and strides because its planes live in separate
        /// arrays.
        /// </summary>
        [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr vpx_img_wrap(ref VpxImage img, int fmt, uint width, uint height, uint align, IntPtr data);

        [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
        private static extern int vpx_codec_encode(IntPtr ctx, ref VpxImage img, long pts, UIntPtr duration, IntPtr flags, UIntPtr deadline);

        /// <summary>
        /// The iterator must start at IntPtr.Zero; each call advances it, and the call returns
        /// IntPtr.Zero after the last packet.
        /// </summary>
        [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr vpx_codec_get_cx_data(IntPtr ctx, ref IntPtr iter);

        [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
        private static extern int vpx_codec_dec_init_ver(IntPtr ctx, IntPtr iface, IntPtr cfg, IntPtr flags, int ver);

        [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
        private static extern unsafe int vpx_codec_decode(IntPtr ctx, byte* data, uint dataSize, IntPtr userPriv, IntPtr deadline);

        /// <summary>
        /// Same iterator contract as vpx_codec_get_cx_data, but yields decoded images.
        /// </summary>
        [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr vpx_codec_get_frame(IntPtr ctx, ref IntPtr iter);

        [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
        private static extern int vpx_codec_destroy(IntPtr ctx);

        [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr vpx_codec_err_to_string(int err);

        [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr vpx_codec_error_detail(IntPtr ctx);

        private static ILog _log = Log.GetLogger(typeof(Native));
        /// <summary>
        /// Encoded output comes from this pool, but decoded frames do not, as CopyImage explains.
        /// </summary>
        private static IDataBufferPool _DataBufferPool = DataBufferPool.GetTracer(typeof(Native));

        /// <summary>
        /// Guards the context, the initialized flag and both configurations across the public
        /// calls.
        /// </summary>
        private readonly object _Lock = new object();
        private bool _IsEncoder;
        /// <summary>
        /// Unmanaged vpx_codec_ctx_t block of ContextSize bytes, owned by this instance and freed
        /// only by Destroy, which sets it to IntPtr.Zero.
        /// </summary>
        private IntPtr _Context;
        /// <summary>
        /// True only while libvpx init has succeeded on _Context, and vpx_codec_destroy is called
        /// only when it is set.
        /// </summary>
        private bool _Initialized;
        /// <summary>
        /// Last accepted managed configuration, deep-copied so that later changes by the caller do
        /// not leak in. InitializeEncoder applies it and NextPts reads its timebase.
        /// </summary>
        private NativeEncoderConfig _Config = new NativeEncoderConfig();
        /// <summary>
        /// Native config last accepted by libvpx. Bitrate and SetEncoderConfig modify and resend
        /// it, so fields outside Apply keep their values.
        /// </summary>
        private VpxEncoderConfig _EncoderConfig;
        /// <summary>
        /// Frame size the encoder was initialized for; a frame of any other size rebuilds the
        /// encoder.
        /// </summary>
        private int _Width;
        private int _Height;
        /// <summary>
        /// In kbps; a value of zero or less is stored but never sent, which leaves the libvpx
        /// default bitrate.
        /// </summary>
        private int _Bitrate;
        /// <summary>
        /// Starts at -1 so that a first pts of 0 passes the strictly-increasing check in NextPts.
        /// </summary>
        private long _LastPts = -1;
        /// <summary>
        /// Started lazily on the first encoded frame, so pts counts from that frame.
        /// </summary>
        private Stopwatch _Clock;

        /// <summary>
        /// Gets or sets the codec (set before the first frame).
        /// </summary>
        public Codec Codec { get; set; }

        /// <summary>
        /// Gets or sets whether the decoder needs a key frame before it can decode again.
        /// </summary>
        public bool NeedsKeyFrame { get; set; }

        /// <summary>
        /// Gets or sets whether the next encoded frame is to be a key frame.
        /// </summary>
        public bool ForceKeyFrame { get; set; }

        /// <summary>
        /// Gets or sets the encoder's target bitrate in kbps.
        /// </summary>
        public int Bitrate
        {
            get { return _Bitrate; }
            set
            {
                // Before the encoder starts, the value is only stored, and InitializeEncoder picks
                // it up.
                lock (_Lock)
                {
                    _Bitrate = value;
                    if (_Initialized && _IsEncoder && value > 0)
                    {
                        _EncoderConfig.rc_target_bitrate = (uint)value;
                        // Resends the whole kept native config with only the bitrate changed.
                        var result = vpx_codec_enc_config_set(_Context, ref _EncoderConfig);
                        if (result != VpxCodecOK)
                        {
                            _log.Error(string.Format("Could not set {0} bitrate to {1}kbps. {2}", Codec.ToString(), value.ToString(), ErrorMessage(result)));
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Creates a VPX encoder or decoder; the native codec starts with the first frame.
        /// </summary>
        public Native(bool isEncoder)
        {
            _IsEncoder = isEncoder;
            // Must be changed before the first frame, because the interface is chosen when the
            // codec is initialized.
            Codec = Codec.Vp8;

            // a decoder can only start from a key frame
            NeedsKeyFrame = !isEncoder;
            // Allocated here rather than at init, so Destroy always has a block to free.
            _Context = Marshal.AllocHGlobal(ContextSize);
            // Starts zeroed, and is zeroed again after each failed init and each rebuild, so no
            // stale state carries over.
            Clear(_Context, ContextSize);
        }

        /// <summary>
        /// Sets the encoder configuration; a running encoder takes it at once.
        /// </summary>
        /// <returns>0 on success, else the libvpx error code.</returns>
        public int SetEncoderConfig(NativeEncoderConfig config)
        {
            // A decoder has no encoder configuration, so it is rejected just like a null config.
            if (config == null || !_IsEncoder)
            {
                return VpxCodecInvalidParam;
            }

            lock (_Lock)
            {
                // For a running encoder, a copy is changed and sent, so a rejected update leaves
                // _EncoderConfig matching what libvpx still holds.
                if (_Initialized)
                {
                    var encoderConfig = _EncoderConfig;
                    Apply(config, ref encoderConfig);
                    var result = vpx_codec_enc_config_set(_Context, ref encoderConfig);
                    if (result != VpxCodecOK)
                    {
                        _log.Error(string.Format("Could not update {0} encoder configuration. {1}", Codec.ToString(), ErrorMessage(result)));
                        return result;
                    }
                    _EncoderConfig = encoderConfig;

                    // Cpu is a control and not a config field, so it is sent only when it differs
                    // from the previous config.
                    if (config.Cpu != _Config.Cpu)
                    {
                        result = vpx_codec_control_(_Context, Vp8eSetCpuUsed, config.Cpu);
                        if (result != VpxCodecOK)
                        {
                            _log.Error(string.Format("Could not set {0} encoder CPU usage to {1}. {2}", Codec.ToString(), config.Cpu.ToString(), ErrorMessage(result)));
                            // On this failure _EncoderConfig is already updated but _Config is
                            // not, so the next call compares Cpu against the old value again.
                            return result;
                        }
                    }
                }
                // When the encoder has not started, the config is only stored here and applied on
                // the first frame.
                _Config = config.DeepCopy();
                return VpxCodecOK;
            }
        }

        /// <summary>
        /// Overwrites every field that it maps. g_w, g_h, rc_target_bitrate and the two-pass
        /// buffers are left to the caller.
        /// </summary>
        private unsafe void Apply(NativeEncoderConfig config, ref VpxEncoderConfig cfg)
        {
            cfg.g_usage = (uint)config.Usage;
            cfg.g_threads = (uint)config.Threads;
            cfg.g_profile = (uint)config.Profile;
            cfg.g_bit_depth = config.BitDepth;
            cfg.g_input_bit_depth = (uint)config.InputBitDepth;
            cfg.g_timebase.Numerator = config.TimebaseNumerator;
            cfg.g_timebase.Denominator = config.TimebaseDenominator;
            cfg.g_error_resilient = (uint)config.ErrorResilient;
            // Always one-pass encoding, whatever the managed config holds.
            cfg.g_pass = 0; // VPX_RC_ONE_PASS
            cfg.g_lag_in_frames = (uint)config.LagInFrames;
            cfg.rc_dropframe_thresh = (uint)config.DropFrameThreshold;
            cfg.rc_resize_allowed = (uint)config.ResizeAllowed;
            cfg.rc_scaled_width = (uint)config.ScaledWidth;
            cfg.rc_scaled_height = (uint)config.ScaledHeight;
            cfg.rc_resize_up_thresh = (uint)config.ResizeUpThreshold;
            cfg.rc_resize_down_thresh = (uint)config.ResizeDownThreshold;
            cfg.rc_end_usage = config.EndUsage;
            cfg.rc_min_quantizer = (uint)config.MinQuantizer;
            cfg.rc_max_quantizer = (uint)config.MaxQuantizer;
            cfg.rc_undershoot_pct = (uint)config.UndershootPercentage;
            cfg.rc_overshoot_pct = (uint)config.OvershootPercentage;
            cfg.rc_buf_sz = (uint)config.BufferSize;
            cfg.rc_buf_initial_sz = (uint)config.BufferInitialSize;
            cfg.rc_buf_optimal_sz = (uint)config.BufferOptimalSize;
            cfg.kf_mode = config.KeyframeMode;
            cfg.kf_min_dist = (uint)config.KeyframeMinDistance;
            cfg.kf_max_dist = (uint)config.KeyframeMaxDistance;
            cfg.ss_number_layers = (uint)config.SpatialLayers;
            cfg.ts_number_layers = (uint)config.TemporalLayers;
            cfg.ts_periodicity = (uint)config.TemporalPeriodicity;
            cfg.temporal_layering_mode = config.TemporalLayerMode;
            // Pins cfg so that its fixed-size buffers can be indexed through a pointer.
            fixed (VpxEncoderConfig* c = &cfg)
            {
                // Null or short arrays are padded with zeros by Item, and longer arrays are cut at
                // the native length; for example, a two-entry array fills indices 0 and 1 and
                // leaves the rest 0.
                for (var i = 0; i < NativeEncoderConfig.MaxSpatialLayers; i++)
                {
                    c->ss_enable_auto_alt_ref[i] = Item(config.SpatialEnableAutoAltRef, i);
                    c->ss_target_bitrate[i] = (uint)Item(config.SpatialTargetBitrate, i);
                }
                for (var i = 0; i < NativeEncoderConfig.MaxTemporalLayers; i++)
                {
                    c->ts_target_bitrate[i] = (uint)Item(config.TemporalTargetBitrate, i);
                    c->ts_rate_decimator[i] = (uint)Item(config.TemporalRateDecimator, i);
                }
                for (var i = 0; i < NativeEncoderConfig.MaxTemporalPeriodicity; i++)
                {
                    c->ts_layer_id[i] = (uint)Item(config.TemporalPattern, i);
                }
                for (var i = 0; i < NativeEncoderConfig.MaxLayers; i++)
                {
                    c->layer_target_bitrate[i] = (uint)Item(config.LayerTargetBitrate, i);
                }
            }
        }

        private static int Item(int[] values, int index)
        {
            // Returns 0 for a null array or an index past its end, e.g. Item(new[] {300, 600}, 2)
            // is 0.
            return (values != null && index < values.Length) ? values[index] : 0;
        }

        private IntPtr EncoderInterface()
        {
            // Any codec other than Vp9 selects VP8.
            return Codec == Codec.Vp9 ? vpx_codec_vp9_cx() : vpx_codec_vp8_cx();
        }

        private IntPtr DecoderInterface()
        {
            return Codec == Codec.Vp9 ? vpx_codec_vp9_dx() : vpx_codec_vp8_dx();
        }

        private bool InitializeEncoder(int width, int height)
        {
            // A size change rebuilds the encoder, so the running one is destroyed first and its
            // context is zeroed.
            if (_Initialized)
            {
                vpx_codec_destroy(_Context);
                Clear(_Context, ContextSize);
                _Initialized = false;
            }

            var iface = EncoderInterface();
            var cfg = new VpxEncoderConfig();
            // Usage 0 asks for the default configuration; Apply sets g_usage from the managed
            // config afterwards.
            var result = vpx_codec_enc_config_default(iface, ref cfg, 0);
            if (result != VpxCodecOK)
            {
                _log.Error(string.Format("Could not get {0} default encoder configuration. {1}", Codec.ToString(), ErrorMessage(result)));
                return false;
            }

            // Applied after the defaults so that the managed config wins. Size and bitrate come
            // last because Apply does not set them.
            Apply(_Config, ref cfg);
            cfg.g_w = (uint)width;
            cfg.g_h = (uint)height;
            if (_Bitrate > 0)
            {
                cfg.rc_target_bitrate = (uint)_Bitrate;
            }

            result = vpx_codec_enc_init_ver(_Context, iface, ref cfg, IntPtr.Zero, VpxEncoderAbiVersion);
            if (result != VpxCodecOK)
            {
                _log.Error(string.Format("Could not initialize {0} encoder ({1}x{2}). {3}", Codec.ToString(), width.ToString(), height.ToString(), ErrorMessage(result)));
                // The context is zeroed and _Initialized stays false, so the next frame tries init
                // again.
                Clear(_Context, ContextSize);
                return false;
            }
            // Set before the Cpu control, so a failure there still leaves a working encoder that
            // is marked as initialized.
            _Initialized = true;

            // A Cpu failure is only a warning, and encoding goes on with the libvpx default.
            result = vpx_codec_control_(_Context, Vp8eSetCpuUsed, _Config.Cpu);
            if (result != VpxCodecOK)
            {
                _log.Warn(string.Format("Could not set {0} encoder CPU usage to {1}. {2}", Codec.ToString(), _Config.Cpu.ToString(), ErrorMessage(result)));
            }

            // Kept only after a successful init, so later config_set calls start from a config
            // that libvpx accepted.
            _EncoderConfig = cfg;
            _Width = width;
            _Height = height;
            return true;
        }

        private bool InitializeDecoder()
        {
            // Passes no decoder configuration and no flags, so libvpx uses its defaults.
            var result = vpx_codec_dec_init_ver(_Context, DecoderInterface(), IntPtr.Zero, IntPtr.Zero, VpxDecoderAbiVersion);
            if (result != VpxCodecOK)
            {
                _log.Error(string.Format("Could not initialize {0} decoder. {1}", Codec.ToString(), ErrorMessage(result)));
                Clear(_Context, ContextSize);
                return false;
            }
            _Initialized = true;
            return true;
        }

        // presentation time in timebase units, from a monotonic clock
        private long NextPts()
        {
            // Started on the first frame, so the first pts is 0.
            if (_Clock == null)
            {
                _Clock = Stopwatch.StartNew();
            }
            // Guards against dividing by zero or by a negative numerator.
            var numerator = Math.Max(1, _Config.TimebaseNumerator);
            // Seconds times ticks per second; for example, 2.5 s elapsed with a 1/1000 timebase
            // gives pts 2500.
            var pts = (long)(_Clock.Elapsed.TotalSeconds * _Config.TimebaseDenominator / numerator);
            // Keeps pts strictly increasing. Two frames within the same tick get 2500 and 2501
            // instead of 2500 twice.
            if (pts <= _LastPts)
            {
                pts = _LastPts + 1;
            }
            _LastPts = pts;
            return pts;
        }

        /// <summary>
        /// Encodes a planar I420 frame.
        /// </summary>
        /// <returns>The encoded frame, or <c>null</c> if the encoder dropped the frame or failed.</returns>
        public VideoBuffer Encode(VideoBuffer buffer, VideoFormat outputFormat)
        {
            if (buffer == null)
            {
                return null;
            }

            lock (_Lock)
            {
                // Returns null for a decoder or after Destroy.
                if (!_IsEncoder || _Context == IntPtr.Zero)
                {
                    return null;
                }

                var planar = buffer.ToPlanar();
                var dataBuffers = planar.DataBuffers;
                var strides = planar.Strides;
                // Three planes with three strides are needed, for Y, U and V.
                if (dataBuffers == null || dataBuffers.Length < 3 || strides == null || strides.Length < 3)
                {
                    _log.Error(string.Format("Could not encode {0} frame. An I420 buffer is required.", Codec.ToString()));
                    return null;
                }

                var width = planar.Width;
                var height = planar.Height;
                // Starts the encoder on the first frame and rebuilds it on a size change; if init
                // fails, the frame is dropped and the next frame tries again.
                if (!_Initialized || width != _Width || height != _Height)
                {
                    if (!InitializeEncoder(width, height))
                    {
                        return null;
                    }
                }

                // Allocated before the try, so the finally block frees whichever handles were
                // pinned, even if pinning fails partway.
                var handles = new GCHandle[3];
                try
                {
                    var image = new VpxImage();
                    for (var i = 0; i < 3; i++)
                    {
                        // Pinned so the garbage collector cannot move the arrays while libvpx
                        // reads from them.
                        handles[i] = GCHandle.Alloc(dataBuffers[i].Data, GCHandleType.Pinned);
                    }
                    // Index is each plane's offset into its shared array, so it is added to the
                    // pinned base address.
                    var y = handles[0].AddrOfPinnedObject() + dataBuffers[0].Index;
                    var u = handles[1].AddrOfPinnedObject() + dataBuffers[1].Index;
                    var v = handles[2].AddrOfPinnedObject() + dataBuffers[2].Index;

                    // Alignment 1, and only y as the base. The wrap fills in the format and size,
                    // and the plane pointers it derives are replaced next.
                    if (vpx_img_wrap(ref image, VpxImgFmtI420, (uint)width, (uint)height, 1, y) == IntPtr.Zero)
                    {
                        _log.Error(string.Format("Could not wrap {0}x{1} frame for the {2} encoder.", width.ToString(), height.ToString(), Codec.ToString()));
                        return null;
                    }
                    image.plane_y = y;
                    image.plane_u = u;
                    image.plane_v = v;
                    SetStrides(ref image, strides);

                    long flags = 0;
                    if (ForceKeyFrame)
                    {
                        flags |= VpxEflagForceKf;
                        // Cleared before encoding, so a failed encode does not retry the key frame
                        // on the next call.
                        ForceKeyFrame = false;
                    }

                    // Each frame lasts one timebase unit.
                    var result = vpx_codec_encode(_Context, ref image, NextPts(), (UIntPtr)1, (IntPtr)flags, (UIntPtr)VpxDlRealtime);
                    if (result != VpxCodecOK)
                    {
                        _log.Error(string.Format("Could not encode {0} frame. {1}", Codec.ToString(), ErrorMessage(result)));
                        return null;
                    }
                }
                finally
                {
                    // The arrays stay pinned only until vpx_codec_encode has returned.
                    foreach (var handle in handles)
                    {
                        if (handle.IsAllocated)
                        {
                            handle.Free();
                        }
                    }
                }

                // gather the compressed frame (a frame may come in several packets)
                var length = 0;
                // The first pass sums the frame packet sizes to size one pooled buffer. The second
                // pass restarts the iterator to walk the same packets and copy them in order.
                var iterator = IntPtr.Zero;
                IntPtr packet;
                while ((packet = vpx_codec_get_cx_data(_Context, ref iterator)) != IntPtr.Zero)
                {
                    var framePacket = (VpxFramePacket)Marshal.PtrToStructure(packet, typeof(VpxFramePacket));
                    if (framePacket.kind == VpxCodecCxFramePkt)
                    {
                        length += (int)framePacket.sz.ToUInt64();
                    }
                }
                // No frame data means the encoder dropped this frame or produced only other packet
                // kinds.
                if (length == 0)
                {
                    return null;
                }

                // The pooled buffer may start at a nonzero Index, so copies are offset by it and
                // the result is trimmed with Subset.
                var output = _DataBufferPool.Take(length);
                var offset = 0;
                iterator = IntPtr.Zero;
                while ((packet = vpx_codec_get_cx_data(_Context, ref iterator)) != IntPtr.Zero)
                {
                    var framePacket = (VpxFramePacket)Marshal.PtrToStructure(packet, typeof(VpxFramePacket));
                    if (framePacket.kind == VpxCodecCxFramePkt)
                    {
                        var size = (int)framePacket.sz.ToUInt64();
                        Marshal.Copy(framePacket.buf, output.Data, output.Index + offset, size);
                        offset += size;
                    }
                }

                // The output carries the input frame's size.
                return new VideoBuffer(width, height, output.Subset(0, length), outputFormat);
            }
        }

        private static unsafe void SetStrides(ref VpxImage image, int[] strides)
        {
            fixed (VpxImage* i = &image)
            {
                // Only the Y, U and V strides are set, and the alpha stride keeps what
                // vpx_img_wrap wrote.
                i->stride[0] = strides[0];
                i->stride[1] = strides[1];
                i->stride[2] = strides[2];
            }
        }

        /// <summary>
        /// Decodes a (depacketized) VP8/VP9 frame.
        /// </summary>
        /// <returns>The planar I420 frame, or <c>null</c> if nothing could be shown.</returns>
        public unsafe VideoBuffer Decode(VideoBuffer buffer, VideoFormat outputFormat)
        {
            if (buffer == null)
            {
                return null;
            }

            lock (_Lock)
            {
                // Returns null for an encoder or after Destroy.
                if (_IsEncoder || _Context == IntPtr.Zero)
                {
                    return null;
                }

                // The decoder starts on the first frame, so Codec must be set before then.
                if (!_Initialized && !InitializeDecoder())
                {
                    return null;
                }

                var input = buffer.DataBuffer;
                if (input == null || input.Length == 0)
                {
                    return null;
                }

                // after a loss, wait for a key frame rather than decode from broken references
                var isKeyFrame = Codec == Codec.Vp9 ? Vp9.Utility.IsKeyFrame(input) : Vp8.Utility.IsKeyFrame(input);
                // Frames are dropped without decoding while a key frame is awaited; the
                // constructor starts every decoder in this state.
                if (NeedsKeyFrame && !isKeyFrame)
                {
                    return null;
                }

                int result;
                // Pins the input array only for the decode call, and adds Index to reach this
                // buffer's bytes.
                fixed (byte* data = input.Data)
                {
                    result = vpx_codec_decode(_Context, data + input.Index, (uint)input.Length, IntPtr.Zero, IntPtr.Zero);
                }
                if (result != VpxCodecOK)
                {
                    _log.Warn(string.Format("Could not decode {0} frame. {1}", Codec.ToString(), ErrorMessage(result)));
                    // A failed decode makes the following inter frames wait for the next key
                    // frame.
                    NeedsKeyFrame = true;
                    return null;
                }
                NeedsKeyFrame = false;

                VideoBuffer decoded = null;
                var iterator = IntPtr.Zero;
                IntPtr imagePointer;
                // A decode may yield several images. Only the last I420 one is returned, and each
                // earlier copy is freed.
                while ((imagePointer = vpx_codec_get_frame(_Context, ref iterator)) != IntPtr.Zero)
                {
                    var image = (VpxImage)Marshal.PtrToStructure(imagePointer, typeof(VpxImage));
                    // Images in any other format are logged and skipped, which can leave decoded
                    // null.
                    if (image.fmt != VpxImgFmtI420)
                    {
                        _log.Error(string.Format("Could not read {0} frame. Image format 0x{1} is not I420.", Codec.ToString(), image.fmt.ToString("x")));
                        continue;
                    }
                    if (decoded != null)
                    {
                        decoded.Free();
                    }
                    decoded = CopyImage(ref image, outputFormat);
                }
                return decoded;
            }
        }

        // copies the visible area to a packed I420 buffer (even dimensions, stride = width)
        private static unsafe VideoBuffer CopyImage(ref VpxImage image, VideoFormat outputFormat)
        {
            // The low bit is dropped so the chroma planes divide evenly. For example, 641x481
            // gives 640x480 luma and 320x240 chroma, so 307200 + 2 * 76800 = 460800 bytes.
            var width = (int)image.d_w & ~1;
            var height = (int)image.d_h & ~1;
            var chromaWidth = width / 2;
            var chromaHeight = height / 2;
            var ySize = width * height;
            var chromaSize = chromaWidth * chromaHeight;

            int yStride, uStride, vStride;
            fixed (VpxImage* i = &image)
            {
                yStride = i->stride[0];
                uStride = i->stride[1];
                vStride = i->stride[2];
            }

            // not pooled: pipes downstream (the scaler, converter) take ToPlanar() of it and Free() each plane,
            // which a single pooled buffer would take as three frees
            var output = DataBuffer.Allocate(ySize + 2 * chromaSize);
            var data = output.Data;
            var offset = output.Index;
            // The planes are written back to back as Y, U, V, each with stride equal to its width.
            offset = CopyPlane(image.plane_y, yStride, width, height, data, offset);
            offset = CopyPlane(image.plane_u, uStride, chromaWidth, chromaHeight, data, offset);
            CopyPlane(image.plane_v, vStride, chromaWidth, chromaHeight, data, offset);

            return new VideoBuffer(width, height, output.Subset(0, ySize + 2 * chromaSize), outputFormat);
        }

        private static int CopyPlane(IntPtr plane, int stride, int width, int height, byte[] destination, int offset)
        {
            // Copies width bytes per row and skips the stride padding. For example, with stride
            // 704 and width 640, 64 bytes are skipped on each row.
            for (var row = 0; row < height; row++)
            {
                Marshal.Copy(plane + row * stride, destination, offset, width);
                offset += width;
            }
            // Returns the offset just past the last row, where the next plane begins.
            return offset;
        }

        /// <summary>
        /// Releases the native encoder or decoder.
        /// </summary>
        public void Destroy()
        {
            lock (_Lock)
            {
                // A second call finds _Context zero and does nothing.
                if (_Context != IntPtr.Zero)
                {
                    if (_Initialized)
                    {
                        // Only an initialized context is handed to libvpx to destroy; the memory
                        // block is freed in either case.
                        vpx_codec_destroy(_Context);
                        _Initialized = false;
                    }
                    Marshal.FreeHGlobal(_Context);
                    _Context = IntPtr.Zero;
                }
            }
        }

        private static void Clear(IntPtr pointer, int size)
        {
            for (var i = 0; i < size; i++)
            {
                // Zeroes the block one byte at a time through Marshal.
                Marshal.WriteByte(pointer, i, 0);
            }
        }

        private string ErrorMessage(int error)
        {
            // Combines the generic text for the code with the context's detail string, when there
            // is one.
            var message = Marshal.PtrToStringAnsi(vpx_codec_err_to_string(error));
            // After Destroy the context is gone, so only the generic text is used.
            var detail = (_Context != IntPtr.Zero) ? vpx_codec_error_detail(_Context) : IntPtr.Zero;
            if (detail != IntPtr.Zero)
            {
                message += " " + Marshal.PtrToStringAnsi(detail);
            }
            return message;
        }
    }
}
