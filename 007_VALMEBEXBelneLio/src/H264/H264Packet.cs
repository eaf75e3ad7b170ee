/*
 * Converts between H.264 NAL units and RTP payloads in both directions. Wrap parses a received
 * payload into a Packet holding its NAL units. A STAP-A is split using its two-byte size fields,
 * an FU-A fragment has its original NAL header rebuilt, and other types that map to 0-22 are taken
 * whole. Packetize goes the other way: it cuts a start-code-delimited stream into payloads bounded
 * by MaxPacketSize. It uses FU-A for oversized units and, outside single-NAL mode, groups small
 * units into STAP-A packets through an accumulator. Buffer and Depacketize serialize packets back
 * to bytes through GetBytes.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace VALMEBEX.BelneLio.H264 {
    public class Packet {

        public static int MaxPacketSize {
            get {
                return 1150; 
            }
        }

        /// <summary>
        /// In the FU header, S marks the first fragment, E the last, and R is reserved. The low
        /// five bits carry the original NAL type.
        /// </summary>
        public static int FuSBitMask {
            get {
                return 0b1000_0000;
            }
        }
        public static int FuEBitMask {
            get {
                return 0b0100_0000;
            }
        }
        public static int FuRBitMask {
            get {
                return 0b0010_0000;
            }
        }

        private DataBuffer _Buffer;

        public int NaluType { get; private set; }
        public bool FragmentStart { get; private set; }
        public bool FragmentEnd { get; private set; }
        public long SequenceNumber { get; set; }
        public bool Last { get; set; }
        /// <summary>
        /// The bytes are built on first access and cached, so changing Nalus or the flags
        /// afterwards does not change Buffer.
        /// </summary>
        public DataBuffer Buffer {
            get {
                if (_Buffer == null) {
                    _Buffer = GetBytes();
                }
                return _Buffer;
            }
        }

        public Nalu[] Nalus { get; set; }

        public static Packet Wrap(DataBuffer buffer) {
            var packet = new Packet();
            var nalus = new List<Nalu>();
            // The packet type is the low five bits of the first payload byte. For example, 0x7C
            // gives 28 (FU-A) and 0x78 gives 24 (STAP-A).
            packet.NaluType = VALMEBEX.BelneLio.H264.NaluType.GetNaluType(buffer.Read8(0));
            packet.FragmentStart = false;
            packet.FragmentEnd = false;

            if (packet.NaluType == VALMEBEX.BelneLio.H264.NaluType.StapA) {
                // H.264 RFC, "5.7.1. Single-Time Aggregation Packet (STAP)"

                //   0                   1                   2                   3
                //   0 1 2 3 4 5 6 7 8 9 0 1 2 3 4 5 6 7 8 9 0 1 2 3 4 5 6 7 8 9 0 1
                //  +-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+
                //  |                          RTP Header                           |
                //  +-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+
                //  | STAP-A NAL HDR|         NALU 1 Size           | NALU 1 HDR    |
                //  +-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+
                //  |                         NALU 1 Data                           |
                //  :                                                               :
                //  +               +-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+
                //  |               | NALU 2 Size                   | NALU 2 HDR    |
                //  +-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+
                //  |                         NALU 2 Data                           |
                //  :                                                               :
                //  |                               +-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+
                //  |                               :...OPTIONAL RTP padding        |
                //  +-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+
                var nalSize = 0;

                // nalStart skips the one-byte STAP-A header and the first two-byte size, so each
                // size is read at nalStart - 2. For example, a first unit of size 10 spans bytes
                // 3-12, its successor's size sits at bytes 13-14, and the next nalStart is 15.
                var nalStart = 3;
                while (nalStart < buffer.Length) {
                    nalSize = buffer.Clone(false).Read16(nalStart - 2);
                    // A size that runs past the payload is logged and clamped to the bytes that
                    // remain, so the last unit is cut at the payload end.
                    if (nalStart + nalSize > buffer.Length) {
                        Log.Debug(string.Format("H264Packet ParseBytes packetBytes STAP-A size error: nalSize={0} packetBytesLength={1} nalStart={2} sizeBytes=[{3}]", nalSize.ToString(), buffer.Length.ToString(), nalStart.ToString(), nalSize.ToString()));
                        nalSize = buffer.Length - nalStart;
                    }
                    nalus.Add(new Nalu(buffer.Subset(nalStart, nalSize)));

                    // nal + size(2 bytes lenght)
                    nalStart += nalSize + 2;
                }

            } else if (packet.NaluType == VALMEBEX.BelneLio.H264.NaluType.FuA) {

                // H.264 RFC, "5.8 Fragmentation Units (FUs)"

                //  0                   1                   2                   3
                //  0 1 2 3 4 5 6 7 8 9 0 1 2 3 4 5 6 7 8 9 0 1 2 3 4 5 6 7 8 9 0 1
                // +-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+
                // | FU indicator  |   FU header   |                               |
                // +-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+                               |
                // |                                                               |
                // |                         FU payload                            |
                // |                                                               |
                // |                               +-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+
                // |                               : ...OPTIONAL RTP padding        |
                // +-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+

                if ((buffer.Read8(1) & FuSBitMask) != 0) {
                    // When S is set, FragmentEnd stays false even if E is also set, because the E
                    // test is only reached in the else branch.
                    packet.FragmentStart = true;
                } else if ((buffer.Read8(1) & FuEBitMask) != 0) {
                    packet.FragmentEnd = true;
                }

                // The rebuilt unit is one byte shorter than the payload: the FU indicator and FU
                // header become a single NAL header. It takes F and NRI from the indicator and the
                // type from the FU header. For example, indicator 0x7C with header 0x85 gives
                // 0x65.
                var dataBuffer = DataBuffer.Allocate(buffer.Length - 1);
                dataBuffer.Write8((buffer.Read8(0)       & Nalu.FBitMask) 
                                | (buffer.Read8(0)       & Nalu.NriMask) 
                                 | (buffer.Read8(1)       & Nalu.TypeMask), 0);
                dataBuffer.Write(buffer.Subset(2), 1);
                nalus.Add(new Nalu(dataBuffer));

            } else if (VALMEBEX.BelneLio.H264.NaluType.IsSingleNalu(packet.NaluType)) {

                nalus.Add(new Nalu(buffer));

            } else {

                // STAP-B and MTAP payloads are not parsed. The null returned here makes the
                // Fragment constructor throw.
                Log.Error("Unsupported H.264 NALU type.");
                return null;

            }

            packet.Nalus = nalus.ToArray();
            return packet;
        }


        public Packet() {
            FragmentEnd = false;
            FragmentStart = false;
        }

        /// <summary>
        /// Wraps one unit as a single-NAL packet whose type is the unit's own type, so GetBytes
        /// emits the unit's bytes unchanged.
        /// </summary>
        public Packet(Nalu nalu) {
            Nalus = new Nalu[] { nalu };
            NaluType = nalu.Type;
        }

        public static Packet[] Packetize(DataBuffer encodedData) {
            return Packetize(encodedData, PacketizationMode.SingleNal);
        }

        /// <summary>
        /// Walks the stream unit by unit from the first start code. A unit whose payload exceeds
        /// 1149 bytes first flushes the accumulator, then is split into FU-A packets, or the whole
        /// call returns null in single-NAL mode. Smaller non-empty units become their own packet in
        /// single-NAL mode and otherwise join the accumulator.
        /// </summary>
        public static Packet[] Packetize(DataBuffer encodedData, int packetizationMode) {

            int maxPacketSize = MaxPacketSize - 1; // NAL Unit Header is 1 byte, so that is already accounted for in packets below.
            List<Nalu> nalUnitAccumulator = new List<Nalu>();
            int nalUnitAccumulatorSize = 0;
            List<Packet> packets = new List<Packet>();

            int nalStart = Nalu.FindNextNalu(encodedData, 0);
            int nextStartCodeLength;
            do {
                Nalu nalUnit = Nalu.GetNalu(encodedData, nalStart, out nextStartCodeLength);

                if (nalUnit == null) {
                    break;
                }

                if (nalUnit.Payload.Length > maxPacketSize) {
                    if (nalUnitAccumulator.Count > 0) {
                        packets.Add(FlushNaluAccumulator(nalUnitAccumulator.ToArray()));
                        nalUnitAccumulator.Clear();
                        nalUnitAccumulatorSize = 0;
                    }

                    if (packetizationMode == PacketizationMode.SingleNal) {
                        Log.Error("NAL Unit too large for H.264 Single NAL packetization mode. NaluSize=" + nalUnit.Payload.Length + ", MaxPayloadSize=" + maxPacketSize);
                        return null;
                    }

                    // Each FU-A fragment carries up to 1148 payload bytes behind a one-byte
                    // header. For example, a 3000-byte payload yields fragments at offsets 0, 1148
                    // and 2296, and the last one is 704 bytes.
                    int frameLength = maxPacketSize - 1;
                    bool last = false;
                    for (int i = 0; ; i += frameLength) {
                        if (i + frameLength >= nalUnit.Payload.Length) {
                            frameLength = nalUnit.Payload.Length - i;
                            last = true;
                        }

                        DataBuffer fragmentHeader = DataBuffer.Allocate(frameLength + 1);
                        // The stored unit keeps the original NRI and type as its header byte.
                        // GetBytes later expands it into the FU indicator and FU header.
                        fragmentHeader.Write8(nalUnit.NalRefIdc | nalUnit.Type, 0);
                        fragmentHeader.Write(nalUnit.Payload.Subset(i, frameLength), 1);

                        packets.Add(new Packet(new Nalu(fragmentHeader)) {
                            NaluType = VALMEBEX.BelneLio.H264.NaluType.FuA,
                            FragmentStart = i == 0,
                            FragmentEnd = last
                        });
                        if (last) {
                            break;
                        }
                    }
                    
                }
                else if (nalUnit.Payload.Length > 0) {
                    if (packetizationMode == PacketizationMode.SingleNal) {
                        packets.Add(new Packet(nalUnit));
                    }
                    else {
                        // The accumulator counts payload bytes only, not headers or STAP-A size
                        // fields, and flushes before that count would exceed 1149. For example,
                        // pending units of 600 and 500 bytes plus a new 100-byte unit flush the
                        // first two and start a new group.
                        if (nalUnitAccumulatorSize + nalUnit.Payload.Length > maxPacketSize && nalUnitAccumulator.Count > 0) {
                            packets.Add(FlushNaluAccumulator(nalUnitAccumulator.ToArray()));
                            nalUnitAccumulator.Clear();
                            nalUnitAccumulatorSize = 0;
                        }

                        nalUnitAccumulator.Add(nalUnit);
                        nalUnitAccumulatorSize += nalUnit.Payload.Length;
                    }
                }
                // Steps past this unit and the start code after it, using the length GetNalu
                // reported.
                nalStart = nalStart + nalUnit.Buffer.Length + nextStartCodeLength;
            } while (nalStart < encodedData.Length);

            // Leftover accumulated units become the final packet. If no packet was produced at
            // all, null is returned rather than an empty array.
            if (nalUnitAccumulator.Count > 0) {
                packets.Add(FlushNaluAccumulator(nalUnitAccumulator.ToArray()));
            }
            else if (packets.Count == 0) {
                Log.Error("Cannot packetize data.");
                return null;
            }

            return packets.ToArray();
        }

        /// <summary>
        /// Serializes the packet as an RTP payload. A STAP-A gets a header byte with the first
        /// unit's NRI, then each unit prefixed by its two-byte length. An FU-A gets an indicator
        /// byte and an FU header carrying the S/E flags and the original type, then the fragment
        /// without its stored header byte. Any other packet is its units' bytes back to back.
        /// </summary>
        private DataBuffer GetBytes() {
            DataBuffer bytes;
            if (NaluType == VALMEBEX.BelneLio.H264.NaluType.StapA) {
                bytes = DataBuffer.Wrap(new byte[] { (byte)((Nalus[0].FBit ? 1 : 0) | Nalus[0].NalRefIdc | NaluType) }); // Packet NAL unit header. Use F bit and NRI from nalu, type from parameter.
            }
            else if (NaluType == VALMEBEX.BelneLio.H264.NaluType.FuA) {
                bytes = DataBuffer.Wrap(new byte[] { 
                    (byte)((Nalus[0].FBit ? 1 : 0) | Nalus[0].NalRefIdc | VALMEBEX.BelneLio.H264.NaluType.FuA), 
                    (byte)((FragmentStart ? FuSBitMask : 0) | (FragmentEnd ? FuEBitMask : 0) | Nalus[0].Type)
                });
            } else {
                bytes = DataBuffer.Empty;
            }

            for (int i = 0; i < Nalus.Length; i++) {
                if (NaluType == VALMEBEX.BelneLio.H264.NaluType.StapA) {
                    bytes.Append(Nalus[i].ShortLength);
                }
                if (NaluType == VALMEBEX.BelneLio.H264.NaluType.FuA) {
                    bytes.Append(Nalus[i].Payload);
                }
                else {
                    bytes.Append(Nalus[i].Buffer);
                }
            }

            return bytes;
        }

        /// <summary>
        /// A single pending unit goes out as a plain single-NAL packet, avoiding the three bytes of
        /// STAP-A header and size field.
        /// </summary>
        private static Packet FlushNaluAccumulator(Nalu[] nalus) {
            if (nalus.Length == 1) {
                return new Packet(nalus[0]);
            }
            else {
                return new Packet {
                    NaluType = VALMEBEX.BelneLio.H264.NaluType.StapA,
                    Nalus = nalus
                };
            }
        }

        public static DataBuffer Depacketize(Packet[] packets) {
            return Depacketize(packets, PacketizationMode.SingleNal);
        }

        /// <summary>
        /// Appends each packet's GetBytes output in array order, so the result is the packets' RTP
        /// payload bytes concatenated.
        /// </summary>
        public static DataBuffer Depacketize(Packet[] packets, int packetizationMode) {
            DataBuffer frameEncodedData = DataBuffer.Empty;

            foreach (Packet packet in packets) {
                frameEncodedData.Append(packet.GetBytes());
            }

            return frameEncodedData;
        }
    }
}
