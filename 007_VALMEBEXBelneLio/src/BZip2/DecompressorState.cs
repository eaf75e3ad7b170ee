/*
 * States of a BZip2 decompressor as it moves through each block.
 */
namespace VALMEBEX.BelneLio.BZip2 {
	internal enum DecompressorState {
		EOF = 1,
		START_BLOCK = 2,
		RAND_PART_A = 3,
		RAND_PART_B = 4,
		RAND_PART_C = 5,
		NO_RAND_PART_A = 6,
		NO_RAND_PART_B = 7,
		NO_RAND_PART_C = 8
	}
}
