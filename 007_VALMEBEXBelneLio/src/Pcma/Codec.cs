namespace VALMEBEX.BelneLio.Pcma
{
    /// <summary>
    /// The G.711 A-law companding maths.
    /// </summary>
    public static class Codec
    {
        /// <summary>
        /// Compresses a 16-bit linear sample to an 8-bit A-law value.
        /// </summary>
        /// <param name="sample">The sample (the low 16 bits are used, signed).</param>
        /// <returns>The A-law byte.</returns>
        public static int Compress(int sample)
        {
            int pcm = (short)sample;
            // 0x80 for negative samples, 0 otherwise.
            int sign = (pcm >> 8) & 0x80;
            if (sign != 0)
            {
                // One's complement instead of negation, so -32768 becomes 32767 and stays in 15
                // bits.
                pcm = -pcm - 1;
            }
            if (pcm > 32767)
            {
                pcm = 32767;
            }

            int value;
            if (pcm >= 256)
            {
                int exponent = 7;
                // The exponent is the position of the highest set bit among bits 8 to 14, minus 7,
                // with a floor of 1. For 0x1000 this gives exponent 5 and mantissa (0x1000 >> 8) &
                // 0xF = 0, so the value is 0x50.
                for (int mask = 0x4000; (pcm & mask) == 0 && exponent > 1; mask >>= 1)
                {
                    exponent--;
                }
                int mantissa = (pcm >> (exponent + 3)) & 0x0F;
                value = (exponent << 4) | mantissa;
            }
            else
            {
                // Segment 0: the value is pcm >> 4, in the range 0 to 15.
                value = pcm >> 4;
            }
            // sign bit set means positive in A-law; even bits inverted
            return (value | (sign ^ 0x80)) ^ 0x55;
        }

        /// <summary>
        /// Decompresses an 8-bit A-law value to a 16-bit linear sample.
        /// </summary>
        /// <param name="value">The A-law byte.</param>
        /// <returns>The signed 16-bit sample.</returns>
        public static int Decompress(int value)
        {
            int alaw = (value & 0xFF) ^ 0x55;
            int exponent = (alaw >> 4) & 0x07;
            int mantissa = alaw & 0x0F;
            // Adding 8 places the output in the middle of the 16-wide step.
            int sample = (mantissa << 4) + 8;
            if (exponent != 0)
            {
                // 0x100 restores the leading bit that the encoder drops when the exponent is
                // nonzero.
                sample = (sample + 0x100) << (exponent - 1);
            }
            return (short)((alaw & 0x80) != 0 ? sample : -sample);
        }
    }
}
