/*
 * Parses and serializes the segment information element: the UIDs and file names of this segment
 * and its neighbours, timecode scale, duration, title, application names and date. The byte-array
 * constructor reads the body as a flat run of ID/value pairs and sends each known ID to an Element
 * reader. GetInnerBytes reverses this through the base class's Write helpers and skips any
 * optional field left null. Both paths start TimecodeScale at DefaultTimecodeScale, and Merge only
 * checks that two instances agree on it.
 */
using System;

namespace VALMEBEX.BelneLio.Matroska
{
    public class SegmentInfo : Element
    {
        /// <summary>
        /// Child IDs compared against each parsed ID and passed to the write helpers. They are
        /// static arrays shared by every instance, so modifying one would change parsing and output
        /// everywhere.
        /// </summary>
        static byte[] SegmentUidId = new byte[] { 0x73, 0xA4 };
        static byte[] SegmentFilenameId = new byte[] { 0x73, 0x84 };
        static byte[] PrevUidId = new byte[] { 0x3C, 0xB9, 0x23 };
        static byte[] PrevFilenameId = new byte[] { 0x3C, 0x83, 0xAB };
        static byte[] NextUidId = new byte[] { 0x3E, 0xB9, 0x23 };
        static byte[] NextFilenameId = new byte[] { 0x3E, 0x83, 0xBB };
        static byte[] TimecodeScaleId = new byte[] { 0x2A, 0xD7, 0xB1 };
        static byte[] DurationId = new byte[] { 0x44, 0x89 };
        static byte[] TitleId = new byte[] { 0x7B, 0xA9 };
        static byte[] MuxingAppId = new byte[] { 0x4D, 0x80 };
        static byte[] WritingAppId = new byte[] { 0x57, 0x41 };
        static byte[] DateUtcId = new byte[] { 0x44, 0x61 };

        /// <summary>
        /// Returns a new array on each call, so a caller that changes the result does not alter the
        /// ID seen by later callers.
        /// </summary>
        public static byte[] EbmlId { get { return new byte[] { 0x15, 0x49, 0xA9, 0x66 }; } }
        public override byte[] Id { get { return EbmlId; } }

        public Guid? SegmentUid { get; set; }
        public string SegmentFilename { get; set; }
        public Guid? PrevUid { get; set; }
        public string PrevFilename { get; set; }
        public Guid? NextUid { get; set; }
        public string NextFilename { get; set; }
        /// <summary>
        /// Not nullable, so a value is always present; it stays at DefaultTimecodeScale when the
        /// source omits it.
        /// </summary>
        public long TimecodeScale { get; set; }
        public float? Duration { get; set; }
        public string Title { get; set; }
        public string MuxingApp { get; set; }
        public string WritingApp { get; set; }
        public DateTime? DateUtc { get; set; }

        public static long DefaultTimecodeScale { get { return 1000000L; } }

        public SegmentInfo()
        {
            // Set before parsing, so a body without a TimecodeScale child keeps the default and a
            // parsed child overrides it.
            this.TimecodeScale = DefaultTimecodeScale;
        }

        public SegmentInfo(byte[] bytes)
            : this()
        {
            // ReadId and ReadValue each return the next index through their out parameter, so the
            // ID must be read before its value. The loop ends once index reaches the end of the
            // body, and a repeated child overwrites the earlier value.
            var index = 0;
            while (index < bytes.Length)
            {
                var id = Element.ReadId(bytes, index, out index);
                var value = Element.ReadValue(bytes, index, out index);
                if (Element.Compare(id, SegmentUidId))
                {
                    SegmentUid = Element.ReadGuid(value);
                }
                else if (Element.Compare(id, SegmentFilenameId))
                {
                    SegmentFilename = Element.ReadUtf8(value);
                }
                else if (Element.Compare(id, PrevUidId))
                {
                    PrevUid = Element.ReadGuid(value);
                }
                else if (Element.Compare(id, PrevFilenameId))
                {
                    PrevFilename = Element.ReadUtf8(value);
                }
                else if (Element.Compare(id, NextUidId))
                {
                    NextUid = Element.ReadGuid(value);
                }
                else if (Element.Compare(id, NextFilenameId))
                {
                    NextFilename = Element.ReadUtf8(value);
                }
                else if (Element.Compare(id, TimecodeScaleId))
                {
                    this.TimecodeScale = Element.ReadUnsignedInteger(value);
                }
                else if (Element.Compare(id, DurationId))
                {
                    Duration = Element.ReadFloat(value);
                }
                else if (Element.Compare(id, TitleId))
                {
                    Title = Element.ReadUtf8(value);
                }
                else if (Element.Compare(id, MuxingAppId))
                {
                    MuxingApp = Element.ReadString(value);
                }
                else if (Element.Compare(id, WritingAppId))
                {
                    WritingApp = Element.ReadUtf8(value);
                }
                else if (Element.Compare(id, DateUtcId))
                {
                    DateUtc = Element.ReadDate(value);
                }
                else if (!Element.Compare(id, EbmlCrc32.EbmlId) && (!Element.Compare(id, EbmlVoid.EbmlId)))
                {
                    Log.Warn("Unrecognized ID in MatroskaSegmentInfo: " + BitAssistant.GetHexString(id));
                }
            }
        }

        protected override byte[] GetInnerBytes()
        {
            var byteOutputStream = new ByteOutputStream();
            // Optional fields are written only when set, in this fixed order, whatever order they
            // were parsed in.
            if (SegmentUid != null)
            {
                WriteGuid(SegmentUid.Value, SegmentUidId, byteOutputStream);
            }
            if (SegmentFilename != null)
            {
                WriteUtf8(SegmentFilename, SegmentFilenameId, byteOutputStream);
            }
            if (PrevUid != null)
            {
                WriteGuid(PrevUid.Value, PrevUidId, byteOutputStream);
            }
            if (PrevFilename != null)
            {
                WriteUtf8(PrevFilename, PrevFilenameId, byteOutputStream);
            }
            if (NextUid != null)
            {
                WriteGuid(NextUid.Value, NextUidId, byteOutputStream);
            }
            if (NextFilename != null)
            {
                WriteUtf8(NextFilename, NextFilenameId, byteOutputStream);
            }
            // TimecodeScale is omitted when it equals the default: 1000000 produces no child
            // unless WriteDefaultValues is set, while 500000 is always written.
            if (WriteDefaultValues || TimecodeScale != DefaultTimecodeScale)
            {
                WriteUnsignedInteger(TimecodeScale, TimecodeScaleId, byteOutputStream);
            }
            if (Duration != null)
            {
                WriteFloat(Duration.Value, DurationId, byteOutputStream);
            }
            if (Title != null)
            {
                WriteUtf8(Title, TitleId, byteOutputStream);
            }
            if (MuxingApp != null)
            {
                WriteString(MuxingApp, MuxingAppId, byteOutputStream);
            }
            if (WritingApp != null)
            {
                WriteUtf8(WritingApp, WritingAppId, byteOutputStream);
            }
            if (DateUtc != null)
            {
                WriteDate(DateUtc.Value, DateUtcId, byteOutputStream);
            }
            return byteOutputStream.ToArray();
        }

        /// <summary>
        /// Combines no fields. It only throws when the other instance has a different
        /// TimecodeScale; a null argument or a matching scale leaves this instance unchanged.
        /// </summary>
        public void Merge(SegmentInfo segmentInfo)
        {
            if (segmentInfo != null && segmentInfo.TimecodeScale != TimecodeScale)
            {
                throw new Exception("Could not merge segment infos. Timecode scales do not match.");
            }
        }
    }
}
