/*
 * Produces AES counter-mode keystream from a 16-byte key and a 14-byte salt and XORs it over
 * payloads, so encrypting and decrypting are the same operation. The salt is stored once in
 * Offset, and every counter block starts from Offset. Generate XORs a label into byte 7. Encrypt
 * XORs an SSRC into bytes 4–7 and a 48-bit packet index into bytes 8–13, leaving bytes 14–15 as
 * the block counter that CounterContext advances. Encrypt shares one CounterContext, one
 * CounterData array and, unless pooling is requested, one Output buffer across calls, while
 * Generate builds and clears its own context.
 */
using System;
using System.Linq;
using System.Security.Cryptography;

namespace VALMEBEX.BelneLio.Aes
{
    internal class Counter 
    {
        private DataBuffer Key;
        private DataBuffer Salt;
        /// <summary>
        /// Counter block reused by every Encrypt call; it is created on the first call.
        /// </summary>
        private byte[] CounterData;
        /// <summary>
        /// Holds the salt in bytes 0–13 and zeros in bytes 14–15, and is the base of every counter
        /// block.
        /// </summary>
        private byte[] Offset;
        private byte[] SSRCBytes;
        private CounterContext Context;
        private byte[] PacketIndexBytes;
        /// <summary>
        /// Default destination for Encrypt; the next non-pooled call overwrites it, so a buffer
        /// returned from it is valid only until then.
        /// </summary>
        private DataBuffer Output;

        /// <summary>
        /// Releases only the context shared by Encrypt; Generate creates its own.
        /// </summary>
        public void Clear ()
        {
		    if (Context != null) {
			    Context.Clear ();
			    Context = null;
		    }
        }

	    /// <summary>
	    /// Default output capacity is 1024 * 64 = 65536 bytes.
	    /// </summary>
	    public Counter (DataBuffer key, DataBuffer salt) : this (key, salt, 1024 * 64)
        {
        }

        public Counter (DataBuffer key, DataBuffer salt, int maxOutputSize)
        {

            // Only a 16-byte key and a 14-byte salt are accepted; anything else throws before any
            // state is set.
            if (key.Length != 16) {
                throw new Exception("Invalid key length.");
            }

            if (salt.Length != 14) {
                throw new Exception("Invalid salt length.");
            }

            Key = key;
            Salt = salt;
            Context = new CounterContext (key);

            Offset = new byte[128 / 8];
            SSRCBytes = new byte[32 / 8];
            PacketIndexBytes = new byte[48 / 8];
            Output = DataBuffer.Allocate(maxOutputSize);

            for (var i = 0; i < Offset.Length; i++) {
                Offset[i] = 0;
            }

            // The salt fills bytes 0–13, so bytes 14 and 15 remain zero for the block counter.
            for (var i = 0; i < Salt.Length; i++) {
                Offset[i] = (byte)Salt.Read8(i);
            }
        }

        public DataBuffer Generate (byte label, int length)
        {
            var trailer = new byte[128 / 8];

            for (var i = 0; i < trailer.Length; i++) {
                trailer [i] = 0;
            }

            // Label 2, for example, gives counter[7] = Offset[7] ^ 2, and every other byte equals
            // Offset.
            trailer [7] = label;

            var counter = new byte[128 / 8];

            for (var i = 0; i < counter.Length; i++) {
                counter [i] = (byte)(Offset [i] ^ trailer [i]);
            }

            // Rounds up to whole 16-byte blocks: length 20 gives 16, then 32; length 32 stays 32.
            // Subset trims the extra bytes at the end.
            var bufferLength = length / 16 * 16;

            if (bufferLength < length) {
                bufferLength += 16;
            }

            var buffer = DataBuffer.Allocate (bufferLength);

            // A failure to create the context, or to produce keystream, returns DataBuffer.Empty
            // instead of throwing.
            var context = default(CounterContext);
            try {
                context = new CounterContext(Key);
            } catch (Exception) {
                return DataBuffer.Empty;
            }
            try {
                if (!context.GenerateKeystream (buffer, bufferLength, counter)) {
                    return DataBuffer.Empty;
                }
            } finally {
			    if (context != null) {
				    context.Clear ();
			    }
		    }

            return buffer.Subset (0, length);
        }

        public DataBuffer Encrypt (DataBuffer buffer, long ssrc, long packetIndex)
        {
            return Encrypt(buffer, ssrc, packetIndex, false);
        }

        public DataBuffer Encrypt (DataBuffer buffer, long ssrc, long packetIndex, bool usePool)
        {
		    // Bytes 0–7 are filled only on the first call: bytes 0–3 are copied from Offset, and
		    // bytes 4–7 are Offset XOR the SSRC bytes, so later calls keep the first call's SSRC.
		    if (CounterData == null) {
                CounterData = new byte[128 / 8];

                for (var i = 0; i < 4; i++)
                {
                    CounterData[i] = Offset[i];
                }

                Binary.ToBytes32(ssrc, false, SSRCBytes, 0);

                for (int i = 0, j = 4; i < SSRCBytes.Length; i++, j++)
                {
                    CounterData[j] = (byte)(Offset[j] ^ SSRCBytes[i]);
                }
            }

            // Bytes 8–13 hold the low 48 bits of packetIndex, most significant first, each XORed
            // with Offset; packetIndex 0x0102 sets byte 12 to Offset[12]^0x01 and byte 13 to
            // Offset[13]^0x02.
            CounterData[8] = (byte)(Offset[8] ^ (byte)BitAssistant.RightShiftLong(packetIndex & ((long)0xFF << 40), 40));
            CounterData[9] = (byte)(Offset[9] ^ (byte)BitAssistant.RightShiftLong(packetIndex & ((long)0xFF << 32), 32));
            CounterData[10] = (byte)(Offset[10] ^ (byte)BitAssistant.RightShiftLong(packetIndex & ((long)0xFF << 24), 24));
            CounterData[11] = (byte)(Offset[11] ^ (byte)BitAssistant.RightShiftLong(packetIndex & ((long)0xFF << 16), 16));
            CounterData[12] = (byte)(Offset[12] ^ (byte)BitAssistant.RightShiftLong(packetIndex & ((long)0xFF << 8), 8));
            CounterData[13] = (byte)(Offset[13] ^ (byte)BitAssistant.RightShiftLong(packetIndex & ((long)0xFF << 0), 0));

            // This reset is needed because GenerateKeystream advanced bytes 14–15 in place during
            // the previous call.
            CounterData[14] = Offset[14];
            CounterData[15] = Offset[15];

            var length = buffer.Length / 16 * 16;

            if (length < buffer.Length)
            {
                length += 16;
            }

            // Buffers taken from the pool are not returned here; the caller receives a subset of
            // them.
            var tempBuffer = usePool ? _DataBufferPool.Take(length) : Output;

            if (Context.GenerateKeystream(tempBuffer, length, CounterData))
            {
                var outputBuffer = tempBuffer.Subset(0, buffer.Length);

                var outputData = outputBuffer.Data;
                var outputIndex = outputBuffer.Index;
                var bufferData = buffer.Data;
                var bufferIndex = buffer.Index;

                // XORs the keystream with the input inside the output buffer; the input buffer is
                // left unchanged.
                for (var i = 0; i < outputBuffer.Length; i++)
                {
                    outputData[outputIndex] = (byte)(outputData[outputIndex] ^ bufferData[bufferIndex]);
                    outputIndex++;
                    bufferIndex++;
                }

                return outputBuffer;
            }

            return DataBuffer.Empty;
		}

        public DataBuffer Decrypt (DataBuffer buffer, long ssrc, long packetIndex)
        {
            return Decrypt(buffer, ssrc, packetIndex, false);
        }

        public DataBuffer Decrypt (DataBuffer buffer, long ssrc, long packetIndex, bool usePool)
        {
            // XOR with the same keystream undoes encryption, so decryption calls Encrypt.
            return Encrypt(buffer, ssrc, packetIndex, usePool);
        }

        /// <summary>
        /// Pool used when usePool is true, traced under this class's type.
        /// </summary>
        static IDataBufferPool _DataBufferPool = DataBufferPool.GetTracer(typeof(Counter));
    }
}
