/*
 * Represents a feedback control frame of message type 3 that carries fixed-length entries. The
 * parsing constructor splits the feedback control information into consecutive entries. The
 * building constructor allocates the headers plus room for every entry, then copies each supplied
 * entry's bytes into its slice. Entry reads or replaces just the first entry, and the Normalized
 * factories wrap TmmbrEntry.Normalized.
 */
namespace VALMEBEX.BelneLio
{
    public class TmmbrControlFrame : RtpControlFrame
    {
        public static int RegisteredFeedbackMessageType { get { return 3; } }

        private TmmbrEntry[] _Entries;

        public TmmbrEntry Entry
        {
            get
            {
                return Utility.FirstOrDefault<TmmbrEntry>(Entries);
            }
            set
            {
                // Assigning an entry replaces the whole list with that single entry. Assigning
                // null leaves an empty list.
                Entries = value == null ? null : new TmmbrEntry[] { value };
            }
        }

        public TmmbrEntry[] Entries
        {
            get
            {
                // Never returns null, because a missing array is reported as empty.
                return _Entries ?? new TmmbrEntry[] { };
            }
            set
            {
                if (value==null)
                {
                    value = new TmmbrEntry[] { };
                }
                _Entries=value;
            }
        }

        public TmmbrControlFrame(DataBuffer buffer)
            : base(RegisteredFeedbackMessageType, buffer)
        {
            // Integer division drops trailing bytes shorter than one entry. For example, if
            // FixedPayloadLength were 8, 20 bytes of control information would give two entries.
            var numItems = FeedbackControlInformation.Length / TmmbrEntry.FixedPayloadLength;
            Entries = new TmmbrEntry[numItems];
            // Here i is an absolute offset into buffer, so it starts past the fixed header and the
            // feedback payload header.
            var i = MediaControlFrame.FixedHeaderLength + FeedbackControlFrame.FixedPayloadHeaderLength;
            for (var j = 0; j < numItems; j++)
            {
                Entries[j] = new TmmbrEntry(buffer.Subset(i, TmmbrEntry.FixedPayloadLength));
                i += TmmbrEntry.FixedPayloadLength;
            }
        }

        public TmmbrControlFrame(long maximumBitrate, long synchronizationSource)
           : this(new TmmbrEntry(maximumBitrate, synchronizationSource))
        {

        }

        public TmmbrControlFrame(TmmbrEntry entry)
            : this(entry == null ? null : new TmmbrEntry[] { entry })
        {
        }

        public TmmbrControlFrame(TmmbrEntry[] entries)
            : base(RegisteredFeedbackMessageType, DataBuffer.Allocate(MediaControlFrame.FixedHeaderLength + FeedbackControlFrame.FixedPayloadHeaderLength + (entries.Length * TmmbrEntry.FixedPayloadLength)))
        {
            // The payload length counts the feedback header and the entries but not the fixed
            // header, matching the size passed to DataBuffer.Allocate minus that header.
            PayloadLengthWithPadding = FeedbackControlFrame.FixedPayloadHeaderLength + (entries.Length * TmmbrEntry.FixedPayloadLength);
            Entries = new TmmbrEntry[entries.Length];

            var dataBufferOffset = 0;
            for (var i = 0; i < entries.Length; i++)
            {
                var dataBufferLength = entries[i].DataBuffer.Length;
                // FeedbackControlInformation offsets are relative, so dataBufferOffset starts at
                // 0, unlike the parsing constructor. Each slice is sized from the source entry's
                // buffer length.
                Entries[i] = new TmmbrEntry(FeedbackControlInformation.Subset(dataBufferOffset, dataBufferLength));
                Entries[i].DataBuffer.Write(entries[i].DataBuffer, 0);
                dataBufferOffset += dataBufferLength;
            }
        }

        public static TmmbrControlFrame Normalized(int normalizedMaximumBitrate, long synchronizationSource)
        {
            return new TmmbrControlFrame(TmmbrEntry.Normalized(normalizedMaximumBitrate, synchronizationSource));
        }

        public static TmmbrControlFrame Normalized(int normalizedMaximumBitrate, long synchronizationSource, long packetSenderSynchronizationSource)
        {
            // PacketSenderSynchronizationSource is set after the constructor has built the single
            // entry.
            return new TmmbrControlFrame(TmmbrEntry.Normalized(normalizedMaximumBitrate, synchronizationSource))
            {
                PacketSenderSynchronizationSource = packetSenderSynchronizationSource
            };
        }
    }
}
