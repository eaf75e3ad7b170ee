/*
 * Parses and serializes the video settings nested in a track entry: interlacing, pixel size and
 * crop, display size and unit, and alpha mode. The byte-array constructor reads the body's
 * ID/value pairs over the defaults set by the parameterless constructor. GetInnerBytes always
 * writes PixelWidth and PixelHeight, writes the other long fields only when they differ from their
 * defaults, and writes the display size only when it is set. With WriteDefaultValues on,
 * GetInnerBytes fills a missing DisplayWidth or DisplayHeight from the pixel size, which changes
 * the object.
 */
namespace VALMEBEX.BelneLio.Matroska
{
    public class Video : Element
    {
        /// <summary>
        /// Child IDs matched during parsing and passed to the write helpers.
        /// </summary>
        static byte[] FlagInterlacedId = new byte[] { 0x9A };
        static byte[] PixelWidthId = new byte[] { 0xB0 };
        static byte[] PixelHeightId = new byte[] { 0xBA };
        static byte[] PixelCropBottomId = new byte[] { 0x54, 0xAA };
        static byte[] PixelCropTopId = new byte[] { 0x54, 0xBB };
        static byte[] PixelCropLeftId = new byte[] { 0x54, 0xCC };
        static byte[] PixelCropRightId = new byte[] { 0x54, 0xDD };
        static byte[] DisplayWidthId = new byte[] { 0x54, 0xB0 };
        static byte[] DisplayHeightId = new byte[] { 0x54, 0xBA };
        static byte[] DisplayUnitId = new byte[] { 0x54, 0xB2 };
        static byte[] AlphaModeId = new byte[] { 0x53, 0xC0 };

        public static byte[] EbmlId { get { return new byte[] { 0xE0 }; } }
        public override byte[] Id { get { return EbmlId; } }

        /// <summary>
        /// The constructor does not set FlagInterlaced, but its long default of zero already equals
        /// DefaultFlagInterlaced.
        /// </summary>
        public long FlagInterlaced { get; set; }
        public long PixelWidth { get; set; }
        public long PixelHeight { get; set; }
        public long PixelCropBottom { get; set; }
        public long PixelCropTop { get; set; }
        public long PixelCropLeft { get; set; }
        public long PixelCropRight { get; set; }
        /// <summary>
        /// Nullable, so an absent display size can be told apart from zero; GetInnerBytes omits a
        /// null value unless WriteDefaultValues is set.
        /// </summary>
        public long? DisplayWidth { get; set; }
        public long? DisplayHeight { get; set; }
        public long DisplayUnit { get; set; }
        public long AlphaMode { get; set; }

        /// <summary>
        /// Every default here is zero; GetInnerBytes compares against these to decide whether a
        /// field is written.
        /// </summary>
        public static long DefaultFlagInterlaced { get { return 0; } }
        public static long DefaultPixelCropBottom { get { return 0; } }
        public static long DefaultPixelCropTop { get { return 0; } }
        public static long DefaultPixelCropLeft { get { return 0; } }
        public static long DefaultPixelCropRight { get { return 0; } }
        public static long DefaultDisplayUnit { get { return 0; } }
        public static long DefaultAlphaMode { get { return 0; } }

        public Video()
        {
            // Applied before parsing, so children absent from the body keep these values.
            PixelCropBottom = DefaultPixelCropBottom;
            PixelCropTop = DefaultPixelCropTop;
            PixelCropLeft = DefaultPixelCropLeft;
            PixelCropRight = DefaultPixelCropRight;
            DisplayUnit = DefaultDisplayUnit;
            AlphaMode = DefaultAlphaMode;
        }

        public Video(byte[] bytes)
            : this()
        {
            // ReadId then ReadValue, each advancing index through its out parameter, until the
            // body is consumed; a repeated child overwrites the earlier value.
            var index = 0;
            while (index < bytes.Length)
            {
                var id = Element.ReadId(bytes, index, out index);
                var value = Element.ReadValue(bytes, index, out index);
                if (Element.Compare(id, FlagInterlacedId))
                {
                    FlagInterlaced = Element.ReadUnsignedInteger(value);
                }
                else if (Element.Compare(id, PixelWidthId))
                {
                    PixelWidth = Element.ReadUnsignedInteger(value);
                }
                else if (Element.Compare(id, PixelHeightId))
                {
                    PixelHeight = Element.ReadUnsignedInteger(value);
                }
                else if (Element.Compare(id, PixelCropBottomId))
                {
                    PixelCropBottom = Element.ReadUnsignedInteger(value);
                }
                else if (Element.Compare(id, PixelCropTopId))
                {
                    PixelCropTop = Element.ReadUnsignedInteger(value);
                }
                else if (Element.Compare(id, PixelCropLeftId))
                {
                    PixelCropLeft = Element.ReadUnsignedInteger(value);
                }
                else if (Element.Compare(id, PixelCropRightId))
                {
                    PixelCropRight = Element.ReadUnsignedInteger(value);
                }
                else if (Element.Compare(id, DisplayWidthId))
                {
                    DisplayWidth = Element.ReadUnsignedInteger(value);
                }
                else if (Element.Compare(id, DisplayHeightId))
                {
                    DisplayHeight = Element.ReadUnsignedInteger(value);
                }
                else if (Element.Compare(id, DisplayUnitId))
                {
                    DisplayUnit = Element.ReadUnsignedInteger(value);
                }
                else if (Element.Compare(id, AlphaModeId))
                {
                    AlphaMode = Element.ReadUnsignedInteger(value);
                }
                else if (!Element.Compare(id, EbmlCrc32.EbmlId) && (!Element.Compare(id, EbmlVoid.EbmlId)))
                {
                    Log.Warn("Unrecognized ID in MatroskaVideo: " + BitAssistant.GetHexString(id));
                }
            }
        }

        protected override byte[] GetInnerBytes()
        {
            var byteOutputStream = new ByteOutputStream();
            if (WriteDefaultValues || FlagInterlaced != DefaultFlagInterlaced)
            {
                WriteUnsignedInteger(FlagInterlaced, FlagInterlacedId, byteOutputStream);
            }
            // Pixel dimensions have no default and are always written, even when zero.
            WriteUnsignedInteger(PixelWidth, PixelWidthId, byteOutputStream);
            WriteUnsignedInteger(PixelHeight, PixelHeightId, byteOutputStream);
            // Crop values of zero are left out, so a body without crop children and one with
            // explicit zero crops serialize the same way.
            if (WriteDefaultValues || PixelCropBottom != DefaultPixelCropBottom)
            {
                WriteUnsignedInteger(PixelCropBottom, PixelCropBottomId, byteOutputStream);
            }
            if (WriteDefaultValues || PixelCropTop != DefaultPixelCropTop)
            {
                WriteUnsignedInteger(PixelCropTop, PixelCropTopId, byteOutputStream);
            }
            if (WriteDefaultValues || PixelCropLeft != DefaultPixelCropLeft)
            {
                WriteUnsignedInteger(PixelCropLeft, PixelCropLeftId, byteOutputStream);
            }
            if (WriteDefaultValues || PixelCropRight != DefaultPixelCropRight)
            {
                WriteUnsignedInteger(PixelCropRight, PixelCropRightId, byteOutputStream);
            }
            // Written when set, or when WriteDefaultValues is on. In the latter case a null
            // DisplayWidth is first replaced by PixelWidth, so PixelWidth 640 makes DisplayWidth
            // 640. The assignment persists, and later calls see 640 as an explicit value even
            // after WriteDefaultValues is turned off.
            if (WriteDefaultValues || DisplayWidth != null)
            {
                if (WriteDefaultValues && DisplayWidth == null)
                {
                    DisplayWidth = PixelWidth;
                }
                WriteUnsignedInteger(DisplayWidth.Value, DisplayWidthId, byteOutputStream);
            }
            // Same rule as for the width: with WriteDefaultValues on, a null DisplayHeight becomes
            // PixelHeight, such as 480, and stays set afterwards.
            if (WriteDefaultValues || DisplayHeight != null)
            {
                if (WriteDefaultValues && DisplayHeight == null)
                {
                    DisplayHeight = PixelHeight;
                }
                WriteUnsignedInteger(DisplayHeight.Value, DisplayHeightId, byteOutputStream);
            }
            // Zero values of DisplayUnit and AlphaMode match their defaults and are omitted unless
            // WriteDefaultValues is set.
            if (WriteDefaultValues || DisplayUnit != DefaultDisplayUnit)
            {
                WriteUnsignedInteger(DisplayUnit, DisplayUnitId, byteOutputStream);
            }
            if (WriteDefaultValues || AlphaMode != DefaultAlphaMode)
            {
                WriteUnsignedInteger(AlphaMode, AlphaModeId, byteOutputStream);
            }
            return byteOutputStream.ToArray();
        }
    }
}
