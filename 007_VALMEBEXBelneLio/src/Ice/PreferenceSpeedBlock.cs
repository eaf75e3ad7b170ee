/*
 * Holds a start and a stop integer as one mutable block, set together by the constructor.
 */
namespace VALMEBEX.BelneLio.Ice
{
    internal class PreferenceSpeedBlock
    {
        public int Start { get; set; }
        public int Stop { get; set; }
        public PreferenceSpeedBlock(int start, int stop)
        {
            Start = start;
            Stop = stop;
        }
    }
}
