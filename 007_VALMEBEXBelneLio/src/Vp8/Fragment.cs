using System;

namespace VALMEBEX.BelneLio.Vp8
{
    /// <summary>
    /// The fragment class.
    /// </summary>
    public class Fragment : VideoFragment
    {
        /// <summary>
        /// The RTP timestamp.
        /// </summary>
        public long RtpTimestamp
        {
            get;
            private set;
        }

        /// <summary>
        /// The RTP sequence number.
        /// </summary>
        public int RtpSequenceNumber
        {
            get;
            private set;
        }

        /// <summary>
        /// True if frame is NOT a reference frame.
        /// </summary>
        public bool NonReferenceFrame
        {
            get;
            private set;
        }

        /// <summary>
        /// True if this fragment is the first fragment in its partition.
        /// </summary>
        public bool StartOfPartition
        {
            get;
            private set;
        }

        /// <summary>
        /// The order of the partition.
        /// </summary>
        public int PartitionIndex
        {
            get;
            private set;
        }

        /// <summary>
        /// An incrementing picture ID. This value is optional.
        /// </summary>
        public int PictureId
        {
            get;
            private set;
        }

        /// <summary>
        /// The temporal level zero index. This value is optional.
        /// </summary>
        public int TemporalLevelZeroIndex
        {
            get;
            private set;
        }

        /// <summary>
        /// The temporal layer index. This value is optional.
        /// </summary>
        public int TemporalLayerIndex
        {
            get;
            private set;
        }

        /// <summary>
        /// If true, this fragment represents a synchronization point between temporal 
        /// layers, such that none of the next higher temporal layer frames will depend on any 
        /// frames prior to this one. This value is optional.
        /// </summary>
        public bool LayerSync
        {
            get;
            private set;
        }

        /// <summary>
        /// An incrementing key index. This value is optional.
        /// </summary>
        public int KeyIndex
        {
            get;
            private set;
        }

        /// <summary>
        /// Constructs a fragment RTP packet header and data buffer.
        /// </summary>
        /// <param name="header">The RTP packet header.</param>
        /// <param name="dataBuffer">The RTP packet data buffer.</param>
        public Fragment(RtpPacketHeader header, DataBuffer dataBuffer)
        {
            // The buffer must hold a valid VP8 payload descriptor plus at least one payload byte.
            // Otherwise Wrap returns null.
            var vp8Packet = Packet.Wrap(dataBuffer);

            // A frame begins with the packet that starts partition 0, and the RTP marker bit on
            // the header ends it.
            First = vp8Packet.StartOfPartition && vp8Packet.PartitionIndex == 0;
            Last = header.Marker;
            // Buffer holds only the VP8 payload, without the descriptor bytes.
            Buffer = vp8Packet.Payload;

            RtpTimestamp = header.Timestamp;
            RtpSequenceNumber = header.SequenceNumber;
            NonReferenceFrame = vp8Packet.NonReferenceFrame;
            StartOfPartition = vp8Packet.StartOfPartition;
            PartitionIndex = vp8Packet.PartitionIndex;
            // Optional values read as -1 when their field is absent, and LayerSync reads false.
            PictureId = vp8Packet.PictureId;
            TemporalLevelZeroIndex = vp8Packet.TemporalLevelZeroIndex;
            TemporalLayerIndex = vp8Packet.TemporalLayerIndex;
            LayerSync = vp8Packet.LayerSync;
            KeyIndex = vp8Packet.KeyIndex;
        }
    }
}
