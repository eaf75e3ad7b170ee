/*
 * Models a Matroska segment: parsing splits its body into segment info, seek heads, tracks and
 * clusters, and serialization writes them back in that fixed order. Cues, attachments, chapters,
 * tags, CRC-32 and Void children are recognised but not kept, so a parse-and-write round trip
 * drops them. Merge folds a second segment into this one. When both sides have tracks,
 * UpdateTracks renumbers every track entry on both sides from 1 and makes the UIDs distinct.
 * UpdateClusters then rewrites the block track numbers using the per-side maps it built, so blocks
 * still point at their own tracks.
 */
namespace VALMEBEX.BelneLio.Matroska
{
    using VALMEBEX.BelneLio.Matroska;
    using System;
    using System.Collections.Generic;

    public class Segment : Element
    {
        public static byte[] EbmlId => new byte[] { 0x18, 0x53, 0x80, 0x67 };

        public override byte[] Id => EbmlId;

        public SegmentInfo SegmentInfo
        {
            get;
            set;
        }

        public SeekHead[] SeekHeads
        {
            get;
            set;
        }

        public Track[] Tracks
        {
            get;
            set;
        }

        public Cluster[] Clusters
        {
            get;
            set;
        }

        public Segment()
        {
        }

        /// <summary>
        /// Walks the body as consecutive ID/value pairs. A repeated SegmentInfo replaces the
        /// earlier one, while seek heads, tracks and clusters accumulate in file order.
        /// </summary>
        public Segment(byte[] bytes)
            : this()
        {
            var seekHeadsList = new List<SeekHead>();
            var tracksList = new List<Track>();
            var clustersList = new List<Cluster>();
            var pos = 0;
            while (pos < bytes.Length)
            {
                var id = ReadId(bytes, pos, out pos);
                var val = ReadValue(bytes, pos, out pos);
                if (Compare(id, BelneLio.Matroska.SegmentInfo.EbmlId))
                {
                    SegmentInfo = new BelneLio.Matroska.SegmentInfo(val);
                }
                else if (Compare(id, SeekHead.EbmlId))
                {
                    seekHeadsList.Add(new SeekHead(val));
                }
                else if (Compare(id, Track.EbmlId))
                {
                    tracksList.Add(new Track(val));
                }
                else if (Compare(id, Cluster.EbmlId))
                {
                    clustersList.Add(new Cluster(val));
                }
                else if (!Compare(id, Cues.EbmlId) &&
                    !Compare(id, Attachments.EbmlId) &&
                    !Compare(id, Chapters.EbmlId) &&
                    !Compare(id, Tags.EbmlId) &&
                    !Compare(id, EbmlCrc32.EbmlId) &&
                    !Compare(id, EbmlVoid.EbmlId))
                {
                    Log.Warn("Unrecognized ID in MatroskaSegment: " + BitAssistant.GetHexString(id));
                }
            }
            // Empty lists leave the arrays null, which AudioSource and VideoSource treat as a
            // missing part of the file and reject.
            if (seekHeadsList.Count > 0)
            {
                SeekHeads = seekHeadsList.ToArray();
            }
            if (tracksList.Count > 0)
            {
                Tracks = tracksList.ToArray();
            }
            if (clustersList.Count > 0)
            {
                Clusters = clustersList.ToArray();
            }
        }

        /// <summary>
        /// Writes each present part in a fixed order, whatever the order in the parsed body.
        /// </summary>
        protected override byte[] GetInnerBytes()
        {
            var outputStream = new ByteOutputStream();
            if (SegmentInfo != null)
            {
                outputStream.WriteBuffer(SegmentInfo.GetBytes());
            }
            if (SeekHeads != null)
            {
                foreach (var seekHead in SeekHeads)
                {
                    outputStream.WriteBuffer(seekHead.GetBytes());
                }
            }
            if (Tracks != null)
            {
                foreach (var track in Tracks)
                {
                    outputStream.WriteBuffer(track.GetBytes());
                }
            }
            if (Clusters != null)
            {
                foreach (var cluster in Clusters)
                {
                    outputStream.WriteBuffer(cluster.GetBytes());
                }
            }
            return outputStream.ToArray();
        }

        /// <summary>
        /// A null argument changes nothing. Parts missing here are taken from the other segment by
        /// reference, not copied. Parts present on both sides are merged element by element or
        /// concatenated.
        /// </summary>
        public void Merge(Segment segment)
        {
            if (segment != null)
            {
                if (SegmentInfo == null)
                {
                    SegmentInfo = segment.SegmentInfo;
                }
                else
                {
                    SegmentInfo.Merge(segment.SegmentInfo);
                }
                if (SeekHeads == null)
                {
                    SeekHeads = segment.SeekHeads;
                }
                else
                {
                    if (segment.SeekHeads != null)
                    {
                        var seekHeadsList = new List<SeekHead>();
                        seekHeadsList.AddRange(SeekHeads);
                        seekHeadsList.AddRange(segment.SeekHeads);
                        SeekHeads = seekHeadsList.ToArray();
                    }
                }
                // The maps stay null unless both sides have tracks. The cluster steps below remap
                // block track numbers only when a map exists.
                Dictionary<string, long> trackNumberMap1;
                Dictionary<string, long> trackNumberMap2;
                List<long> usedTrackUids;
                trackNumberMap1 = null;
                trackNumberMap2 = null;
                usedTrackUids = null;
                if (Tracks == null)
                {
                    Tracks = segment.Tracks;
                }
                else
                {
                    if (segment.Tracks != null)
                    {
                        // Numbering continues across both sides. Example: if this segment has
                        // entries 1 and 2 and the other has one entry 1, map1 becomes {1→1, 2→2}
                        // and map2 becomes {1→3}. The other side's blocks for track 1 are then
                        // rewritten to 3.
                        long trackNumberIndex = 1;
                        trackNumberMap1 = new Dictionary<string, long>();
                        trackNumberMap2 = new Dictionary<string, long>();
                        usedTrackUids = new List<long>();
                        trackNumberIndex = UpdateTracks(Tracks, trackNumberMap1, trackNumberIndex, usedTrackUids);
                        trackNumberIndex = UpdateTracks(segment.Tracks, trackNumberMap2, trackNumberIndex, usedTrackUids);
                        var tracksList = new List<Track>();
                        tracksList.AddRange(Tracks);
                        var trackIndex = 0;
                        // Tracks are paired by index: the other segment's i-th track element is
                        // merged into this one's i-th. Only those beyond this side's count are
                        // appended.
                        foreach (var track in segment.Tracks)
                        {
                            if (trackIndex < Tracks.Length)
                            {
                                Tracks[trackIndex].Merge(track);
                            }
                            else
                            {
                                tracksList.Add(track);
                            }
                            trackIndex++;
                        }
                        Tracks = tracksList.ToArray();
                    }
                }
                if (Clusters == null)
                {
                    Clusters = segment.Clusters;
                    // This side has no clusters, so only the other side's blocks need remapping,
                    // and only if renumbering took place.
                    if (Clusters != null && trackNumberMap2 != null)
                    {
                        UpdateClusters(Clusters, trackNumberMap2);
                    }
                }
                else
                {
                    if (segment.Clusters != null)
                    {
                        // Each side's clusters are remapped with its own map before they are
                        // combined. Once they are merged, a block can no longer be matched to the
                        // map of its side.
                        if (trackNumberMap1 != null)
                        {
                            UpdateClusters(Clusters, trackNumberMap1);
                        }
                        if (trackNumberMap2 != null)
                        {
                            UpdateClusters(segment.Clusters, trackNumberMap2);
                        }
                        var clustersList = new List<Cluster>();
                        clustersList.AddRange(Clusters);
                        var clusterIndex = 0;
                        // Clusters are paired by index like tracks, and extra clusters from the
                        // other side are appended.
                        foreach (var cluster in segment.Clusters)
                        {
                            if (clusterIndex < Clusters.Length)
                            {
                                Clusters[clusterIndex].Merge(cluster);
                            }
                            else
                            {
                                clustersList.Add(cluster);
                            }
                            clusterIndex++;
                        }
                        Clusters = clustersList.ToArray();
                    }
                    else if (trackNumberMap1 != null)
                    {
                        // The other side has no clusters, but this side's tracks were still
                        // renumbered, so its own blocks must follow the new numbers.
                        UpdateClusters(Clusters, trackNumberMap1);
                    }
                }
            }
        }

        /// <summary>
        /// Assigns consecutive numbers from trackNumberIndex to every entry, records old number (as
        /// a string) to new number, and returns the next free number. An entry whose UID is already
        /// used gets fresh random UIDs until one is unused. If two entries on one side share an old
        /// number, the map keeps the later one's new number.
        /// </summary>
        private long UpdateTracks(Track[] tracks, Dictionary<string, long> trackNumberMap, long trackNumberIndex, List<long> usedTrackUids)
        {
            foreach (var track in tracks)
            {
                var trackEntries = track.TrackEntries;
                if (trackEntries == null)
                {
                    continue;
                }
                foreach (var trackEntry in trackEntries)
                {
                    trackNumberMap[trackEntry.TrackNumber.ToString()] = trackNumberIndex;
                    trackEntry.TrackNumber = trackNumberIndex;
                    trackNumberIndex++;
                    while (usedTrackUids.Contains(trackEntry.TrackUid))
                    {
                        trackEntry.TrackUid = LockedRandomizer.NextLong();
                    }
                    usedTrackUids.Add(trackEntry.TrackUid);
                }
            }
            return trackNumberIndex;
        }

        /// <summary>
        /// Rewrites the track number of each block in block groups and simple blocks using the map.
        /// Blocks whose number is not in the map keep it, and block groups without a block are
        /// skipped.
        /// </summary>
        private void UpdateClusters(Cluster[] clusters, Dictionary<string, long> trackNumberMap)
        {
            foreach (var cluster in clusters)
            {
                var blockGroups = cluster.BlockGroups;
                if (blockGroups != null)
                {
                    foreach (var blockGroup in blockGroups)
                    {
                        var block = blockGroup.Block;
                        if (block != null)
                        {
                            var trackNumberKey = block.TrackNumber.ToString();
                            if (trackNumberMap.ContainsKey(trackNumberKey))
                            {
                                block.TrackNumber = trackNumberMap[trackNumberKey];
                            }
                        }
                    }
                }
                var simpleBlocks = cluster.SimpleBlocks;
                if (simpleBlocks != null)
                {
                    foreach (var simpleBlock in simpleBlocks)
                    {
                        var trackNumberKey = simpleBlock.TrackNumber.ToString();
                        if (trackNumberMap.ContainsKey(trackNumberKey))
                        {
                            simpleBlock.TrackNumber = trackNumberMap[trackNumberKey];
                        }
                    }
                }
            }
        }
    }
}
