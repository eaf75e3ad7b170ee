/*
 * Fixed tokens for content attribute values; sign language is written as "sl".
 */
namespace VALMEBEX.BelneLio.Sdp
{
    public static class Content
    {
        public static string Slides { get { return "slides"; } }

        public static string Speaker { get { return "speaker"; } }

        public static string SignLanguage { get { return "sl"; } }

        public static string Main { get { return "main"; } }

        public static string Alternative { get { return "alt"; } }
    }
}
