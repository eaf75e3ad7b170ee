/*
 * Models an RTCP feedback frame of message type 4 whose feedback control information is a run of
 * 8-byte TmmbnEntry records. The parsing constructor splits a received buffer into entries. The
 * building constructors allocate a buffer sized for the entries and copy each entry's bytes into
 * the frame's feedback area.
 */
namespace VALMEBEX.BelneLio
{
    /// <summary>
    /// An RTCP TMMBN (temporary maximum media stream bitrate notification) frame (RFC 5104).
    /// </summary>
    public class TmmbnControlFrame : RtpControlFrame
    {
        public static int RegisteredFeedbackMessageType { get { return 4; } }

        private TmmbnEntry[] _Entries;

        public TmmbnEntry Entry
        {
            get
            {
                // Returns the first item of Entries; setting null leaves the list empty.
                return Utility.FirstOrDefault<TmmbnEntry>(Entries);
            }
            set
            {
                Entries = value == null ? null : new TmmbnEntry[] { value };
            }
        }

        public TmmbnEntry[] Entries
        {
            get
            {
                // Entries is never null, because both the getter and the setter substitute an
                // empty array.
                return _Entries ?? new TmmbnEntry[] { };
            }
            set
            {
                if (value==null)
                {
                    value = new TmmbnEntry[] { };
                }
                _Entries=value;
            }
        }

        public TmmbnControlFrame(DataBuffer buffer)
            : base(RegisteredFeedbackMessageType, buffer)
        {
            // Integer division drops any trailing bytes. For example, 20 bytes of feedback data
            // give 2 entries, and the last 4 bytes are not read.
            var numItems = FeedbackControlInformation.Length / TmmbnEntry.FixedPayloadLength;
            Entries = new TmmbnEntry[numItems];
            // The entries start right after the fixed header and the feedback payload header.
            var i = MediaControlFrame.FixedHeaderLength + FeedbackControlFrame.FixedPayloadHeaderLength;
            for (var j = 0; j < numItems; j++)
            {
                Entries[j] = new TmmbnEntry(buffer.Subset(i, TmmbnEntry.FixedPayloadLength));
                i += TmmbnEntry.FixedPayloadLength;
            }
        }

        public TmmbnControlFrame(long maximumBitrate, long synchronizationSource)
           : this(new TmmbnEntry(maximumBitrate, synchronizationSource))
        {

        }

        public TmmbnControlFrame(TmmbnEntry entry)
            : this(entry == null ? null : new TmmbnEntry[] { entry })
        {
        }

        public TmmbnControlFrame(TmmbnEntry[] entries)
            : base(RegisteredFeedbackMessageType, DataBuffer.Allocate(MediaControlFrame.FixedHeaderLength + FeedbackControlFrame.FixedPayloadHeaderLength + (entries.Length * TmmbnEntry.FixedPayloadLength)))
        {
            // The length counts the payload header plus 8 bytes per entry, so 2 entries give
            // FixedPayloadHeaderLength + 16.
            PayloadLengthWithPadding = FeedbackControlFrame.FixedPayloadHeaderLength + (entries.Length * TmmbnEntry.FixedPayloadLength);
            Entries = new TmmbnEntry[entries.Length];

            var dataBufferOffset = 0;
            for (var i = 0; i < entries.Length; i++)
            {
                // The offset advances by each source entry's buffer length; entries built from a
                // bitrate are exactly 8 bytes.
                var dataBufferLength = entries[i].DataBuffer.Length;
                Entries[i] = new TmmbnEntry(FeedbackControlInformation.Subset(dataBufferOffset, dataBufferLength));
                Entries[i].DataBuffer.Write(entries[i].DataBuffer, 0);
                dataBufferOffset += dataBufferLength;
            }
        }

        public static TmmbnControlFrame Normalized(int normalizedMaximumBitrate, long synchronizationSource)
        {
            // The rate is given in kbps and multiplied by 1000 by TmmbnEntry.Normalized.
            return new TmmbnControlFrame(TmmbnEntry.Normalized(normalizedMaximumBitrate, synchronizationSource));
        }

        public static TmmbnControlFrame Normalized(int normalizedMaximumBitrate, long synchronizationSource, long packetSenderSynchronizationSource)
        {
            // The sender SSRC is set after construction, through the object initializer.
            return new TmmbnControlFrame(TmmbnEntry.Normalized(normalizedMaximumBitrate, synchronizationSource))
            {
                PacketSenderSynchronizationSource = packetSenderSynchronizationSource
            };
        }
    }
}
