/*
 * Base class for SCTP type-length-value parameters. It holds the 16-bit type and derives from the
 * type's two highest bits how an unrecognized parameter must be handled. It parses raw bytes by
 * dispatching on the type to the matching subclass parser, and types without a dedicated parser
 * fall back to GenericChunkParameter.
 */
using System;

namespace VALMEBEX.BelneLio.Sctp
{
    internal abstract class TlvParameter
    {
        public int Type { get; protected set; }

        /// <summary>
        /// True when the highest bit of the first byte of the 16-bit type is clear. For example,
        /// type 0x8008 has first byte 0x80, so later parameters are still processed.
        /// </summary>
        public bool DoNotProcessFurtherParametersIfItIsNotRecognized
        {
            get
            {
                byte first = Binary.ToBytes16(Type)[0];
                if ((first & 0x80) == 0x80) return false;
                return true;
            }
        }

        /// <summary>
        /// True when bit 0x40 of the first type byte is set. For example, 0xC000 gives 0xC0 and is
        /// reported, while 0x8008 gives 0x80 and is not.
        /// </summary>
        public bool ReportToSenderIfItIsNotRecognized
        {
            get
            {

                byte first = Binary.ToBytes16(Type)[0];
                if ((first & 0x40) == 0x40) return true;
                return false;
            }
        }

        public abstract byte[] GetBytes();

        /// <summary>
        /// Copies from startIndex to the end and reads the type from the first two bytes. If that
        /// fails, for example with fewer than two bytes, a warning is logged, offsetPlus is 0 and
        /// null is returned. Each subclass parser receives the copy starting at the parameter and
        /// sets offsetPlus.
        /// </summary>
        public static TlvParameter ParseBytes(byte[] value, int startIndex, out int offsetPlus)
        {
            int type;
            byte[] dest;
            try
            {
                dest = new byte[value.Length - startIndex];
                BitAssistant.Copy(value, startIndex, dest, 0, dest.Length);
                type = Binary.FromBytes16(dest, 0);
            }
            catch (Exception ex)
            {
                offsetPlus = 0;
                Log.Warn("Error parsing SCTP TLV Parameter");
                return null;
            }

            if (type == 1) //heartbeat info
                return HeartbeatInfoChunkParameter.ParseBytes(dest, out offsetPlus);
            else if (type == 5) //ipv4
                return IPv4ChunkParameter.ParseBytes(dest, out offsetPlus);
            else if (type == 9) //cookie preservative
                return CookiePreservativeChunkParameter.ParseBytes(dest, out offsetPlus);
            else if (type == 8)
                return UnrecognizedParameterChunkParameter.ParseBytes(dest, out offsetPlus);
            else if (type == 7)
                return StateCookieChunkParameter.ParseBytes(dest, out offsetPlus);
            else if (type == 11)
                return HostNameAddressChunkParameter.ParseBytes(dest, out offsetPlus);
            else if (type == 12)
                return SupportedAddressTypesChunkParameter.ParseBytes(dest, out offsetPlus);
            else if (type == 32773) //pad
                return PadChunkParameter.ParseBytes(dest, out offsetPlus);
            else if (type == 0xC000)
                return ForwardTsnSupportedChunkParameter.ParseBytes(dest, out offsetPlus);
            else if (type == 0x8008)
                return SupportedExtensionsChunkParameter.ParseBytes(dest, out offsetPlus);
            else if (type == 0x8002)
                return RandomChunkParameter.ParseBytes(dest, out offsetPlus);
            else if (type == 0x8004)
                return RequestedHmacAlgorithmChunkParameter.ParseBytes(dest, out offsetPlus);
            else if (type == 0x8003)
                return ChunkListChunkParameter.ParseBytes(dest, out offsetPlus);
            else 
                return GenericChunkParameter.ParseBytes(dest, out offsetPlus);
        }

        /// <summary>
        /// True only for 0xC000, the type that ParseBytes hands to
        /// ForwardTsnSupportedChunkParameter.
        /// </summary>
        public static bool IsInManualListOfUnrecognizedChunkParameterThatMustBeReported(int parameter)
        {
            if (parameter == 0xC000) return true;
            else return false;
        }
    }
}
