/*
 * Represents one track entry: number, UID, type, flags, cache limits, default duration, name,
 * language, codec data, and nested Video, Audio and ContentEncodings elements. The parameterless
 * constructor fills in defaults and a random UID. The byte-array constructor starts from those and
 * overwrites them with each child found in the body, collecting repeated AttachmentLink children
 * into AttachmentLinks. GetInnerBytes writes the fields back in a fixed order, omits flags,
 * MinCache and Language that equal their defaults unless WriteDefaultValues is set, and appends
 * nested elements through their own GetBytes.
 */
using System.Collections.Generic;

namespace VALMEBEX.BelneLio.Matroska
{
    public class TrackEntry : Element
    {
        /// <summary>
        /// CodecId values; VideoRecorder picks one of the four video IDs from its input format.
        /// </summary>
        public static string Vp8CodecId { get { return "V_VP8"; } }
        public static string Vp9CodecId { get { return "V_VP9"; } }
        public static string H264CodecId { get { return "V_MPEG4/ISO/AVC"; } }
        public static string H265CodecId { get { return "V_MPEGH/ISO/HEVC"; } }
        public static string OpusCodecId { get { return "A_OPUS"; } }
        public static string PcmCodecId { get { return "A_MS/ACM"; } }
        public static string AacCodecId { get { return "A_AAC"; } }

        /// <summary>
        /// Integer format tag constants; nothing in this class reads or writes them.
        /// </summary>
        public static int PcmuFormatTag { get { return 0x0007; } }
        public static int PcmaFormatTag { get { return 0x0006; } }
        public static int G722FormatTag { get { return 0x028F; } }
        public static int L16FormatTag { get { return 0x0001; } }

        /// <summary>
        /// Child IDs of the track entry body, matched during parsing and passed to the write
        /// helpers.
        /// </summary>
        static byte[] TrackNumberId = new byte[] { 0xD7 };
        static byte[] TrackUidId = new byte[] { 0x73, 0xC5 };
        static byte[] TrackTypeId = new byte[] { 0x83 };
        static byte[] FlagEnabledId = new byte[] { 0xB9 };
        static byte[] FlagDefaultId = new byte[] { 0x88 };
        static byte[] FlagForcedId = new byte[] { 0x55, 0xAA };
        static byte[] FlagLacingId = new byte[] { 0x9C };
        static byte[] MinCacheId = new byte[] { 0x6D, 0xE7 };
        static byte[] MaxCacheId = new byte[] { 0x6D, 0xF8 };
        static byte[] DefaultDurationId = new byte[] { 0x23, 0xE3, 0x83 };
        static byte[] TrackTimecodeScaleId = new byte[] { 0x23, 0x31, 0x4F };
        static byte[] NameId = new byte[] { 0x53, 0x6E };
        static byte[] LanguageId = new byte[] { 0x22, 0xB5, 0x9C };
        static byte[] CodecIdId = new byte[] { 0x86 };
        static byte[] CodecPrivateId = new byte[] { 0x63, 0xA2 };
        static byte[] CodecNameId = new byte[] { 0x25, 0x86, 0x88 };
        static byte[] CodecDelayId = new byte[] { 0x56, 0xAA };
        static byte[] SeekPreRollId = new byte[] { 0x56, 0xBB };
        static byte[] AttachmentLinkId = new byte[] { 0x74, 0x46 };

        public static byte[] EbmlId { get { return new byte[] { 0xAE }; } }
        public override byte[] Id { get { return EbmlId; } }

        /// <summary>
        /// Non-nullable fields are always either written or compared against a default; nullable
        /// fields and reference types are written only when set.
        /// </summary>
        public long TrackNumber { get; set; }
        public long TrackUid { get; set; }
        public long TrackType { get; set; }
        public bool FlagEnabled { get; set; }
        public bool FlagDefault { get; set; }
        public bool FlagForced { get; set; }
        public bool FlagLacing { get; set; }
        public long MinCache { get; set; }
        public long? MaxCache { get; set; }
        public long? DefaultDuration { get; set; }
        public float? TrackTimecodeScale { get; set; }
        public string Name { get; set; }
        public string Language { get; set; }
        public string CodecId { get; set; }
        public byte[] CodecPrivate { get; set; }
        public string CodecName { get; set; }
        public long? CodecDelay { get; set; }
        public long? SeekPreRoll { get; set; }
        /// <summary>
        /// Null unless at least one AttachmentLink child was parsed or a caller assigns it; each
        /// element is written as its own child.
        /// </summary>
        public long[] AttachmentLinks { get; set; }
        public Video Video { get; set; }
        public Audio Audio { get; set; }
        public ContentEncodings ContentEncodings { get; set; }

        /// <summary>
        /// These defaults are assigned by the parameterless constructor and also compared in
        /// GetInnerBytes to decide whether a field is written, so changing one affects both
        /// behaviours.
        /// </summary>
        public static bool DefaultFlagEnabled { get { return true; } }
        public static bool DefaultFlagDefault { get { return true; } }
        public static bool DefaultFlagForced { get { return false; } }
        public static bool DefaultFlagLacing { get { return true; } }
        public static long DefaultMinCache { get { return 0; } }
        public static string DefaultLanguage { get { return "eng"; } }

        public TrackEntry()
        {
            // Every new entry gets a random UID from LockedRandomizer.NextLong. When parsing, a
            // TrackUid child in the body replaces it; otherwise the random value remains.
            TrackUid = LockedRandomizer.NextLong();
            FlagEnabled = DefaultFlagEnabled;
            FlagDefault = DefaultFlagDefault;
            FlagForced = DefaultFlagForced;
            FlagLacing = DefaultFlagLacing;
            MinCache = DefaultMinCache;
            Language = DefaultLanguage;
        }

        /// <summary>
        /// Chains to the parameterless constructor, so any child missing from the body keeps its
        /// default, including the random TrackUid and the Language.
        /// </summary>
        public TrackEntry(byte[] bytes)
            : this()
        {
            // AttachmentLink may repeat, so its values are collected here in body order and turned
            // into an array only after the loop.
            var attachmentLinks = new List<long>();

            var index = 0;
            // Same ID/value walk as the other elements: ReadId then ReadValue, each advancing
            // index through its out parameter. A repeated single-valued child overwrites the
            // earlier one.
            while (index < bytes.Length)
            {
                var id = Element.ReadId(bytes, index, out index);
                var value = Element.ReadValue(bytes, index, out index);
                if (Element.Compare(id, TrackNumberId))
                {
                    // ReadUnsignedInteger returns a long, so track numbers, UIDs and types are all
                    // held as long.
                    TrackNumber = Element.ReadUnsignedInteger(value);
                }
                else if (Element.Compare(id, TrackUidId))
                {
                    TrackUid = Element.ReadUnsignedInteger(value);
                }
                else if (Element.Compare(id, TrackTypeId))
                {
                    TrackType = Element.ReadUnsignedInteger(value);
                }
                else if (Element.Compare(id, FlagEnabledId))
                {
                    FlagEnabled = Element.ReadBool(value);
                }
                else if (Element.Compare(id, FlagDefaultId))
                {
                    FlagDefault = Element.ReadBool(value);
                }
                else if (Element.Compare(id, FlagForcedId))
                {
                    FlagForced = Element.ReadBool(value);
                }
                else if (Element.Compare(id, FlagLacingId))
                {
                    FlagLacing = Element.ReadBool(value);
                }
                else if (Element.Compare(id, MinCacheId))
                {
                    MinCache = Element.ReadUnsignedInteger(value);
                }
                else if (Element.Compare(id, MaxCacheId))
                {
                    MaxCache = Element.ReadUnsignedInteger(value);
                }
                else if (Element.Compare(id, DefaultDurationId))
                {
                    DefaultDuration = Element.ReadUnsignedInteger(value);
                }
                else if (Element.Compare(id, TrackTimecodeScaleId))
                {
                    TrackTimecodeScale = Element.ReadFloat(value);
                }
                else if (Element.Compare(id, NameId))
                {
                    Name = Element.ReadUtf8(value);
                }
                else if (Element.Compare(id, LanguageId))
                {
                    // Language and CodecId go through ReadString, while Name and CodecName use
                    // ReadUtf8; WriteString and WriteUtf8 follow the same split on output.
                    Language = Element.ReadString(value);
                }
                else if (Element.Compare(id, CodecIdId))
                {
                    CodecId = Element.ReadString(value);
                }
                else if (Element.Compare(id, CodecPrivateId))
                {
                    // CodecPrivate keeps the raw value bytes returned by ReadValue, without
                    // decoding them.
                    CodecPrivate = value;
                }
                else if (Element.Compare(id, CodecNameId))
                {
                    CodecName = Element.ReadUtf8(value);
                }
                else if (Element.Compare(id, CodecDelayId))
                {
                    CodecDelay = Element.ReadUnsignedInteger(value);
                }
                else if (Element.Compare(id, SeekPreRollId))
                {
                    SeekPreRoll = Element.ReadUnsignedInteger(value);
                }
                else if (Element.Compare(id, AttachmentLinkId))
                {
                    attachmentLinks.Add(Element.ReadUnsignedInteger(value));
                }
                else if (Element.Compare(id, Matroska.Video.EbmlId))
                {
                    Video = new Video(value);
                }
                else if (Element.Compare(id, Matroska.Audio.EbmlId))
                {
                    Audio = new Audio(value);
                }
                else if (Element.Compare(id, Matroska.ContentEncodings.EbmlId))
                {
                    ContentEncodings = new ContentEncodings(value);
                }
                else if (!Element.Compare(id, EbmlCrc32.EbmlId) && (!Element.Compare(id, EbmlVoid.EbmlId)))
                {
                    Log.Warn("Unrecognized ID in MatroskaTrackEntry: " + BitAssistant.GetHexString(id));
                }
            }
            // With no AttachmentLink children, AttachmentLinks stays null and GetInnerBytes writes
            // none.
            if (attachmentLinks.Count > 0)
            {
                var attachmentLinkArray = new long[attachmentLinks.Count];
                for (var i = 0; i < attachmentLinks.Count; i++)
                {
                    attachmentLinkArray[i] = attachmentLinks[i];
                }
                AttachmentLinks = attachmentLinkArray;
            }
        }

        protected override byte[] GetInnerBytes()
        {
            // Without a CodecId nothing is serialized: null is returned and every other field is
            // ignored.
            if (CodecId == null)
            {
                return null;
            }

            var byteOutputStream = new ByteOutputStream();
            // TrackNumber, TrackUid and TrackType are written unconditionally, even when zero.
            WriteUnsignedInteger(TrackNumber, TrackNumberId, byteOutputStream);
            WriteUnsignedInteger(TrackUid, TrackUidId, byteOutputStream);
            WriteUnsignedInteger(TrackType, TrackTypeId, byteOutputStream);
            // Each of these is skipped when it equals its default. For example, FlagLacing false
            // differs from DefaultFlagLacing true, so it is written even with WriteDefaultValues
            // off.
            if (WriteDefaultValues || FlagEnabled != DefaultFlagEnabled)
            {
                WriteBool(FlagEnabled, FlagEnabledId, byteOutputStream);
            }
            if (WriteDefaultValues || FlagDefault != DefaultFlagDefault)
            {
                WriteBool(FlagDefault, FlagDefaultId, byteOutputStream);
            }
            if (WriteDefaultValues || FlagForced != DefaultFlagForced)
            {
                WriteBool(FlagForced, FlagForcedId, byteOutputStream);
            }
            if (WriteDefaultValues || FlagLacing != DefaultFlagLacing)
            {
                WriteBool(FlagLacing, FlagLacingId, byteOutputStream);
            }
            if (WriteDefaultValues || MinCache != DefaultMinCache)
            {
                WriteUnsignedInteger(MinCache, MinCacheId, byteOutputStream);
            }
            if (MaxCache != null)
            {
                WriteUnsignedInteger(MaxCache.Value, MaxCacheId, byteOutputStream);
            }
            if (DefaultDuration != null)
            {
                WriteUnsignedInteger(DefaultDuration.Value, DefaultDurationId, byteOutputStream);
            }
            if (TrackTimecodeScale != null)
            {
                WriteFloat(TrackTimecodeScale.Value, TrackTimecodeScaleId, byteOutputStream);
            }
            if (Name != null)
            {
                WriteUtf8(Name, NameId, byteOutputStream);
            }
            // With WriteDefaultValues off, a Language of "eng" is omitted. A null Language passes
            // the outer check but is stopped by the inner null test, and any other string, such as
            // "fre", is written.
            if (WriteDefaultValues || Language != DefaultLanguage)
            {
                if (Language != null) { WriteString(Language, LanguageId, byteOutputStream); }
            }
            // CodecId cannot be null here because of the early return above.
            WriteString(CodecId, CodecIdId, byteOutputStream);
            if (CodecPrivate != null)
            {
                Write(CodecPrivate, CodecPrivateId, byteOutputStream);
            }
            if (CodecName != null)
            {
                WriteUtf8(CodecName, CodecNameId, byteOutputStream);
            }
            if (CodecDelay != null)
            {
                WriteUnsignedInteger(CodecDelay.Value, CodecDelayId, byteOutputStream);
            }
            if (SeekPreRoll != null)
            {
                WriteUnsignedInteger(SeekPreRoll.Value, SeekPreRollId, byteOutputStream);
            }
            if (AttachmentLinks != null)
            {
                foreach (var attachmentLink in AttachmentLinks)
                {
                    WriteUnsignedInteger(attachmentLink, AttachmentLinkId, byteOutputStream);
                }
            }
            // Nested elements are appended as complete elements through their own GetBytes, after
            // all scalar children.
            if (Video != null)
            {
                byteOutputStream.WriteBuffer(Video.GetBytes());
            }
            if (Audio != null)
            {
                byteOutputStream.WriteBuffer(Audio.GetBytes());
            }
            if (ContentEncodings != null)
            {
                byteOutputStream.WriteBuffer(ContentEncodings.GetBytes());
            }
            return byteOutputStream.ToArray();
        }
    }
}
