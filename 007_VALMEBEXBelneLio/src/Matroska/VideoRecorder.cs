/*
 * Records encoded VP8, VP9, H.264 or H.265 frames into a Matroska file with a single video track.
 * DoWriteHeader writes the EBML header and a segment with an 8-byte size field, and remembers
 * where that field lies. DoWrite drops frames until the first key frame and passes the rest to
 * WriteFrame, which groups them into clusters of at most ClusterInterval milliseconds.
 * FlushCluster appends each pending cluster and grows SegmentSize, and UpdateSegmentSize rewrites
 * the size field in place. CurrentCluster and CurrentClusterBlocks exist only after DoWriteHeader,
 * so it must run before any frame.
 */
using System;
using System.Collections.Generic;

namespace VALMEBEX.BelneLio.Matroska
{
    public class VideoRecorder : VALMEBEX.BelneLio.VideoRecorder
    {
        const int TicksPerMillisecond = 10000;

        /// <summary>
        /// Maximum span of one cluster in milliseconds, the unit of relativeTimestamp in
        /// WriteFrame: 30 * 1000 = 30000.
        /// </summary>
        int ClusterInterval = 30 * 1000;

        int FrameCount;
        /// <summary>
        /// Stays false until the first key frame arrives; until then DoWrite discards frames.
        /// </summary>
        volatile bool KeyFrameWritten = false;

        /// <summary>
        /// SegmentSize is the running byte count written into the segment's size field;
        /// SegmentSizeOffset is the file position of that field.
        /// </summary>
        int SegmentSize;
        int SegmentSizeOffset;

        Cluster CurrentCluster;
        List<SimpleBlock> CurrentClusterBlocks;

        bool _IsVp8;
        bool _IsVp9;
        bool _IsH264;
        bool _IsH265;
        VideoFormat _InputFormat;

        public VideoRecorder(string path, VideoFormat inputFormat)
            : base(path)
        {
            // Exactly one codec flag is set, and an unsupported format throws, so later branches
            // on these flags always find one that is true.
            if (inputFormat.IsVp8)
            {
                _IsVp8 = true;
            }
            else if (inputFormat.IsVp9)
            {
                _IsVp9 = true;
            }
            else if (inputFormat.IsH264)
            {
                _IsH264 = true;
            }
            else if (inputFormat.IsH265)
            {
                _IsH265 = true;
            }
            else
            {
                throw new Exception("Matroska video recorder does not currently support the '" + inputFormat.Name + "' codec.");
            }
            _InputFormat = inputFormat;
        }

        protected override bool DoWrite(VideoBuffer buffer, long presentationTimestamp)
        {
            var encodedFrame = buffer.DataBuffer;

            // Frames before the first key frame are rejected with false, so the file begins with a
            // frame that decodes on its own; after that, no frame is checked here.
            if (!KeyFrameWritten)
            {
                if (_IsVp8)
                {
                    if (VALMEBEX.BelneLio.Vp8.Utility.IsKeyFrame(encodedFrame))
                    {
                        KeyFrameWritten = true;
                    }
                    else
                    {
                        return false;
                    }
                }
                else if (_IsVp9)
                {
                    if (VALMEBEX.BelneLio.Vp9.Utility.IsKeyFrame(encodedFrame))
                    {
                        KeyFrameWritten = true;
                    }
                    else
                    {
                        return false;
                    }
                }
                else if (_IsH264)
                {
                    if (VALMEBEX.BelneLio.H264.Utility.IsKeyFrame(encodedFrame))
                    {
                        KeyFrameWritten = true;
                    }
                    else
                    {
                        return false;
                    }
                }
                else if (_IsH265)
                {
                    if (VALMEBEX.BelneLio.H265.Utility.IsKeyFrame(encodedFrame))
                    {
                        KeyFrameWritten = true;
                    }
                    else
                    {
                        return false;
                    }
                }
            }

            WriteFrame(encodedFrame, presentationTimestamp);

            FrameCount++;

            return true;
        }

        protected override void DoWriteHeader()
        {
            var ebml = new Ebml()
            {
                WriteDefaultValues = true,
                DocTypeVersion = 4,
                DocTypeReadVersion = 2
            };

            var ebmlBytes = ebml.GetBytes();
            FileStream.Write(ebmlBytes, 0, ebmlBytes.Length);

            var codecId = "";
            if (_IsVp8)
            {
                codecId = TrackEntry.Vp8CodecId;
            }
            else if (_IsVp9)
            {
                codecId = TrackEntry.Vp9CodecId;
            }
            else if (_IsH264)
            {
                codecId = TrackEntry.H264CodecId;
            }
            else if (_IsH265)
            {
                codecId = TrackEntry.H265CodecId;
            }

            var videoTrackEntry = new TrackEntry()
            {
                TrackNumber = 1,
                TrackType = TrackType.Video,
                CodecId = codecId,
                FlagLacing = false
            };
            var track = new Track
            {
                TrackEntries = new[] { videoTrackEntry }
            };

            // SizeLength 8 gives the segment a fixed 8-byte size field, which UpdateSegmentSize
            // can overwrite in place as the file grows.
            var segment = new Segment()
            {
                SizeLength = 8,

                SegmentInfo = new SegmentInfo(),
                Tracks = new Track[] { track }
            };
            var segmentBytes = segment.GetBytes();
            FileStream.Write(segmentBytes, 0, segmentBytes.Length);
            SegmentSize = segment.Size;
            // The size field comes directly after the EBML header bytes and the segment ID bytes.
            SegmentSizeOffset = ebmlBytes.Length + segment.Id.Length;

            CurrentCluster = new Cluster()
            {
                Timecode = 0
            };
            CurrentClusterBlocks = new List<SimpleBlock>();
        }

        protected override void DoUpdateHeader()
        {
            // Writes out any pending blocks first, so the size recorded next covers them.
            FlushCluster();
            UpdateSegmentSize();
        }

        void FlushCluster()
        {
            // An empty cluster is never written; with no pending blocks, nothing changes.
            if (CurrentClusterBlocks.Count > 0)
            {
                CurrentCluster.SimpleBlocks = CurrentClusterBlocks.ToArray();
                CurrentClusterBlocks.Clear();
                var clusterBytes = CurrentCluster.GetBytes();
                File.Write(clusterBytes, 0, clusterBytes.Length);
                SegmentSize += clusterBytes.Length;
                UpdateSegmentSize();
            }
        }

        void WriteFrame(
            DataBuffer encodedFrame,
            long presentationTimestamp)
        {
            // Converts the timestamp from clock-rate units to milliseconds: 180000 at a 90000
            // clock rate gives 180000 * 1000 / 90000 = 2000.
            var relativeTimestamp = presentationTimestamp * 1000 / _InputFormat.ClockRate;
            // A frame more than ClusterInterval after the cluster start flushes the cluster and
            // opens a new one at this frame's time. With the cluster at 0, a frame at 30000 still
            // joins it with block timecode 30000, while a frame at 30001 starts a cluster at 30001
            // and gets block timecode 0.
            if (relativeTimestamp - CurrentCluster.Timecode > ClusterInterval)
            {
                FlushCluster();
                CurrentCluster = new Cluster()
                {
                    Timecode = relativeTimestamp
                };
            }

            byte flags = 0x00;
            // Key frame status is checked for every frame, so each key frame block carries the
            // Keyframe flag and all other blocks keep zero flags.
            if ((_IsVp8 && VALMEBEX.BelneLio.Vp8.Utility.IsKeyFrame(encodedFrame)) ||
                (_IsH264 && VALMEBEX.BelneLio.H264.Utility.IsKeyFrame(encodedFrame)) ||
                (_IsVp9 && VALMEBEX.BelneLio.Vp9.Utility.IsKeyFrame(encodedFrame)) ||
                (_IsH265 && VALMEBEX.BelneLio.H265.Utility.IsKeyFrame(encodedFrame)))
            {
                flags = SimpleBlockFlags.Keyframe;
            }

            // Block timecodes are relative to the current cluster, and every block goes to track
            // 1, the only track in the header.
            CurrentClusterBlocks.Add(new SimpleBlock()
            {
                Flags = flags,
                Timecode = (int)(relativeTimestamp - CurrentCluster.Timecode),
                TrackNumber = 1,
                Data = encodedFrame.ToArray()
            });
        }

        void UpdateSegmentSize()
        {
            // Always encoded in 8 bytes, to fit exactly the field reserved by SizeLength 8.
            var newSegmentSizeBytes = Element.SerializeVariableInteger(SegmentSize, 8);
            File.WriteTo(SegmentSizeOffset, newSegmentSizeBytes, 0, newSegmentSizeBytes.Length);
        }
    }
}
