namespace VALMEBEX.BelneLio.Fec
{
    partial class PacketMaskTable
    {
        private const int _MaxRandomMediaPackets = 48;
        private const int _MaxBurstyMediaPackets = 12;

        /// <summary>
        /// Masks for random (isolated) loss: [media packets - 1][FEC packets - 1] gives, per FEC packet,
        /// the mask bytes (2 for up to 16 media packets, else 6; bit 7 of byte 0 is media packet 0).
        /// Each FEC packet protects one contiguous block of media packets, so one isolated loss per block
        /// can be repaired.
        /// </summary>
        private static readonly byte[][][] RandomPacketMaskTable = Generate(_MaxRandomMediaPackets, false);

        /// <summary>
        /// Masks for bursty loss, same layout: FEC packet j protects media packets j, j + m, j + 2m...
        /// so a burst of up to m consecutive losses falls on m different FEC packets.
        /// </summary>
        private static readonly byte[][][] BurstyPacketMaskTable = Generate(_MaxBurstyMediaPackets, true);

        private static byte[][][] Generate(int maxMediaPackets, bool interleaved)
        {
            var table = new byte[maxMediaPackets][][];
            for (var k = 1; k <= maxMediaPackets; k++)
            {
                // Two mask bytes hold 16 bits, so more than 16 media packets need the 6-byte form,
                // 48 bits, which is why the random table stops at 48.
                var maskBytes = k > 16 ? 6 : 2;
                table[k - 1] = new byte[k][];
                for (var m = 1; m <= k; m++)
                {
                    var masks = new byte[m * maskBytes];
                    for (var i = 0; i < k; i++)
                    {
                        // FEC packet protecting media packet i
                        var j = interleaved ? i % m : i * m / k;
                        // Byte i / 8 of FEC packet j's mask, with the bit counted from the top.
                        // For example, media packet 9 sets 0x40 in byte 1.
                        masks[j * maskBytes + i / 8] |= (byte)(0x80 >> (i % 8));
                    }
                    table[k - 1][m - 1] = masks;
                }
            }
            return table;
        }
    }
}
