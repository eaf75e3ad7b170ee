/*
 * Wraps an AES block encryptor set to ECB mode with no padding, and uses it to turn successive
 * counter blocks into keystream. GenerateKeystream encrypts the caller's counter array one 16-byte
 * block at a time and increments it in place, so the caller sees the advanced counter afterwards.
 * After Clear disposes the encryptor and algorithm, GenerateKeystream returns false.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace VALMEBEX.BelneLio.Aes
{
    internal class CounterContext
    {
        private SymmetricAlgorithm Aes;
        private ICryptoTransform Encryptor;

        public CounterContext(DataBuffer key)
        {
            Aes = Crypto.Aes();
            Aes.BlockSize = 128;
            Aes.Key = key.ToArray();
            Aes.Mode = CipherMode.ECB;
            Aes.Padding = PaddingMode.None;
            var iv = new byte[key.Length];
            using (var rng = RandomNumberGenerator.Create())
            {
                rng.GetBytes(iv);
            }
            Aes.IV = iv;
            Encryptor = Aes.CreateEncryptor();
        }

        public void Clear()
        {
            if (Encryptor != null)
            {
                Encryptor.Dispose();
                Encryptor = null;
            }
            if (Aes != null)
            {
                Aes.Clear();
                Aes.Dispose();
                Aes = null;
            }
        }

        public bool GenerateKeystream(DataBuffer output, int length, byte[] counter)
        {
            try
            {
                // Writes whole blocks until i reaches length, so a length that is not a multiple
                // of 16 still writes the full last block; callers round up first. Any exception,
                // such as too small an output, makes the method return false.
                for (var i = 0; i < length; i = i + 16)
                {
                    Encryptor.TransformBlock(counter, 0, 16, output.Data, output.Index + i);
                    IncrementCounter(counter);
                }
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        private static void IncrementCounter(byte[] counter)
        {
            // Increments bytes 14–15 as a 16-bit big-endian number: 0x00FF becomes 0x0100, and
            // 0xFFFF wraps to 0x0000 without carrying into byte 13.
            var b = BitAssistant.CastInteger(counter[15]);
            if (b == 0xFF)
            {
                counter[15] = 0;
                var b2 = BitAssistant.CastInteger(counter[14]);
                if (b2 == 0xFF)
                {
                    counter[14] = 0;
                }
                else
                {
                    counter[14] = (byte)(b2 + 1);
                }
            }
            else
            {
                counter[15] = (byte)(b + 1);
            }
        }
    }
}
