/*
 * Encodes and decodes the heartbeat info TLV, type 1, whose value is an opaque byte array carried
 * unchanged. GetBytes writes the type, length and bytes, applies Chunk.AddPadding, and returns
 * null if anything throws. ParseBytes copies length minus 4 bytes from offset 4 and reports the
 * padded length consumed.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace VALMEBEX.BelneLio.Sctp {
    internal class HeartbeatInfoChunkParameter : TlvParameter {
        public byte[] SenderSpecificHeartbeatInfo { get; set; }

        public HeartbeatInfoChunkParameter(byte[] senderSpecificHeartbeatInfo) {

            Type = 1;
            SenderSpecificHeartbeatInfo = senderSpecificHeartbeatInfo;
        }

        public override byte[] GetBytes() {
            return GetBytes(this);
        }
        public static byte[] GetBytes(HeartbeatInfoChunkParameter parameter) {
            ByteCollection value = new ByteCollection();
            try {
                value.AddRange(Binary.ToBytes16(parameter.Type, false));
                byte[] info = parameter.SenderSpecificHeartbeatInfo;
                // The length covers the 4-byte header and the info but not padding, so 10 info
                // bytes give 14.
                value.AddRange(Binary.ToBytes16(4 + info.Length, false));
                value.AddRange(info);
                Chunk.AddPadding(value);
            }
            catch (Exception) {
                Log.Error("SCTP: could not generate IPv4ChunkParameter");
                return null;
            }
            return value.ToArray();
        }

        public static HeartbeatInfoChunkParameter ParseBytes(byte[] bytes, out int offsetPlus) {

            try {
                int length = Binary.FromBytes16(bytes, 2, false);
                // A length below 4 throws here, so the caller gets null and offsetPlus 0.
                byte[] info = new byte[length - 4];
                BitAssistant.Copy(bytes, 4, info, 0, length - 4);
                int padBytes = Chunk.CalculatePaddingBytes(length);
                // Padding is included so that the next parameter starts right after this one.
                offsetPlus = length + padBytes;
                return new HeartbeatInfoChunkParameter(info);
            }
            catch (Exception) {
                Log.Debug("Could not read HeartbeatInfoChunkParameter.");
                offsetPlus = 0;
                return null;
            }
        }
    }
}
