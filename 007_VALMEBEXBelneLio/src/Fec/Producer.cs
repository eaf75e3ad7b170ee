using System;
using System.Collections.Generic;

namespace VALMEBEX.BelneLio.Fec
{
    /// <summary>
    /// Sender side of ULPFEC in RED (RFC 5109, RFC 2198): wraps media packets in RED, collects them per
    /// batch of frames and, at the end of a batch, makes FEC packets to be sent after the media.
    /// </summary>
    public class Producer
    {
        private const int _RedHeaderLength = 1;

        private readonly Context _Context;
        private readonly List<RawPacket> _MediaPackets = new List<RawPacket>();
        private readonly Queue<RawPacket> _FecPackets = new Queue<RawPacket>();
        private FecProtectionParameters _Parameters = new FecProtectionParameters();
        private int _FramesInBatch;
        private byte[] _LastMediaHeader;
        private bool _LastMarker;

        /// <summary>
        /// Creates a producer.
        /// </summary>
        /// <param name="context">The FEC maths.</param>
        public Producer(Context context)
        {
            // A null context falls back to a new Context.
            _Context = context ?? new Context();
        }

        /// <summary>
        /// Gets whether FEC packets are waiting to be sent.
        /// </summary>
        public bool FecAvailable
        {
            get { return _FecPackets.Count > 0; }
        }

        /// <summary>
        /// Sets the protection parameters for the following packets.
        /// </summary>
        /// <param name="parameters">The parameters (rate 0-255, frames per batch, mask type).</param>
        /// <param name="numFirstPartitions">The number of important first partitions (unequal protection is not applied).</param>
        public void SetFecParameters(FecProtectionParameters parameters, int numFirstPartitions)
        {
            if (parameters == null)
            {
                throw new ArgumentNullException("parameters");
            }
            _Parameters = parameters;
        }

        /// <summary>
        /// Wraps an RTP packet in RED with a single primary block.
        /// </summary>
        /// <param name="rtpPacket">The RTP packet.</param>
        /// <param name="payloadLength">The payload length.</param>
        /// <param name="rtpHeaderLength">The RTP header length.</param>
        /// <param name="redPayloadType">The RED payload type.</param>
        /// <returns>The RED packet.</returns>
        public RawPacket BuildRedPacket(byte[] rtpPacket, int payloadLength, int rtpHeaderLength, int redPayloadType)
        {
            var red = new RawPacket(rtpHeaderLength + _RedHeaderLength + payloadLength);
            Buffer.BlockCopy(rtpPacket, 0, red.Data, 0, rtpHeaderLength);
            // Keeps the original marker bit and swaps in the RED payload type.
            red.Data[1] = (byte)((rtpPacket[1] & 0x80) | (redPayloadType & 0x7F));
            // A single one-byte final block header: F = 0 followed by the original payload type.
            red.Data[rtpHeaderLength] = (byte)(rtpPacket[1] & 0x7F);
            Buffer.BlockCopy(rtpPacket, rtpHeaderLength, red.Data, rtpHeaderLength + _RedHeaderLength, payloadLength);
            return red;
        }

        /// <summary>
        /// Adds a sent media packet to the batch and, when the batch ends (its last frame ends or the
        /// batch is full), makes its FEC packets.
        /// </summary>
        /// <param name="rtpPacket">The RTP packet.</param>
        /// <param name="payloadLength">The payload length.</param>
        /// <param name="rtpHeaderLength">The RTP header length.</param>
        /// <returns>Whether the packet was taken.</returns>
        public bool AddRtpPacketAndGenerateFec(byte[] rtpPacket, int payloadLength, int rtpHeaderLength)
        {
            var length = rtpHeaderLength + payloadLength;
            // Needs at least the fixed RTP header, and the array must hold the stated length.
            if (rtpPacket == null || length < Context.RtpHeaderLength || rtpPacket.Length < length)
            {
                return false;
            }

            // packets must stay within one 48-packet mask
            if (_MediaPackets.Count > 0 && ((((rtpPacket[2] << 8) | rtpPacket[3]) - _MediaPackets[0].RtpSequenceNumber) & 0xFFFF) >= Context.MaxMediaPackets)
            {
                // Generate clears the batch even when it fails, so packets already held lose their
                // protection and this packet is refused.
                if (!Generate())
                {
                    return false;
                }
            }

            // a frame also ends where the timestamp changes without a marker (audio sets no marker per frame)
            if (_MediaPackets.Count > 0 && !_LastMarker && !SameTimestamp(rtpPacket, _MediaPackets[_MediaPackets.Count - 1].Data))
            {
                _FramesInBatch++;
                // A MaxFrames of zero or less acts as 1.
                if (_FramesInBatch >= Math.Max(1, _Parameters.MaxFrames) && !Generate())
                {
                    return false;
                }
            }

            // The packet is copied, so the caller may reuse its buffer after this returns.
            _MediaPackets.Add(RawPacket.Copy(rtpPacket, length));
            // FEC packets reuse this header in GetFecPacket, so it must be the most recently added
            // media packet's header.
            _LastMediaHeader = new byte[rtpHeaderLength];
            Buffer.BlockCopy(rtpPacket, 0, _LastMediaHeader, 0, rtpHeaderLength);

            var marker = (rtpPacket[1] & 0x80) != 0;
            _LastMarker = marker;
            if (marker)
            {
                _FramesInBatch++;
            }
            // A batch ends at a marker once enough frames are counted, or when 48 packets are
            // held.
            if ((marker && _FramesInBatch >= Math.Max(1, _Parameters.MaxFrames)) || _MediaPackets.Count >= Context.MaxMediaPackets)
            {
                return Generate();
            }
            return true;
        }

        private static bool SameTimestamp(byte[] packet1, byte[] packet2)
        {
            return packet1[4] == packet2[4] && packet1[5] == packet2[5] && packet1[6] == packet2[6] && packet1[7] == packet2[7];
        }

        private bool Generate()
        {
            try
            {
                // Failures are reported as false rather than thrown. The batch and the frame count
                // are reset in every case.
                foreach (var fec in _Context.GenerateFec(_MediaPackets, _Parameters.Rate, _Parameters.MaskType))
                {
                    _FecPackets.Enqueue(fec);
                }
                return true;
            }
            catch (Exception)
            {
                return false;
            }
            finally
            {
                _MediaPackets.Clear();
                _FramesInBatch = 0;
            }
        }

        /// <summary>
        /// Takes the next FEC packet and wraps it in RED, with the header of the last media packet.
        /// </summary>
        /// <param name="redPayloadType">The RED payload type.</param>
        /// <param name="fecPayloadType">The ULPFEC payload type.</param>
        /// <param name="sequenceNumber">The RTP sequence number of the packet.</param>
        /// <param name="rtpHeaderLength">The RTP header length.</param>
        /// <returns>The RED packet, or null if none is waiting.</returns>
        public RawPacket GetFecPacket(int redPayloadType, int fecPayloadType, int sequenceNumber, int rtpHeaderLength)
        {
            if (_FecPackets.Count == 0 || _LastMediaHeader == null)
            {
                return null;
            }
            var fec = _FecPackets.Dequeue();
            // The length is capped at the stored header's size, so a caller's larger value cannot
            // read past it.
            var headerLength = Math.Min(rtpHeaderLength, _LastMediaHeader.Length);
            var red = new RawPacket(headerLength + _RedHeaderLength + fec.Length);
            Buffer.BlockCopy(_LastMediaHeader, 0, red.Data, 0, headerLength);
            // The marker is cleared and the payload type becomes RED. Timestamp and SSRC stay
            // those of the last media packet.
            red.Data[1] = (byte)(redPayloadType & 0x7F);
            // Only the low 16 bits of the caller's sequence number are written.
            red.Data[2] = (byte)(sequenceNumber >> 8);
            red.Data[3] = (byte)sequenceNumber;
            // A single final block header whose payload type is ULPFEC, with the FEC body as the
            // primary data.
            red.Data[headerLength] = (byte)(fecPayloadType & 0x7F);
            Buffer.BlockCopy(fec.Data, 0, red.Data, headerLength + _RedHeaderLength, fec.Length);
            return red;
        }
    }
}
