/*
 * Named numeric values for the ContentCompression algorithm field, from 0 for zlib to 3 for header
 * stripping.
 */
namespace VALMEBEX.BelneLio.Matroska
{
    /**
     * @ignore
     */
    public class ContentCompAlgo
    {
        public static long Zlib
        {
            get
            {
                return 0;
            }
        }

        public static long Bzlib
        {
            get
            {
                return 1;
            }
        }

        public static long Lzo1x
        {
            get
            {
                return 2;
            }
        }

        public static long HeaderStriping
        {
            get
            {
                return 3;
            }
        }
    }
}
