namespace VALMEBEX.BelneLio.Pcmu
{
    /// <summary>
    /// The G.711 mu-law companding maths.
    /// </summary>
    public static class Codec
    {
        /// <summary>
        /// The bias 0x84 (132) ensures bit 7 is always set after biasing, so the exponent loop
        /// below stops by mask 0x80.
        /// </summary>
        private const int _Bias = 0x84;
        /// <summary>
        /// 32635 + 132 = 32767, so the biased value never exceeds 15 bits.
        /// </summary>
        private const int _Clip = 32635;

        /// <summary>
        /// Compresses a 16-bit linear sample to an 8-bit mu-law value.
        /// </summary>
        /// <param name="sample">The sample (the low 16 bits are used, signed).</param>
        /// <returns>The mu-law byte.</returns>
        public static int Compress(int sample)
        {
            int pcm = (short)sample;
            int sign = (pcm >> 8) & 0x80;
            if (sign != 0)
            {
                // Plain negation: -32768 becomes 32768, which the clip then lowers to 32635.
                pcm = -pcm;
            }
            if (pcm > _Clip)
            {
                pcm = _Clip;
            }
            pcm += _Bias;

            int exponent = 7;
            for (int mask = 0x4000; (pcm & mask) == 0 && exponent > 0; mask >>= 1)
            {
                exponent--;
            }
            int mantissa = (pcm >> (exponent + 3)) & 0x0F;
            // mu-law stores every bit inverted, including the sign.
            return ~(sign | (exponent << 4) | mantissa) & 0xFF;
        }

        /// <summary>
        /// Decompresses an 8-bit mu-law value to a 16-bit linear sample.
        /// </summary>
        /// <param name="value">The mu-law byte.</param>
        /// <returns>The signed 16-bit sample.</returns>
        public static int Decompress(int value)
        {
            int ulaw = ~value & 0xFF;
            int sign = ulaw & 0x80;
            int exponent = (ulaw >> 4) & 0x07;
            int mantissa = ulaw & 0x0F;
            // Re-applies the bias before shifting and removes it after, reversing the encoder.
            int sample = (((mantissa << 3) + _Bias) << exponent) - _Bias;
            return (short)(sign != 0 ? -sample : sample);
        }
    }
}
