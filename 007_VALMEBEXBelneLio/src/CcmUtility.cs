/*
 * Returns the signed step between two 8-bit wrapping sequence numbers, folded into the range -128
 * to 127.
 */
using VALMEBEX.BelneLio;

namespace VALMEBEX.BelneLio
{
    public class CcmUtility
    {
        public static int GetSequenceNumberDelta(int sequenceNumber, int lastSequenceNumber)
        {
            int diff = sequenceNumber - lastSequenceNumber;
            // Example: 2 after 250 gives -248, and adding 256 makes it 8.
            if (diff < -128)
            {
                diff += 256;   // forward wrap around
            }
            else if (diff >= 128)
            {
                diff -= 256;   // backward wrap around
            }

            return diff;
        }
    }
}
