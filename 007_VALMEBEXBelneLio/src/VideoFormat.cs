using System;
using System.Collections.Generic;

namespace VALMEBEX.BelneLio {
    /// <summary>
    /// Represents a video format.
    /// </summary>
    public class VideoFormat : MediaFormat<VideoFormat> {
        // fourcc

        private static Dictionary<string, int> FourCCLookup = new Dictionary<string, int>();
        /// <summary>
        /// Built lazily by FourCCToFormatName from FourCCLookup. If two names share a code,
        /// whichever key is enumerated last wins.
        /// </summary>
        private static Dictionary<int, string> ReverseFourCCLookup = null;
        
        /// <summary>
        /// Gets the default clock rate for a video format.
        /// </summary>
        public static int DefaultClockRate { get { return 90000; } }

        /// <summary>
        /// Gets the VP8 video format.
        /// </summary>
        public static VideoFormat Vp8 { get { return new VALMEBEX.BelneLio.Vp8.Format(); } }

        /// <summary>
        /// Gets the VP9 video format.
        /// </summary>
        public static VideoFormat Vp9 { get { return new VALMEBEX.BelneLio.Vp9.Format(); } }

        /// <summary>
        /// Gets the H264 video format.
        /// </summary>
        public static VideoFormat H264 { get { return new VALMEBEX.BelneLio.H264.Format(); } }

        /// <summary>
        /// Gets the H265 video format.
        /// </summary>
        public static VideoFormat H265 { get { return new VALMEBEX.BelneLio.H265.Format(); } }

        /// <summary>
        /// Gets the RGB24 video format.
        /// </summary>
        public static VideoFormat Rgb { get { return new VideoFormat(RgbName) { IsFixedBitrate = true }; } }

        /// <summary>
        /// Gets the BGR24 video format.
        /// </summary>
        public static VideoFormat Bgr { get { return new VideoFormat(BgrName) { IsFixedBitrate = true }; } }

        /// <summary>
        /// Gets the I420 video format.
        /// </summary>
        public static VideoFormat I420 { get { return new VideoFormat(I420Name) { IsFixedBitrate = true }; } }

        /// <summary>
        /// Gets the YV12 video format.
        /// </summary>
        public static VideoFormat Yv12 { get { return new VideoFormat(Yv12Name) { IsFixedBitrate = true }; } }

        /// <summary>
        /// Gets the NV12 video format.
        /// </summary>
        public static VideoFormat Nv12 { get { return new VideoFormat(Nv12Name) { IsFixedBitrate = true }; } }

        /// <summary>
        /// Gets the NV21 video format.
        /// </summary>
        public static VideoFormat Nv21 { get { return new VideoFormat(Nv21Name) { IsFixedBitrate = true }; } }

        /// <summary>
        /// Gets the RGBA video format.
        /// </summary>
        public static VideoFormat Rgba { get { return new VideoFormat(RgbaName) { IsFixedBitrate = true }; } }

        /// <summary>
        /// Gets the BGRA video format.
        /// </summary>
        public static VideoFormat Bgra { get { return new VideoFormat(BgraName) { IsFixedBitrate = true }; } }

        /// <summary>
        /// Gets the ARGB video format.
        /// </summary>
        public static VideoFormat Argb { get { return new VideoFormat(ArgbName) { IsFixedBitrate = true }; } }

        /// <summary>
        /// Gets the ABGR video format.
        /// </summary>
        public static VideoFormat Abgr { get { return new VideoFormat(AbgrName) { IsFixedBitrate = true }; } }

        /// <summary>
        /// Gets the VP8 video format name.
        /// </summary>
        public static string Vp8Name { get { return "VP8"; } }

        /// <summary>
        /// Gets the VP9 video format name.
        /// </summary>
        public static string Vp9Name { get { return "VP9"; } }

        /// <summary>
        /// Gets the H264 video format name.
        /// </summary>
        public static string H264Name { get { return "H264"; } }

        /// <summary>
        /// Gets the H265 video format name.
        /// </summary>
        public static string H265Name { get { return "H265"; } }

        /// <summary>
        /// Gets the RGB video format name.
        /// </summary>
        public static string RgbName { get { return "RGB"; } }

        /// <summary>
        /// Gets the BGR video format name.
        /// </summary>
        public static string BgrName { get { return "BGR"; } }

        /// <summary>
        /// Gets the I420 video format name.
        /// </summary>
        public static string I420Name { get { return "I420"; } }

        /// <summary>
        /// Gets the YV12 video format name.
        /// </summary>
        public static string Yv12Name { get { return "YV12"; } }

        /// <summary>
        /// Gets the NV12 video format name.
        /// </summary>
        public static string Nv12Name { get { return "NV12"; } }

        /// <summary>
        /// Gets the NV21 video format name.
        /// </summary>
        public static string Nv21Name { get { return "NV21"; } }

        /// <summary>
        /// Gets the RGBA video format name.
        /// </summary>
        public static string RgbaName { get { return "RGBA"; } }

        /// <summary>
        /// Gets the BGRA video format name.
        /// </summary>
        public static string BgraName { get { return "BGRA"; } }

        /// <summary>
        /// Gets the ARGB video format name.
        /// </summary>
        public static string ArgbName { get { return "ARGB"; } }

        /// <summary>
        /// Gets the ABGR video format name.
        /// </summary>
        public static string AbgrName { get { return "ABGR"; } }

        /// <summary>
        /// Gets a value indicating whether this video format uses compression.
        /// </summary>
        public override bool IsCompressed { get { return !IsRaw; } }

        /// <summary>
        /// Gets a value indicating whether this is a raw format video.
        /// </summary>
        public bool IsRaw { get { return IsYuvType || IsRgbType || IsRgbaType; } }

        /// <summary>
        /// Gets a value indicating whether this is a raw YUV format.
        /// </summary>
        public bool IsYuvType { get { return IsI420 || IsYv12 || IsNv12 || IsNv21; } }

        /// <summary>
        /// Gets a value indicating whether this is a raw RGB format.
        /// </summary>
        public bool IsRgbType { get { return IsRgb || IsBgr; } }

        /// <summary>
        /// Gets a value indicating whether this is a raw RGBA format.
        /// </summary>
        public bool IsRgbaType { get { return IsRgba || IsBgra || IsArgb || IsAbgr; } }

        /// <summary>
        /// Gets a value indicating whether this is an I420 video format.
        /// </summary>
        public bool IsI420 { get { return Name.Equals(I420Name, StringComparison.OrdinalIgnoreCase); } }

        /// <summary>
        /// Gets a value indicating whether this is a YV12 video format.
        /// </summary>
        public bool IsYv12 { get { return Name.Equals(Yv12Name, StringComparison.OrdinalIgnoreCase); } }

        /// <summary>
        /// Gets a value indicating whether this is an NV12 video format.
        /// </summary>
        public bool IsNv12 { get { return Name.Equals(Nv12Name, StringComparison.OrdinalIgnoreCase); } }
        
        /// <summary>
        /// Gets a value indicating whether this is an NV21 video format.
        /// </summary>
        public bool IsNv21 { get { return Name.Equals(Nv21Name, StringComparison.OrdinalIgnoreCase); } }

        /// <summary>
        /// Gets a value indicating whether this is an RGB video format.
        /// </summary>
        public bool IsRgb { get { return Name.Equals(RgbName, StringComparison.OrdinalIgnoreCase); } }

        /// <summary>
        /// Gets a value indicating whether this is a BGR video format.
        /// </summary>
        public bool IsBgr { get { return Name.Equals(BgrName, StringComparison.OrdinalIgnoreCase); } }

        /// <summary>
        /// Gets a value indicating whether this is an RGBA video format.
        /// </summary>
        public bool IsRgba { get { return Name.Equals(RgbaName, StringComparison.OrdinalIgnoreCase); } }

        /// <summary>
        /// Gets a value indicating whether this is an BGRA video format.
        /// </summary>
        public bool IsBgra { get { return Name.Equals(BgraName, StringComparison.OrdinalIgnoreCase); } }

        /// <summary>
        /// Gets a value indicating whether this is an ARGB video format.
        /// </summary>
        public bool IsArgb { get { return Name.Equals(ArgbName, StringComparison.OrdinalIgnoreCase); } }

        /// <summary>
        /// Gets a value indicating whether this is an ABGR video format.
        /// </summary>
        public bool IsAbgr { get { return Name.Equals(AbgrName, StringComparison.OrdinalIgnoreCase); } }

        /// <summary>
        /// Gets a value indicating whether this is a VP8 video format.
        /// </summary>
        public bool IsVp8 { get { return Name.Equals(Vp8Name, StringComparison.OrdinalIgnoreCase); } }

        /// <summary>
        /// Gets a value indicating whether this is a VP9 video format.
        /// </summary>
        public bool IsVp9 { get { return Name.Equals(Vp9Name, StringComparison.OrdinalIgnoreCase); } }

        /// <summary>
        /// Gets a value indicating whether this is an H264 video format.
        /// </summary>
        public bool IsH264 { get { return Name.Equals(H264Name, StringComparison.OrdinalIgnoreCase); } }

        /// <summary>
        /// Gets a value indicating whether this is an H265 video format.
        /// </summary>
        public bool IsH265 { get { return Name.Equals(H265Name, StringComparison.OrdinalIgnoreCase); } }

        /// <summary>
        /// Gets or sets the FourCC identifier.
        /// </summary>
        public int FourCC {
            // Returns 0 for any name without an entry, including VP8, VP9, H264 and H265. The
            // lookup uses the default case-sensitive comparer, unlike the IsXxx checks, so "i420"
            // also gives 0.
            get {
                return FormatNameToFourCC(Name);
            }
            // An unknown code sets Name to an empty string rather than throwing.
            set {
                Name = FourCCToFormatName(value);
            }
        }

        /// <summary>
        /// Returns null.
        /// </summary>
        public override string Parameters {
            // Raw and generic video formats carry no extra format parameters, so this is always
            // null here.
            get {
                return null;
            }
        }

        /// <summary>
        /// Gets the format info.
        /// </summary>
        public override FormatInfo Info {
            get {
                // Each read allocates a new FormatInfo, so cache it if it is used in a loop.
                return new FormatInfo(this);
            }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="VideoFormat" /> class.
        /// </summary>
        protected VideoFormat()
            : base() {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="VideoFormat" /> class.
        /// </summary>
        /// <param name="name">The human-readable format name.</param>
        public VideoFormat(string name)
            : base(name, DefaultClockRate ) {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="VideoFormat" /> class.
        /// </summary>
        /// <param name="name">The human-readable format name.</param>
        /// <param name="clockRate">The video clock rate.</param>
        public VideoFormat(string name, int clockRate)
            : base(name, clockRate) {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="VideoFormat" /> class.
        /// </summary>
        /// <param name="name">The human-readable format name.</param>
        /// <param name="clockRate">The video clock rate.</param>
        /// <param name="profile">The video profile.</param>
        /// <param name="level">The video level.</param>
        public VideoFormat(string name, int clockRate, string profile, string level) :
            base(name, clockRate, profile, level) {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="VideoFormat" /> class.
        /// </summary>
        /// <param name="name">The human-readable format name.</param>
        /// <param name="clockRate">The video clock rate.</param>
        /// <param name="packetizationMode">The packetization mode.</param>
        public VideoFormat(string name, int clockRate, string packetizationMode) : base(name, clockRate, packetizationMode) {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="VideoFormat" /> class.
        /// </summary>
        /// <param name="name">The human-readable format name.</param>
        /// <param name="clockRate">The video clock rate.</param>
        /// <param name="profile">The video profile.</param>
        /// <param name="level">The video level.</param>
        /// <param name="packetizationMode">The packetization mode.</param>
        public VideoFormat(string name, int clockRate, string profile, string level, string packetizationMode)
            : base(name, clockRate, profile, level, packetizationMode) {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="VideoFormat" /> class.
        /// </summary>
        /// <param name="name">The human-readable format name.</param>
        /// <param name="clockRate">The video clock rate.</param>
        /// <param name="profile">The video profile.</param>
        /// <param name="level">The video level.</param>
        /// <param name="packetizationMode">The packetization mode.</param>
        /// <param name="tier">The video tier.</param>
        public VideoFormat(string name, int clockRate, string profile, string level, string packetizationMode, string tier)
            : base(name, clockRate, profile, level, packetizationMode, tier) {
        }

        /// <summary>
        /// Clones this video format.
        /// </summary>
        public override VideoFormat Clone() {
            return base.Clone();
        }

        /// <summary>
        /// Creates an instance.
        /// </summary>
        protected override VideoFormat CreateInstance() {
            return new VideoFormat();
        }

        /// <summary>
        /// Runs before any static member is first used, so FourCCLookup is always filled before the
        /// reverse lookup can be built from it.
        /// </summary>
        static VideoFormat() {
            // http://www.fourcc.org/rgb.php
            FourCCLookup[RgbName] = ToFourCC('r', 'a', 'w', ' ');
            FourCCLookup[BgrName] = ToFourCC('2', '4', 'B', 'G');

            // http://www.fourcc.org/yuv.php
            FourCCLookup[Nv12Name] = ToFourCC('N', 'V', '1', '2');
            FourCCLookup[Nv21Name] = ToFourCC('N', 'V', '2', '1');
            FourCCLookup[I420Name] = ToFourCC('I', '4', '2', '0');
            FourCCLookup[Yv12Name] = ToFourCC('Y', 'V', '1', '2');

            // http://www.fourcc.org/rgba.php
            FourCCLookup[ArgbName] = ToFourCC('A', 'R', 'G', 'B');
            FourCCLookup[AbgrName] = ToFourCC('A', 'B', 'G', 'R');
            FourCCLookup[RgbaName] = ToFourCC('R', 'G', 'B', 'A');
            FourCCLookup[BgraName] = ToFourCC('B', 'G', 'R', 'A');
        }

        /// <summary>
        /// Converts a string FourCC value to an integer.
        /// </summary>
        public static int ToFourCC(string fourcc) {
            // The string needs at least four characters. A shorter one throws
            // IndexOutOfRangeException, and characters after the fourth are ignored.
            return ToFourCC(fourcc[0], fourcc[1], fourcc[2], fourcc[3]);
        }

        /// <summary>
        /// Converts four FourCC characters to an integer.
        /// </summary>
        public static int ToFourCC(char a, char b, char c, char d) {
            // Packs the characters little-endian, with the first character in the low byte. For
            // example 'N','V','1','2' gives 0x32 << 24 | 0x31 << 16 | 0x56 << 8 | 0x4E =
            // 0x3231564E. Only characters up to 0xFF keep to their own byte.
            return a | (BitAssistant.LeftShiftInteger(b, 8)) | (BitAssistant.LeftShiftInteger(c, 16)) | (BitAssistant.LeftShiftInteger(d, 24));
        }

        /// <summary>
        /// Gets the FourCC ID for a given format name.
        /// </summary>
        public static int FormatNameToFourCC(string formatName) {
            // A null name throws ArgumentNullException from the dictionary.
            if (FourCCLookup.ContainsKey(formatName)) {
                return FourCCLookup[formatName];
            } else {
                return 0;
            }
        }

        /// <summary>
        /// Gets the format name for a given FourCC ID.
        /// </summary>
        public string FourCCToFormatName(int fourcc) {
            // Fills a local dictionary and publishes it only when complete, so another thread
            // never reads a half-built map. At worst it is built twice.
            if (ReverseFourCCLookup == null) {
                var reverseLookup = new Dictionary<int, string>();
                foreach (var key in FourCCLookup.Keys) {
                    reverseLookup[FourCCLookup[key]] = key;
                }
                ReverseFourCCLookup = reverseLookup;
            }
            string formatName = null;
            if (ReverseFourCCLookup.TryGetValue(fourcc, out formatName)) {
                return formatName;
            } else {
                // Unknown codes map to an empty string, not null, so the FourCC setter never
                // stores null.
                return "";
            }
        }


        /// <summary>
        /// Returns the JSON representation.
        /// </summary>
        public string ToJson() {
            return ToJson(this);
        }

        /// <summary>
        /// Converts a format to JSON.
        /// </summary>
        public static string ToJson(VideoFormat videoFormat) {
            // These keys must match the cases in FromJson, or the value will not round-trip.
            return JsonSerializer.SerializeObject(videoFormat, delegate (VideoFormat obj, Dictionary<string, string> jsonObject) {
                jsonObject["name"] = JsonSerializer.SerializeString(videoFormat.Name);
                jsonObject["clockRate"] = JsonSerializer.SerializeInteger(videoFormat.ClockRate);
                jsonObject["isPacketized"] = JsonSerializer.SerializeBoolean(videoFormat.IsPacketized);
                jsonObject["isEncrypted"] = JsonSerializer.SerializeBoolean(videoFormat.IsEncrypted);
                jsonObject["registeredPayloadType"] = JsonSerializer.SerializeInteger(videoFormat.RegisteredPayloadType);
                jsonObject["staticPayloadType"] = JsonSerializer.SerializeInteger(videoFormat.StaticPayloadType);
                jsonObject["packetizationMode"] = JsonSerializer.SerializeString(videoFormat.PacketizationMode);
                jsonObject["profile"] = JsonSerializer.SerializeString(videoFormat.Profile);
                jsonObject["level"] = JsonSerializer.SerializeString(videoFormat.Level);
                jsonObject["tier"] = JsonSerializer.SerializeString(videoFormat.Tier);
                jsonObject["levelIsStrict"] = JsonSerializer.SerializeBoolean(videoFormat.LevelIsStrict);
            });
        }

        /// <summary>
        /// Converts a format from JSON.
        /// </summary>
        public static VideoFormat FromJson(string videoFormatJson) {
            // Unknown keys are ignored, and missing keys keep the defaults of the parameterless
            // constructor.
            return JsonSerializer.DeserializeObject(videoFormatJson, () => new VideoFormat(),
                delegate (VideoFormat videoFormat, string name, string valueJson) {
                    switch (name) {
                        case "name":
                            videoFormat.Name = JsonSerializer.DeserializeString(valueJson);
                            break;
                        case "clockRate":
                            // .Value throws InvalidOperationException if the JSON value is null or
                            // not an integer. The same holds for the other .Value reads below.
                            videoFormat.ClockRate = JsonSerializer.DeserializeInteger(valueJson).Value;
                            break;
                        case "isPacketized":
                            videoFormat.IsPacketized = JsonSerializer.DeserializeBoolean(valueJson).Value;
                            break;
                        case "isEncrypted":
                            videoFormat.IsEncrypted = JsonSerializer.DeserializeBoolean(valueJson).Value;
                            break;
                        case "registeredPayloadType":
                            videoFormat.RegisteredPayloadType = JsonSerializer.DeserializeInteger(valueJson).Value;
                            break;
                        case "staticPayloadType":
                            videoFormat.StaticPayloadType = JsonSerializer.DeserializeInteger(valueJson).Value;
                            break;
                        case "packetizationMode":
                            videoFormat.PacketizationMode = JsonSerializer.DeserializeString(valueJson);
                            break;
                        case "profile":
                            videoFormat.Profile = JsonSerializer.DeserializeString(valueJson);
                            break;
                        case "level":
                            videoFormat.Level = JsonSerializer.DeserializeString(valueJson);
                            break;
                        case "tier":
                            videoFormat.Tier = JsonSerializer.DeserializeString(valueJson);
                            break;
                        case "levelIsStrict":
                            videoFormat.LevelIsStrict = JsonSerializer.DeserializeBoolean(valueJson).Value;
                            break;
                    }
                });
        }

        /// <summary>
        /// Creates a format from a format info.
        /// </summary>
        /// <param name="info">The format info.</param>
        public static VideoFormat FromFormatInfo(FormatInfo info) {
            // Only the name and clock rate are carried over. Profile, level, tier and
            // packetization mode keep their defaults.
            return new VideoFormat(info.Name, info.ClockRate);
        }

        /// <summary>
        /// Checks whether the specified profile is compatible with the profile of this format.
        /// </summary>
        protected override bool IsProfileCompatible(string profile) {
            // Only 4-hex-digit profiles (two bytes) are compared, and only by their first byte.
            // For example this "42e0" against "4d00" gives 0x42 <= 0x4D, so they are compatible.
            // Any other length falls back to the base check.
            if (IsH264 && Profile.Length == 4 && profile.Length == 4) {
                var profile1 = BitAssistant.GetHexBytes(Profile);
                var profile2 = BitAssistant.GetHexBytes(profile);
                return (profile1[0] <= profile2[0]); // tie goes to the newer spec
            }
            return base.IsProfileCompatible(profile);
        }

        /// <summary>
        /// Checks whether the specified level is compatible with the level of this format.
        /// </summary>
        protected override bool IsLevelCompatible(string level) {
            if (IsH264) {
                // Levels must be exactly 2 hex digits (one byte). For example "1f" (31) against
                // "28" (40) is compatible. Any other length falls back to the base check.
                if (Level.Length == 2 && level.Length == 2) {
                    var level1 = BitAssistant.GetHexBytes(Level);
                    var level2 = BitAssistant.GetHexBytes(level);
                    return (level1[0] <= level2[0]); // tie goes to the newer spec
                }
            } else if (IsH265) {
                // H265 levels are compared as decimal integers, so "93" is less than "120". An
                // empty level on either side falls back to the base check.
                if (!string.IsNullOrEmpty(Level) && !string.IsNullOrEmpty(level)) {
                    var level1 = ParseAssistant.ParseIntegerValue(Level);
                    var level2 = ParseAssistant.ParseIntegerValue(level);
                    return (level1 <= level2);
                }
            }
            return base.IsLevelCompatible(level);
        }

        /// <summary>
        /// Updates the fmtp of this format to a compatible setting with the specified format.
        /// </summary>
        protected override void UpdateProfileToCompatible(VideoFormat format) {
            if (IsH264 && format.Profile != null) {
                if (Profile != null && Profile.Length == 4 && format.Profile.Length == 4) {
                    var profile1 = BitAssistant.GetHexBytes(Profile);
                    var profile2 = BitAssistant.GetHexBytes(format.Profile);
                    // Takes the other format's first byte and ORs the second bytes together. For
                    // example this "42e0" and other "4280" give bytes {0x42, 0xE0}.
                    Profile = BitAssistant.GetHexString(new byte[] { profile2[0], (byte)(profile1[1] | profile2[1]) });
                } else {
                    // A profile that is not four digits, or a null own profile, is replaced by the
                    // other format's profile as-is.
                    Profile = format.Profile;
                }
            }
            // Runs after the H264 adjustment, so the base sees the updated Profile.
            base.UpdateProfileToCompatible(format);
        }

        /// <summary>
        /// Gets the minimum (i.e., most constraining) level.
        /// </summary>
        protected override string GetMinLevel(string level1, string level2) {
            // Unlike IsLevelCompatible, there is no length check here. Both levels must parse as
            // hex with at least one byte. On a tie level1 is returned; for example "1f" and "28"
            // give "1f".
            if (IsH264) {
                var levelLevel1 = BitAssistant.GetHexBytes(level1);
                var levelLevel2 = BitAssistant.GetHexBytes(level2);
                if (levelLevel1[0] > levelLevel2[0]) {
                    return level2;
                } else {
                    return level1;
                }
            } else if (IsH265 && !string.IsNullOrEmpty(level1) && !string.IsNullOrEmpty(level2)) {
                var level1_0 = ParseAssistant.ParseIntegerValue(level1);
                var level2_0 = ParseAssistant.ParseIntegerValue(level2);
                // On a tie level1 is returned.
                if (level1_0 <= level2_0) {
                    return level1;
                } else {
                    return level2;
                }
            } else {
                return base.GetMinLevel(level1, level2);
            }
        }

        /// <summary>
        /// Gets the maximum (i.e., least constraining) level.
        /// </summary>
        protected override string GetMaxLevel(string level1, string level2) {
            // On a tie level2 is returned. For example "1f" and "28" give "28".
            if (IsH264) {
                var levelLevel1 = BitAssistant.GetHexBytes(level1);
                var levelLevel2 = BitAssistant.GetHexBytes(level2);
                if (levelLevel1[0] > levelLevel2[0]) {
                    return level1;
                } else {
                    return level2;
                }
            } else if (IsH265 && !string.IsNullOrEmpty(level1) && !string.IsNullOrEmpty(level2)) {
                var level1_0 = ParseAssistant.ParseIntegerValue(level1);
                var level2_0 = ParseAssistant.ParseIntegerValue(level2);
                // On a tie level2 is returned.
                if (level1_0 <= level2_0) {
                    return level2;
                } else {
                    return level1;
                }
            } else {
                return base.GetMaxLevel(level1, level2);
            }
        }
    }
}
