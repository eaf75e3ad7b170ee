namespace VALMEBEX.BelneLio.Ogg
{
    /// <summary>
    /// The page header type.
    /// </summary>
    public class PageHeaderType
    {
        /// <summary>
        /// The None page header value (0x0).
        /// </summary>
        public static byte None { get { return 0; } }

        /// <summary>
        /// The IsContinued page header value (0x1).
        /// </summary>
        public static byte IsContinued { get { return 1; } }

        /// <summary>
        /// The FirstPage header value (0x2).
        /// </summary>
        public static byte FirstPage { get { return 2; } }

        /// <summary>
        /// The LastPage header value (0x4).
        /// </summary>
        public static byte LastPage { get { return 4; } }

        /// <summary>
        /// The All page header (0x07).
        /// </summary>
        public static byte All { get { return (byte)(IsContinued + FirstPage + LastPage); } }
    }
}
