using System;
using System.Linq;

namespace VALMEBEX.BelneLio
{
    public class LrrEntry : ControlFrameEntry
    {
        /// <summary>
        /// Each entry takes exactly this many bytes. Frame sizing and parsing both step by this
        /// value.
        /// </summary>
        public static int FixedPayloadLength
        {
            get
            {
                return 12;
            }
        }

        /// <summary>
        /// Gets or sets the data buffer.
        /// </summary>
        /// <value>The data buffer.</value>
        public DataBuffer DataBuffer { get; set; }

        /// <summary>
        /// Gets or sets the SynchronizationSource.
        /// </summary>
        /// <value>The SynchronizationSource.</value>
        public override long SynchronizationSource
        {
            // Bytes 0-3 hold the synchronization source.
            get { return DataBuffer.Read32(0); }
            set { DataBuffer.Write32(value, 0); }
        }

        /// <summary>
        /// Gets or sets the sequence number.
        /// </summary>
        /// <value>The sequence number.</value>
        public int SequenceNumber
        {
            get { return DataBuffer.Read8(4); }
            // Only the low 8 bits fit in byte 4, for example 300 is stored as 44.
            set { DataBuffer.Write8(value % 256, 4); }
        }

        /// <summary>
        /// Gets or sets the CurrentIdsPresent flag.
        /// </summary>
        /// <value>The CurrentIdsPresent flag.</value>
        public bool CurrentIdsPresent
        {
            // Byte 5 is shared. Bit 0 holds this flag and bits 1-7 hold PayloadType, so both must
            // use the same byte offset.
            get { return DataBuffer.Read1(5, 0); }
            set { DataBuffer.Write1(value, 5, 0); }
        }

        /// <summary>
        /// Gets or sets the payload type.
        /// </summary>
        /// <value>The payload type.</value>
        public int PayloadType
        {
            get { return DataBuffer.Read7(5, 1); }
            set { DataBuffer.Write7(value, 5, 1); }
        }

        /// <summary>
        /// Gets or sets the target temporal id.
        /// </summary>
        /// <value>The target temporal id.</value>
        public int TargetTemporalId
        {
            // This takes 3 bits of byte 8 starting at bit 5. CurrentTemporalId uses the same bits
            // of byte 10. Bytes 6 and 7 are not touched by any property.
            get { return DataBuffer.Read3(8, 5); }
            set { DataBuffer.Write3(value, 8, 5); }
        }

        /// <summary>
        /// Gets or sets the target layer id.
        /// </summary>
        /// <value>The target layer id.</value>
        public int TargetLayerId
        {
            get { return DataBuffer.Read8(9); }
            set { DataBuffer.Write8(value, 9); }
        }

        /// <summary>
        /// Gets or sets the current temporal id.
        /// </summary>
        /// <value>The current temporal id.</value>
        public int CurrentTemporalId
        {
            get { return DataBuffer.Read3(10, 5); }
            set { DataBuffer.Write3(value, 10, 5); }
        }

        /// <summary>
        /// Gets or sets the current layer id.
        /// </summary>
        /// <value>The current layer id.</value>
        public int CurrentLayerId
        {
            get { return DataBuffer.Read8(11); }
            set { DataBuffer.Write8(value, 11); }
        }

        internal int LastSequenceNumber { get; set; }

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="dataBuffer">The data buffer to create the control frame from.</param>
        public LrrEntry(DataBuffer dataBuffer)
        {
            // This is set before validation, so it is -1 on every instance that is constructed.
            LastSequenceNumber = -1;

            if (dataBuffer == null)
            {
                throw new Exception("Data buffer for LRR entry cannot be null.");
            }
            else if (dataBuffer.Length < FixedPayloadLength)
            {
                // Buffers longer than the fixed length are accepted. Only the first 12 bytes are
                // read by the properties.
                throw new Exception("Data buffer for LRR entry must be at least " + FixedPayloadLength + " bytes.");
            }
            DataBuffer = dataBuffer;
        }

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="sequenceNumber">The RTP sequence number of the last packet containing video coding information of the frame that could be decoded when all the layers indicated in the CurrentLayerId were available at the receiver.</param>
        public LrrEntry(int sequenceNumber) : this(sequenceNumber, 0, 0) { }

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="sequenceNumber">The RTP sequence number of the last packet containing video coding information of the frame that could be decoded when all the layers indicated in the TargetLayerId were available at the receiver.</param>
        /// <param name="targetTemporalId">The highest value of the temporal IDs of the subset of layers that is decodable when all the layers indicated in the TargetLayerId were available at the receiver.</param>
        /// <param name="targetLayerId">The highest value of the layer IDs of the layers that the RTP sender was sending, that is the operation point.</param>
        public LrrEntry(int sequenceNumber, int targetTemporalId, int targetLayerId) : this(DataBuffer.Allocate(FixedPayloadLength))
        {
            SequenceNumber = sequenceNumber;
            TargetTemporalId = targetTemporalId;
            TargetLayerId = targetLayerId;
        }

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="sequenceNumber">The RTP sequence number of the last packet containing video coding information of the frame that could be decoded when all the layers indicated in the TargetLayerId were available at the receiver.</param>
        /// <param name="targetTemporalId">The highest value of the temporal IDs of the subset of layers that is decodable when all the layers indicated in the TargetLayerId were available at the receiver.</param>
        /// <param name="targetLayerId">The highest value of the layer IDs of the layers that the RTP sender was sending, that is the operation point.</param>
        /// <param name="currentTemporalId">The highest value of the temporal IDs of the subset of layers that is decodable when all the layers indicated in the CurrentLayerId were available at the receiver.</param>
        /// <param name="currentLayerId">The RTP sender MAY include the highest value of the layer IDs of the layers that could be decoded of the frame carried in the packet with sequence number.</param>
        public LrrEntry(int sequenceNumber, int targetTemporalId, int targetLayerId, int currentTemporalId, int currentLayerId) : this(sequenceNumber, targetTemporalId, targetLayerId)
        {
            CurrentTemporalId = currentTemporalId;
            CurrentLayerId = currentLayerId;
            // Only this constructor sets the flag. The shorter ones never write the current ids.
            CurrentIdsPresent = true;
        }
    }

    /// <summary>
    /// https://tools.ietf.org/html/draft-ietf-avtext-lrr-00
    /// </summary>
    public class LrrControlFrame : PayloadSpecificControlFrame
    {
        public static int RegisteredFeedbackMessageType
        {
            get
            {
                return 10;
            }
        }

        private LrrEntry[] _Entries;

        public LrrEntry Entry
        {
            // Returns null when there are no entries.
            get { return Entries.FirstOrDefault(); }
            set { Entries = value == null ? null : new LrrEntry[] { value }; }
        }

        public LrrEntry[] Entries
        {
            // Never returns null, so callers can take Length without a check.
            get { return _Entries ?? new LrrEntry[0]; }
            set
            {
                if (value == null)
                {
                    value = new LrrEntry[0];
                }
                _Entries = value;
            }
        }

        public LrrControlFrame(DataBuffer buffer) : base(RegisteredFeedbackMessageType, buffer)
        {
            // Integer division drops any trailing partial entry. For example, 30 bytes give 2
            // entries and leave 6 bytes unread.
            var entryCount = FeedbackControlInformation.Length / LrrEntry.FixedPayloadLength;
            Entries = new LrrEntry[entryCount];
            // This offset is from the start of the whole buffer, so it skips the common header and
            // the feedback payload header to reach the first entry.
            var entryOffset = MediaControlFrame.FixedHeaderLength + FeedbackControlFrame.FixedPayloadHeaderLength;
            for (var i = 0; i < entryCount; i++)
            {
                Entries[i] = new LrrEntry(buffer.Subset(entryOffset, LrrEntry.FixedPayloadLength));
                entryOffset += LrrEntry.FixedPayloadLength;
            }
        }
        public LrrControlFrame(int sequenceNumber) : this(new LrrEntry(sequenceNumber)) { }
        public LrrControlFrame(LrrEntry entry) : this(entry == null ? null : new LrrEntry[] { entry }) { }
        /// <summary>
        /// The buffer is sized as header plus payload header plus 12 bytes per entry. For example,
        /// 2 entries add 24 bytes.
        /// </summary>
        public LrrControlFrame(LrrEntry[] entries) : base(RegisteredFeedbackMessageType, DataBuffer.Allocate(MediaControlFrame.FixedHeaderLength + FeedbackControlFrame.FixedPayloadHeaderLength + (entries.Length * LrrEntry.FixedPayloadLength)))
        {
            Entries = new LrrEntry[entries.Length];
            // This offset is relative to FeedbackControlInformation, so it starts at 0, unlike the
            // parsing constructor.
            var entryOffset = 0;
            var entryLength = 0;
            for (var i = 0; i < entries.Length; i++)
            {
                entryLength = entries[i].DataBuffer.Length;
                Entries[i] = new LrrEntry(FeedbackControlInformation.Subset(entryOffset, entryLength));
                // The caller's bytes are copied into the frame's own entry. The stored entries are
                // new objects, not the ones passed in.
                Entries[i].DataBuffer.Write(entries[i].DataBuffer, 0);
                entryOffset += entryLength;
            }
        }
    }
}
