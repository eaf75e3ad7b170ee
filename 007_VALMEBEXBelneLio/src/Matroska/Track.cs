/*
 * Holds the list of track entries. The byte-array constructor parses each TrackEntry child from
 * the body, GetInnerBytes concatenates the serialized bytes of each entry, and Merge appends
 * another Track's entries after this one's.
 */
using System.Collections.Generic;

namespace VALMEBEX.BelneLio.Matroska
{
    public class Track : Element
    {
        public static byte[] EbmlId { get { return new byte[] { 0x16, 0x54, 0xAE, 0x6B }; } }
        public override byte[] Id { get { return EbmlId; } }

        public TrackEntry[] TrackEntries { get; set; }

        public Track()
        {
        }

        public Track(byte[] bytes)
            : this()
        {
            var trackEntries = new List<TrackEntry>();

            var index = 0;
            while (index < bytes.Length)
            {
                var id = Element.ReadId(bytes, index, out index);
                var value = Element.ReadValue(bytes, index, out index);
                if (Element.Compare(id, TrackEntry.EbmlId))
                {
                    trackEntries.Add(new TrackEntry(value));
                }
                else if (!Element.Compare(id, EbmlCrc32.EbmlId) && (!Element.Compare(id, EbmlVoid.EbmlId)))
                {
                    Log.Warn("Unrecognized ID in MatroskaTrack: " + BitAssistant.GetHexString(id));
                }
            }
            // TrackEntries stays null when the body held no entries, and GetInnerBytes then
            // produces an empty body.
            if (trackEntries.Count > 0)
            {
                TrackEntries = trackEntries.ToArray();
            }
        }

        protected override byte[] GetInnerBytes()
        {
            var byteOutputStream = new ByteOutputStream();
            if (TrackEntries != null)
            {
                foreach (var trackEntry in TrackEntries)
                {
                    byteOutputStream.WriteBuffer(trackEntry.GetBytes());
                }
            }
            return byteOutputStream.ToArray();
        }

        /// <summary>
        /// Appends the other Track's entries after this one's, treating a null array as empty;
        /// duplicate track numbers are kept as they are. A null argument leaves TrackEntries
        /// untouched; otherwise the result is a new non-null array, possibly empty.
        /// </summary>
        public void Merge(Track track)
        {
            if (track != null)
            {
                var trackEntriesList = new List<TrackEntry>();
                trackEntriesList.AddRange(TrackEntries ?? new TrackEntry[0]);
                trackEntriesList.AddRange(track.TrackEntries ?? new TrackEntry[0]);
                TrackEntries = trackEntriesList.ToArray();
            }
        }
    }
}
