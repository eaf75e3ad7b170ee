/*
 * An in-process transport. Send does not reach a network; it hands the buffer straight to its own
 * OnReceive subscribers and can drop packets that begin with an INIT chunk. It starts inactive.
 * Start and Stop flip the active flag under the shared lock and report whether the state changed,
 * and Send discards everything while inactive.
 */
using System;

namespace VALMEBEX.BelneLio.Sctp
{
    class InnerSctpTransport : VALMEBEX.BelneLio.Transport
    {
        public InnerSctpTransportMode Mode { get; set; }

        /// <summary>
        /// Seeded with a random value below 65535 and incremented on every read of
        /// NextTransportSequenceNumber.
        /// </summary>
        readonly AtomicInteger _TransportSequenceNumber = new AtomicInteger(new Randomizer().Next(UInt16.MaxValue));
        public override int NextTransportSequenceNumber
        {
            get
            {
                return _TransportSequenceNumber.Increment();
            }
        }

        public override bool IsClosed { get { return !_Active; } }

        Scheduler _Scheduler;
        object _Lock;
        bool _Active;

        public InnerSctpTransport(object lockObject, Scheduler scheduler, InnerSctpTransportMode mode)
        {
            _Lock = lockObject;
            _Scheduler = scheduler;
            Mode = mode;
        }

        public bool Start()
        {
            lock (_Lock)
            {
                if (!_Active)
                {
                    _Active = true;
                    return true;
                }
                return false;
            }
        }

        public bool Stop()
        {
            lock (_Lock)
            {
                if (_Active)
                {
                    _Active = false;
                    return true;
                }
                return false;
            }
        }

        public override void Send(DataBuffer buffer)
        {
            bool deliver = false;
            if (!_Active)
            {
                return;
            }

            // Any exception, including one thrown by a subscriber, is swallowed, so the caller
            // never learns that a buffer was lost.
            try
            {
                if (Mode == InnerSctpTransportMode.DeliverAllPackets)
                {
                    deliver = true;
                }
                else if (Mode == InnerSctpTransportMode.FilterOutINITChunks)
                {
                    // In filtering mode the buffer is parsed as a packet. A packet that fails to
                    // parse is dropped, as is one whose first chunk is INIT.
                    Packet inPacket = Packet.ParseBytes(buffer.ToArray());
                    if (inPacket != null && inPacket.Chunks[0].Type != ChunkType.Initiation)
                    {
                        deliver = true;
                    }
                }

                if (deliver)
                {
                    OnReceive?.Invoke(buffer);
                }
            }
            catch (Exception)
            {
                // no-op
            }
        }
        public override event Action1<DataBuffer> OnReceive;

    }
}
