/*
 * Encodes and decodes the IPv4 address parameter, type 5, as a fixed 8-byte TLV: 4 header bytes
 * and 4 address bytes. The address is kept as a string and converted through LocalNetwork in both
 * directions.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace VALMEBEX.BelneLio.Sctp {
    internal class IPv4ChunkParameter : TlvParameter {
        public string IPv4Address { get; set; }

        public IPv4ChunkParameter(string ipv4Address) {
            Type = 0x0005;
            IPv4Address = ipv4Address;
        }

        public override byte[] GetBytes() {
            return GetBytes(this);
        }

        public static byte[] GetBytes(IPv4ChunkParameter parameter) {
            ByteCollection value = new ByteCollection();
            try {
                // The type is written as a literal, not read from Type, so it stays 5 even if Type
                // is changed.
                value.AddRange(Binary.ToBytes16(0x0005, false));
                value.AddRange(Binary.ToBytes16(8, false));
                value.AddRange(LocalNetwork.GetAddressBytes(parameter.IPv4Address));
            }
            catch (Exception) {
                Log.Error("SCTP: could not generate IPv4ChunkParameter");
                return null;
            }
            return value.ToArray();
        }

        public static IPv4ChunkParameter ParseBytes(byte[] bytes, out int offsetPlus) {

            try {
                // offsetPlus is fixed at 8, and the length field in bytes is not read.
                offsetPlus = 8;
                return new IPv4ChunkParameter(LocalNetwork.GetAddress(BitAssistant.SubArray(bytes, 4, 4)));
            }
            catch (Exception) {
                Log.Debug("Could not read IPv4ChunkParameter.");
                offsetPlus = 0;
                return null;
            }
        }
    }
}
