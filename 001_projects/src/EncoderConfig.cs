/*
 * Opus encoder settings, all held in a NativeEncoderConfig that Encoder hands to the native
 * encoder. Each setter writes the int form into that native config. The option-object setters also
 * keep the object, so their getters can return it, and bool settings are stored as 1 or 0.
 * DeepCopy gives Encoder separate snapshots to commit and to hand out.
 */
namespace VALMEBEX.BelneLio.Opus
{
    /// <summary>
    /// Shared sentinel for auto settings, used by Bandwidth.Auto, Signal.Auto and
    /// EncoderConfig.Auto.
    /// </summary>
    internal static class OpusAuto
    {
        public static int Value
        {
            get { return -1000; }
        }
    }

    public sealed class EncoderConfig
    {
        ApplicationType _Application;
        Signal _Signal;
        ExpertFrameDuration _ExpertFrameDuration;
        Bandwidth _MaxBandwidth;
        Bandwidth _Bandwidth;

        /// <summary>
        /// Holds every value the native encoder receives. The typed fields only mirror parts of it
        /// for the getters.
        /// </summary>
        NativeEncoderConfig _Config = new NativeEncoderConfig();

        /// <summary>
        /// Assigns the typed fields directly rather than through the setters, so _Config keeps
        /// whatever NativeEncoderConfig starts with for these settings.
        /// </summary>
        public EncoderConfig()
        {
            _Application = ApplicationType.Voip;
            _Signal = Signal.Voice;
            _ExpertFrameDuration = ExpertFrameDuration.Argument;
            _MaxBandwidth = Bandwidth.FullBand;
            _Bandwidth = Bandwidth.FullBand;
        }

        public static int Auto
        {
            get { return OpusAuto.Value; }
        }

        public ApplicationType Application
        {
            get { return _Application; }
            set
            {
                _Application = value;
                _Config.Application = value.Value;
            }
        }

        public int ForceChannels
        {
            get { return _Config.ForceChannels; }
            set { _Config.ForceChannels = value; }
        }

        public Bandwidth MaxBandwidth
        {
            get { return _MaxBandwidth; }
            set
            {
                _MaxBandwidth = value;
                _Config.MaxBandwidth = value.Value;
            }
        }

        public Bandwidth Bandwidth
        {
            get { return _Bandwidth; }
            set
            {
                _Bandwidth = value;
                _Config.Bandwidth = value.Value;
            }
        }

        public int Dtx
        {
            get { return _Config.Dtx; }
            set { _Config.Dtx = value; }
        }

        /// <summary>
        /// The range of valid values is 0-10.
        /// </summary>
        public int Complexity
        {
            get { return _Config.Complexity; }
            set { _Config.Complexity = value; }
        }

        public bool ForwardErrorCorrection
        {
            // Only a stored 1 reads as true.
            get { return _Config.ForwardErrorCorrection == 1; }
            set { _Config.ForwardErrorCorrection = (value ? 1 : 0); }
        }

        /// <summary>
        /// The range of valid values is 0-100.
        /// </summary>
        public int PacketLossPercent
        {
            get { return _Config.PacketLossPercent; }
            set { _Config.PacketLossPercent = value; }
        }

        /// <summary>
        /// Whether or not to operate in VBR mode.
        /// False = CBR mode.
        /// </summary>
        public bool IsVbr
        {
            get { return _Config.IsVbr == 1; }
            set { _Config.IsVbr = (value ? 1 : 0); }
        }

        public bool UseConstrainedVBR
        {
            get { return _Config.UseConstrainedVBR == 1; }
            set { _Config.UseConstrainedVBR = (value ? 1 : 0); }
        }

        public Signal Signal
        {
            get { return _Signal; }
            set
            {
                _Signal = value;
                _Config.Signal = value.Value;
            }
        }

        public ExpertFrameDuration ExpertFrameDuration
        {
            get { return _ExpertFrameDuration; }
            set
            {
                _ExpertFrameDuration = value;
                _Config.ExpertFrameDuration = value.Value;
            }
        }

        public bool IsPredictionDisabled
        {
            get { return _Config.IsPredictionDisabled == 1; }
            set { _Config.IsPredictionDisabled = (value ? 1 : 0); }
        }

        /// <summary>
        /// Returns the live instance, not a copy, so later changes to this config also change what
        /// was returned.
        /// </summary>
        internal NativeEncoderConfig GetNativeConfig()
        {
            return _Config;
        }

        public EncoderConfig DeepCopy()
        {
            // The option objects are shared singletons and can be reused as they are. Only the
            // native config gets a fresh copy, replacing the one the constructor allocated.
            return new EncoderConfig
            {
                _Application = _Application,
                _Signal = _Signal,
                _ExpertFrameDuration = _ExpertFrameDuration,
                _MaxBandwidth = _MaxBandwidth,
                _Bandwidth = _Bandwidth,
                _Config = _Config.DeepCopy()
            };
        }
    }
}
