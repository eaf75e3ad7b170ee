/*
 * Four fixed integer codes, 0 to 3, named for filters; the scalers' FilterMode properties are
 * plain ints.
 */
namespace VALMEBEX.BelneLio.Yuv {
        
    public class FilterMode {
        public static int None { get { return 0; } }
        public static int Linear { get { return 1; } }
        public static int Bilinear { get { return 2; } }
        public static int Box { get { return 3; } }
    }       
}
