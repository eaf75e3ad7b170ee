/*
 * Defines the settings object handed to the native encoder, along with small closed-set classes
 * for bit depth, rate-control mode and keyframe mode. Each setting reads or writes a field of a
 * NativeEncoderConfig held inside the object. The closed-set settings also keep their wrapper
 * instance, so the getter can return it, while their integer Value goes into the native field.
 * Nothing reaches an encoder until the object is passed to Encoder.SetCodecConfig, which stores a
 * deep copy.
 */
namespace VALMEBEX.BelneLio.Vpx
{
    /// <summary>
    /// Closed set of bit depths: the constructors are private, so only the three static instances
    /// exist and they can be compared by reference. Value holds the bit count written to the native
    /// config.
    /// </summary>
    public sealed class BitDepth
    {
        private static readonly BitDepth _Bits8 = new BitDepth(8);
        private static readonly BitDepth _Bits10 = new BitDepth(10);
        private static readonly BitDepth _Bits12 = new BitDepth(12);
        
        public int Value { get; private set; }

        private BitDepth()
        {
        }

        private BitDepth(int value)
        {
            Value = value;
        }

        public static BitDepth Bits8
        {
            get => _Bits8;
        }
        public static BitDepth Bits10
        {
            get => _Bits10;
        }
        public static BitDepth Bits12
        {
            get => _Bits12;
        }
    }

    /// <summary>
    /// Same closed-set pattern for the rate-control mode; Value (0 to 3, in declaration order) is
    /// what EncoderConfig writes to the native EndUsage field.
    /// </summary>
    public sealed class EndUsageMode
    {
        private static readonly EndUsageMode _Vbr = new EndUsageMode(0);
        private static readonly EndUsageMode _Cbr = new EndUsageMode(1);
        private static readonly EndUsageMode _CQ = new EndUsageMode(2);
        private static readonly EndUsageMode _Q = new EndUsageMode(3);
        
        public int Value { get; private set; }

        private EndUsageMode()
        {
        }

        private EndUsageMode(int value)
        {
            Value = value;
        }

        public static EndUsageMode Vbr
        {
            get => _Vbr;
        }

        public static EndUsageMode Cbr
        {
            get => _Cbr;
        }

        public static EndUsageMode CQ
        {
            get => _CQ;
        }

        public static EndUsageMode Q
        {
            get => _Q;
        }
    }

    /// <summary>
    /// Keyframe placement modes, where Auto carries 1 and Disabled carries 0.
    /// </summary>
    public sealed class KeyframeMode
    {
        private static readonly KeyframeMode _Auto = new KeyframeMode(1);
        private static readonly KeyframeMode _Disabled = new KeyframeMode(0);
        
        public int Value { get; private set; }

        private KeyframeMode()
        {
        }

        private KeyframeMode(int value)
        {
            Value = value;
        }

        /// <summary>
        /// Fixed returns the very instance Disabled returns, so the two cannot be told apart by
        /// reference or by Value.
        /// </summary>
        public static KeyframeMode Fixed
        {
            get => Disabled;
        }
        public static KeyframeMode Auto
        {
            get => _Auto;
        }
        public static KeyframeMode Disabled
        {
            get => _Disabled;
        }
    }

    /// <summary>
    /// Mutable settings for one encoder. Bit depth, keyframe mode, end usage and temporal layer
    /// mode are each held in two places: the wrapper field for the getter, and its Value in the
    /// native config. Only their setters keep the two in step.
    /// </summary>
    public sealed class EncoderConfig
    {
        private BitDepth _BitDepth;
        private KeyframeMode _KeyframeMode;
        private EndUsageMode _EndUsageMode;
        private TemporalLayerMode _TemporalLayerMode;
        /// <summary>
        /// Created per instance. Every plain property reads and writes it directly, with no range
        /// checks in this class.
        /// </summary>
        private NativeEncoderConfig _Config = new NativeEncoderConfig();

        /// <summary>
        /// Defaults go through the setters so the native integers match: 8-bit, automatic
        /// keyframes, constant bitrate and no temporal layering. Other native fields keep whatever
        /// a new NativeEncoderConfig holds.
        /// </summary>
        public EncoderConfig()
        {
            BitDepth = Vpx.BitDepth.Bits8;
            KeyframeMode = Vpx.KeyframeMode.Auto;
            EndUsageMode = Vpx.EndUsageMode.Cbr;
            TemporalLayerMode = Vpx.TemporalLayerMode.NoLayering;
        }

        public BitDepth BitDepth
        {
            get
            {
                return _BitDepth;
            }
            set
            {
                // A null value throws NullReferenceException here.
                _BitDepth = value;
                _Config.BitDepth = value.Value;
            }
        }

        public int InputBitDepth
        {
            get
            {
                return _Config.InputBitDepth;
            }
            set
            {
                _Config.InputBitDepth = value;
            }
        }

        public int LagInFrames
        {
            get
            {
                return _Config.LagInFrames;
            }
            set
            {
                _Config.LagInFrames = value;
            }
        }

        public int Threads
        {
            get
            {
                return _Config.Threads;
            }
            set
            {
                _Config.Threads = value;
            }
        }

        public int DropFrameThreshold
        {
            get
            {
                return _Config.DropFrameThreshold;
            }
            set
            {
                _Config.DropFrameThreshold = value;
            }
        }

        public bool ResizeAllowed
        {
            get
            {
                // Any native value other than exactly 1 reads as false.
                return _Config.ResizeAllowed == 1;
            }
            set
            {
                _Config.ResizeAllowed = (value == true) ? 1 : 0;
            }
        }

        public int ScaledWidth
        {
            get
            {
                return _Config.ScaledWidth;
            }
            set
            {
                _Config.ScaledWidth = value;
            }
        }

        public int ScaledHeight
        {
            get
            {
                return _Config.ScaledHeight;
            }
            set
            {
                _Config.ScaledHeight = value;
            }
        }

        public int ResizeUpThreshold
        {
            get
            {
                return _Config.ResizeUpThreshold;
            }
            set
            {
                _Config.ResizeUpThreshold = value;
            }
        }

        public int ResizeDownThreshold
        {
            get
            {
                return _Config.ResizeDownThreshold;
            }
            set
            {
                _Config.ResizeDownThreshold = value;
            }
        }

        /// <summary>
        /// No ordering against MaxQuantizer is enforced here.
        /// </summary>
        public int MinQuantizer
        {
            get
            {
                return _Config.MinQuantizer;
            }
            set
            {
                _Config.MinQuantizer = value;
            }
        }

        /// <summary>
        /// Encoder.Quality writes this field with values from 31 to 63 and computes its reading
        /// from it. Setting it directly therefore also changes what Quality returns once the config
        /// has been accepted.
        /// </summary>
        public int MaxQuantizer
        {
            get
            {
                return _Config.MaxQuantizer;
            }
            set
            {
                _Config.MaxQuantizer = value;
            }
        }

        public int UndershootPercentage
        {
            get
            {
                return _Config.UndershootPercentage;
            }
            set
            {
                _Config.UndershootPercentage = value;
            }
        }

        public int OvershootPercentage
        {
            get
            {
                return _Config.OvershootPercentage;
            }
            set
            {
                _Config.OvershootPercentage = value;
            }
        }

        public int Profile
        {
            get
            {
                return _Config.Profile;
            }
            set
            {
                _Config.Profile = value;
            }
        }

        public int ErrorResilient
        {
            get
            {
                return _Config.ErrorResilient;
            }
            set
            {
                _Config.ErrorResilient = value;
            }
        }

        /// <summary>
        /// The timebase is kept as two separate integers; this class never reduces or validates the
        /// fraction.
        /// </summary>
        public int TimebaseNumerator
        {
            get
            {
                return _Config.TimebaseNumerator;
            }
            set
            {
                _Config.TimebaseNumerator = value;
            }
        }

        public int TimebaseDenominator
        {
            get
            {
                return _Config.TimebaseDenominator;
            }
            set
            {
                _Config.TimebaseDenominator = value;
            }
        }

        public int Usage
        {
            get
            {
                return _Config.Usage;
            }
            set
            {
                _Config.Usage = value;
            }
        }

        public EndUsageMode EndUsageMode
        {
            get
            {
                return _EndUsageMode;
            }
            set
            {
                // Wrapper and native integer are updated together; constant bitrate (1) is the
                // constructor default.
                _EndUsageMode = value;
                _Config.EndUsage = _EndUsageMode.Value;
            }
        }

        public int BufferSize
        {
            get
            {
                return _Config.BufferSize;
            }
            set
            {
                _Config.BufferSize = value;
            }
        }

        public int BufferInitialSize
        {
            get
            {
                return _Config.BufferInitialSize;
            }
            set
            {
                _Config.BufferInitialSize = value;
            }
        }

        public int BufferOptimalSize
        {
            get
            {
                return _Config.BufferOptimalSize;
            }
            set
            {
                _Config.BufferOptimalSize = value;
            }
        }

        /// <summary>
        /// The VP9 encoder's constructor sets this to 7 on top of the defaults.
        /// </summary>
        public int Cpu
        {
            get
            {
                return _Config.Cpu;
            }
            set
            {
                _Config.Cpu = value;
            }
        }

        public KeyframeMode KeyframeMode
        {
            get
            {
                return _KeyframeMode;
            }
            set
            {
                _KeyframeMode = value;
                _Config.KeyframeMode = _KeyframeMode.Value;
            }
        }

        public int KeyframeMinDistance
        {
            get
            {
                return _Config.KeyframeMinDistance;
            }
            set
            {
                _Config.KeyframeMinDistance = value;
            }
        }

        public int KeyframeMaxDistance
        {
            get
            {
                return _Config.KeyframeMaxDistance;
            }
            set
            {
                _Config.KeyframeMaxDistance = value;
            }
        }

        /// <summary>
        /// Layer counts and their per-layer arrays are stored independently; nothing here checks
        /// that an array length matches SpatialLayers or TemporalLayers.
        /// </summary>
        public int SpatialLayers
        {
            get
            {
                return _Config.SpatialLayers;
            }
            set
            {
                _Config.SpatialLayers = value;
            }
        }

        public int[] SpatialEnableAutoAltRef
        {
            get
            {
                return _Config.SpatialEnableAutoAltRef;
            }
            set
            {
                _Config.SpatialEnableAutoAltRef = value;
            }
        }

        public int[] SpatialTargetBitrate
        {
            get
            {
                return _Config.SpatialTargetBitrate;
            }
            set
            {
                _Config.SpatialTargetBitrate = value;
            }
        }

        public int TemporalLayers
        {
            get
            {
                return _Config.TemporalLayers;
            }
            set
            {
                _Config.TemporalLayers = value;
            }
        }

        public TemporalLayerMode TemporalLayerMode
        {
            get
            {
                return _TemporalLayerMode;
            }
            set
            {
                // The wrapper's Value, from 0 to 3, is the integer the native config receives.
                _TemporalLayerMode = value;
                _Config.TemporalLayerMode = _TemporalLayerMode.Value;
            }
        }

        public int TemporalPeriodicity
        {
            get
            {
                return _Config.TemporalPeriodicity;
            }
            set
            {
                _Config.TemporalPeriodicity = value;
            }
        }

        public int[] TemporalTargetBitrate
        {
            get
            {
                return _Config.TemporalTargetBitrate;
            }
            set
            {
                _Config.TemporalTargetBitrate = value;
            }
        }

        public int[] TemporalRateDecimator
        {
            get
            {
                return _Config.TemporalRateDecimator;
            }
            set
            {
                _Config.TemporalRateDecimator = value;
            }
        }

        public int[] TemporalPattern
        {
            get
            {
                return _Config.TemporalPattern;
            }
            set
            {
                _Config.TemporalPattern = value;
            }
        }

        public int[] LayerTargetBitrate
        {
            get
            {
                return _Config.LayerTargetBitrate;
            }
            set
            {
                _Config.LayerTargetBitrate = value;
            }
        }

        /// <summary>
        /// Returns the live inner object, not a copy, so Encoder.SetCodecConfig hands the native
        /// side this instance's own settings.
        /// </summary>
        internal NativeEncoderConfig GetNativeConfig()
        {
            return _Config;
        }

        /// <summary>
        /// The object initializer runs after the constructor, so the defaults the constructor
        /// writes go to a native config that is then replaced by a deep copy of this one. The
        /// wrapper instances are shared rather than copied; each is a static instance whose Value
        /// only its own class can set.
        /// </summary>
        public EncoderConfig DeepCopy()
        {
            return new EncoderConfig()
            {
                _BitDepth = _BitDepth,
                _KeyframeMode = _KeyframeMode,
                _EndUsageMode = _EndUsageMode,
                _TemporalLayerMode = _TemporalLayerMode,
                _Config = _Config.DeepCopy()
            };
        }
    }
}
