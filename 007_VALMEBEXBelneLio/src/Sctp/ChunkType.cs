/*
 * Gives names to the one-byte SCTP chunk type codes, so code that reads or builds a chunk can
 * compare or assign its Type against these instead of raw numbers. Each is a static read-only
 * property returning a fixed value: 0 for Data through 15 for Auth, then a set above 127.
 */
namespace VALMEBEX.BelneLio.Sctp
{
    internal class ChunkType
    {

        public static byte Data
        {
            get { return 0;  }
        }
        public static byte Initiation
        {
            get { return 1; }
        }
        public static byte InitiationAck
        {
            get { return 2;  }
        }
        public static byte Sack
        {
            get { return 3;  }
        }
        public static byte Heartbeat
        {
            get { return 4;  }
        }
        public static byte HeartbeatAck
        {
            get { return 5;  }
        }
        public static byte Abort
        {
            get { return 6;  }
        }
        public static byte Shutdown
        {
            get { return 7;  }
        }
        public static byte ShutdownAck
        {
            get { return 8;  }
        }
        public static byte Error
        {
            get { return 9;  }
        }
        public static byte CookieEcho
        {
            get { return 10;  }
        }
        public static byte CookieAck
        {
            get { return 11;  }
        }
        public static byte Ecne
        {
            get { return 12;  }
        }
        public static byte Cwr
        {
            get { return 13; }
        }

        public static byte ShutdownComplete
        {
            get { return 14; }
        }
        public static byte Auth
        {
            get { return 15; }
        }
        /// <summary>
        /// Codes from 128 up have the top bit set. In SCTP the two high bits of a chunk type tell a
        /// receiver what to do with a chunk it does not recognize. These values are built with
        /// BitAssistant.CastByte rather than a plain literal.
        /// </summary>
        public static byte AsConfAck
        {
            get { return (BitAssistant.CastByte(128)); }
        }
        public static byte ReConfig
        {
            get { return (BitAssistant.CastByte(130)); }
        }
        public static byte Pad
        {
            get { return (BitAssistant.CastByte(132));  }
        }
        public static byte ForwardCumulativeTSN
        {
            get { return (BitAssistant.CastByte(192)); }
        }
        public static byte AsConf
        {
            get { return (BitAssistant.CastByte(193)); }
        }
    }
}
