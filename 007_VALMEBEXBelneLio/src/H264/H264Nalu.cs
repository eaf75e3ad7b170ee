/*
 * Represents one H.264 NAL unit as a view over a DataBuffer whose first byte is the NAL header,
 * and provides the byte-stream scanning that Packet.Packetize relies on. Header fields are read on
 * demand through the mask properties and NaluType.GetNaluType. FirstMbInSlice decodes the first
 * Exp-Golomb field of a slice header. FindNextNalu locates the byte after the next 00 00 01 start
 * code, and GetNalu cuts out the unit that ends at the following start code. GetNalu skips units
 * whose type maps to Unknown.
 */
using System;

namespace VALMEBEX.BelneLio.H264 {
    public class Nalu {

        /// <summary>
        /// The four-byte start code that Fragment writes in front of each NAL unit. It is a single
        /// shared static buffer.
        /// </summary>
        public static DataBuffer StartCode => _StartCode;

        private static DataBuffer _StartCode = DataBuffer.Wrap(new byte[] {
            0, 0, 0, 1
        });

        public DataBuffer Buffer { get; private set; }
        public int Header {
            get {
                return NalRefIdc + Type;
            }
        }

        public DataBuffer Payload {
            get {
                return Buffer.Subset(1);
            }
        }

        protected int FrameNum { get; private set; }
        protected int PpsId { get; private set; }
        protected int SpsId { get; private set; }
        protected int IdrPicId { get; private set; }
        protected int FieldPicFlag { get; private set; }
        protected int BottomFieldFlag { get; private set; }
        protected int PicOrderCntType { get; private set; }
        protected int IdrPicFlag { get; private set; }
        protected int SliceType { get; private set; }

        protected enum SliceTypeDefs {
            P = 0,
            B,
            I,
            SP,
            SI,
            PNonVcl,
            BNonVcl,
            INonVcl,
            SPNonVcl,
            SINonVcl
        }

        /// <summary>
        /// F is bit 7, NRI is bits 6-5 and the type is bits 4-0 of the NAL header. For example,
        /// header 0x65 gives NRI 0x60 and type 5 (IDR).
        /// </summary>
        public static int FBitMask {
            get {
                return 0b1000_0000;
            }
        }
        public static int NriMask {
            get {
                return 0b0110_0000;
            }
        }
        public static int TypeMask {
            get {
                return 0b0001_1111;
            }
        }

        public bool FBit { get { return (Buffer.Read8(0) & FBitMask) == 1; } }
        /// <summary>
        /// NRI is kept in place rather than shifted down, so it can be OR'ed straight back into a
        /// header byte: 0x60 | 5 = 0x65.
        /// </summary>
        public int NalRefIdc { get { return Buffer.Read8(0) & NriMask; } }
        public int Type { get { return NaluType.GetNaluType(Buffer.Read8(0)); } }
        /// <summary>
        /// Two-byte length of the whole unit, header included, used as the STAP-A size field in
        /// Packet.GetBytes.
        /// </summary>
        public DataBuffer ShortLength { get { return DataBuffer.Wrap(Binary.ToBytes16(Buffer.Length, false)); } }

        /// <summary>
        /// Only types 1 through 5 are parsed as slices. The field begins right after the one-byte
        /// NAL header, hence offset 1, bit 0. Any other type yields -1.
        /// </summary>
        protected internal int FirstMbInSlice { 
            get {
                if (Type >= NaluType.Slice && Type <= NaluType.Idr) {
                    return ReadExpGolombCodedInt(Buffer, 1, 0);
                } else {
                    return -1;
                }
            }
        }

        /// <summary>
        /// Decodes an unsigned Exp-Golomb value. It counts the zero bits up to the first 1, reads
        /// that many following bits as codeNum, and returns 2^zeros - 1 + codeNum. For example,
        /// bits 011 give one zero and suffix 1, so 2 - 1 + 1 = 2. A leading 1 bit gives 0.
        /// </summary>
        private static int ReadExpGolombCodedInt(DataBuffer buffer, int offset, int bitOffset) {
            var numLeadingZeroBits = -1;
            bool b;
            // The counter starts at -1 because the increment also runs for the terminating 1 bit.
            for (b = false; !b; numLeadingZeroBits++) {
                b = buffer.Read1(offset, bitOffset);
                bitOffset++;
            }

            var codeNum = 0;
            for (int i = 0; i < numLeadingZeroBits; i++) {
                bool b2 = buffer.Read1(offset, bitOffset);
                bitOffset++;

                codeNum = codeNum << 1;
                if (b2) {
                    codeNum++;
                }
            }

            return (int)(MathAssistant.Pow(2,numLeadingZeroBits) - 1 + codeNum);
        }

        protected int PicOrderCntLsb { get; private set; }
        protected int[] DeltaPicOrderCnt { get; private set; }

        public Nalu() { }
        public Nalu(DataBuffer naluBytes) {
            Buffer = naluBytes;
        }

        public DataBuffer GetBytes() {
            return Buffer;
        }

        public static Nalu GetNalu(DataBuffer encodedData) {
            var nalStart = 0;
            return GetNalu(encodedData, 0, out nalStart);
        }

        /// <summary>
        /// Returns the unit that starts at nalStart and ends before the next start code, or at the
        /// end of the data. nextStartCodeLength reports the length of that next start code so the
        /// caller can step over it.
        /// </summary>
        public static Nalu GetNalu(DataBuffer encodedData, int nalStart, out int nextStartCodeLength) {
            if (nalStart > encodedData.Length) {
                nextStartCodeLength = 0;
                return null;
            }

            var nextNaluStart = FindNextNalu(encodedData, nalStart);
            nextStartCodeLength = nalStart;
            if (nextNaluStart < 0) {
                nextNaluStart = encodedData.Length;
            } else {
                // FindNextNalu points just past 00 00 01. If the byte before those three is also
                // 0, the start code was the four-byte 00 00 00 01.
                if (encodedData.Read8(nextNaluStart - 4) == 0) {
                    nextStartCodeLength = 4;
                } else {
                    nextStartCodeLength = 3;
                }
                nextNaluStart -= nextStartCodeLength;
            }

            Nalu nalu = new Nalu(encodedData.Subset(nalStart, nextNaluStart - nalStart));

            // A unit rejected here is skipped by recursing from just past the following start
            // code. The recursion's own start-code length is what gets reported.
            if (nalu.FBit || nalu.Type == 0) {
                return Nalu.GetNalu(encodedData, nextNaluStart + nextStartCodeLength, out nextStartCodeLength);
            }
            return nalu;
        }

        public static int FindNalu(DataBuffer encodedData) {
            return FindNextNalu(encodedData, 0);
        }

        /// <summary>
        /// Scans forward for the three bytes 00 00 01 and returns the index just after them, or -1
        /// when no match is found at an index below Length - 3. For example, in 00 00 00 01 65
        /// scanned from 0, the match is at index 1 and the result is 4.
        /// </summary>
        public static int FindNextNalu(DataBuffer encodedData, int start) {

            int index = start;
            int upper = encodedData.Length - 3;

            bool done = index >= upper;
            bool valueMatch = encodedData.Read24(index) == 1;

            while (!done && !valueMatch) {
                index++;
                done = index >= upper;
                valueMatch = encodedData.Read24(index) == 1;
            }

            if (done) {
                return -1;
            }

            return index + 3;
        }

        private string GetNaluKey() {
            return FrameNum.ToString() + "." +
                        PpsId.ToString() + "." +
                        FieldPicFlag.ToString() + "." +
                        BottomFieldFlag.ToString() + "." +
                        NalRefIdc.ToString() + "." +
                        PicOrderCntType.ToString() + "." +
                        IdrPicFlag.ToString();
        }
    }
}
