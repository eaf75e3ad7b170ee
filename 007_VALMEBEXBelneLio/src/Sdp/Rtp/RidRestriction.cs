namespace VALMEBEX.BelneLio.Sdp.Rtp {
    /// <summary>
    /// RID restriction.
    /// </summary>
    public class RidRestriction {
        /// <summary>
        /// Maximum width restriction.
        /// </summary>
        public static string MaxWidthKey {
            // GetRestrictionValue matches keys by ordinal equality, so parsed keys must use this
            // exact case to be found.
            get {
                return "max-width";
            }
        }

        /// <summary>
        /// Maximum height restriction.
        /// </summary>
        public static string MaxHeightKey {
            get {
                return "max-height";
            }
        }

        /// <summary>
        /// Maximum frames-per-second restriction.
        /// </summary>
        public static string MaxFramesPerSecondKey {
            get {
                return "max-fps";
            }
        }

        /// <summary>
        /// Maximum frame size restriction.
        /// </summary>
        public static string MaxFrameSizeKey {
            get {
                return "max-fs";
            }
        }

        /// <summary>
        /// Maximum bitrate restriction.
        /// </summary>
        public static string MaxBitrateKey {
            get {
                return "max-br";
            }
        }

        /// <summary>
        /// Maximum pixels per second restriction.
        /// </summary>
        public static string MaxPixelsPerSecondKey {
            get {
                return "max-pps";
            }
        }

        /// <summary>
        /// Maximum bits per pixel restriction.
        /// </summary>
        public static string MaxBitsPerPixelKey {
            get {
                return "max-bpp";
            }
        }

        /// <summary>
        /// Dependent RID restriction.
        /// </summary>
        public static string DependKey {
            get {
                return "depend";
            }
        }

        /// <summary>
        /// Restriction key.
        /// </summary>
        public string Key {
            get;
            private set;
        }

        /// <summary>
        /// Restriction value.
        /// </summary>
        public string Value {
            // Null means a bare key written with no '='. An empty string still writes 'key=', e.g.
            // 'max-fs=', so the two stay distinct on output.
            get;
            set;
        }

        /// <summary>
        /// Create a new RID restriction.
        /// </summary>
        /// <param name="key">RID restriction key.</param>
        public RidRestriction(string key)
            : this(key, null) {
        }

        /// <summary>
        /// Create a new RID restriction.
        /// </summary>
        /// <param name="key">RID restriction key.</param>
        /// <param name="value">RID restriction value.</param>
        public RidRestriction(string key, string value) {
            // Empty keys are rejected as well as null.
            if (string.IsNullOrEmpty(key)) {
                throw new System.Exception("RID restriction 'key' cannot be null.");
            }

            Key = key;
            Value = value;
        }
    }
}
