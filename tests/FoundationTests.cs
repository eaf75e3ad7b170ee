/*
 * Checks DataBuffer's integer reads and writes in both byte orders, its false result for an
 * out-of-range write, and Append on a buffer that wraps part of an array.
 */
using Xunit;

namespace VALMEBEX.BelneLio.Tests
{
    public class FoundationTests
    {
        [Fact]
        public void DataBufferReadsAndWritesIntegersInBothByteOrders()
        {
            // Default buffers are big-endian: 0x01020304 at offset 0 and 0xA0B0 at offset 4 give
            // bytes 1,2,3,4,A0,B0, with the last two left zero.
            var big = DataBuffer.Allocate(8);
            Assert.True(big.Write32(0x01020304, 0));
            Assert.True(big.Write16(0xA0B0, 4));
            Assert.Equal(new byte[] { 1, 2, 3, 4, 0xA0, 0xB0, 0, 0 }, big.ToArray());
            Assert.Equal(0x01020304, big.Read32(0));
            Assert.Equal(0xA0B0, big.Read16(4));

            // The true flag makes the buffer little-endian, so the same value is stored as 4,3,2,1
            // yet reads back unchanged.
            var little = DataBuffer.Allocate(8, true);
            Assert.True(little.Write32(0x01020304, 0));
            Assert.Equal(new byte[] { 4, 3, 2, 1 }, little.Subset(0, 4).ToArray());
            Assert.Equal(0x01020304, little.Read32(0));
            // A 4-byte write at offset 6 of an 8-byte buffer would run past the end, so it returns
            // false.
            Assert.False(little.Write32(1, 6));

            // Wraps bytes 3,4 (offset 2, length 2); Append then adds 5,6,7 after them.
            var subset = DataBuffer.Wrap(new byte[] { 1, 2, 3, 4 }, 2, 2);
            subset.Append(DataBuffer.Wrap(new byte[] { 5, 6, 7 }));
            Assert.Equal(new byte[] { 3, 4, 5, 6, 7 }, subset.ToArray());
        }
    }
}
