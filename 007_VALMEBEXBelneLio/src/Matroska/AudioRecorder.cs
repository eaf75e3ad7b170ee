/*
 * Writes audio into a Matroska file. DoWriteHeader emits the EBML header and a Segment holding one
 * audio track whose codec data is built from the input format. DoWrite then passes each frame with
 * a positive estimated length to WriteFrame, which collects blocks into a cluster held in memory.
 * A cluster is written when a frame lands more than 30 seconds after the cluster's start, or when
 * DoUpdateHeader runs. After each write the segment's eight-byte size field is patched in place.
 * DoWriteHeader must run before any frame, since it creates the first cluster and its block list.
 */
using System;
using System.IO;
using System.Text;

namespace VALMEBEX.BelneLio.Matroska
{
    public class AudioRecorder : VALMEBEX.BelneLio.AudioRecorder
    {
        /// <summary>
        /// Accepts only Opus, PCMU, PCMA, G.722, L16 and AAC. The first matching check sets exactly
        /// one codec flag and any other format throws, so later methods can rely on exactly one
        /// flag being true.
        /// </summary>
        public AudioRecorder(string path, AudioFormat inputFormat)
            : base(path)
        {
            _InputFormat = inputFormat;

            if (inputFormat.IsOpus)
            {
                _IsOpus = true;
            }
            else if (inputFormat.IsPcmu)
            {
                _IsPcmu = true;
            }
            else if (inputFormat.IsPcma)
            {
                _IsPcma = true;
            }
            else if (inputFormat.IsG722)
            {
                _IsG722 = true;
            }
            else if (inputFormat.IsL16)
            {
                _IsL16 = true;
            }
            else if (inputFormat.IsAac)
            {
                _IsAac = true;
            }
            else
            {
                throw new Exception("Matroska audio recorder does not support the '" + inputFormat.Name + "' codec.");
            }
        }

        private readonly bool _IsPcmu;
        private readonly bool _IsPcma;
        private readonly bool _IsOpus;
        private readonly bool _IsG722;
        private readonly bool _IsL16;
        private readonly bool _IsAac;

        /// <summary>
        /// Longest span in milliseconds allowed between a cluster's timecode and a block in it.
        /// This keeps each block's relative timecode, which Block writes in two bytes, at or below
        /// 30000.
        /// </summary>
        private int ClusterInterval = 30000; // milliseconds
        /// <summary>
        /// SegmentSize counts the segment content bytes written so far. SegmentSizeOffset is the
        /// file position of the segment's size field, which UpdateSegmentSize overwrites.
        /// </summary>
        private int SegmentSize;
        private int SegmentSizeOffset;
        /// <summary>
        /// The cluster being filled and its pending blocks. Both are created in DoWriteHeader, and
        /// FlushCluster empties the list.
        /// </summary>
        private Cluster CurrentCluster;
        private System.Collections.Generic.List<SimpleBlock> CurrentClusterBlocks;

        /// <summary>
        /// Frame duration in milliseconds for each of the 32 Opus TOC configuration values, indexed
        /// by the top five bits of a packet's first byte.
        /// </summary>
        private double[] OpusFrameSizes = new double[]
        {
            10, 20, 40, 60,
            10, 20, 40, 60,
            10, 20, 40, 60,
            10, 20,
            10, 20,
            2.5, 5, 10, 20,
            2.5, 5, 10, 20,
            2.5, 5, 10, 20,
            2.5, 5, 10, 20
        };

        /// <summary>
        /// Maps a clock rate to the four-bit AAC sampling frequency index written into the codec
        /// private data.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<int, int> AacSampleRateIndices = new System.Collections.Generic.Dictionary<int, int> {
            { 96000, 0 },
            { 88200, 1 },
            { 64000, 2 },
            { 48000, 3 },
            { 44100, 4 },
            { 32000, 5 },
            { 24000, 6 },
            { 22050, 7 },
            { 16000, 8 },
            { 12000, 9 },
            { 11025, 10 },
            { 8000, 11 },
            { 7350, 12 }
        };

        private AudioFormat _InputFormat;

        /// <summary>
        /// Estimates the frame's sample count only to decide whether to keep it. A positive count
        /// writes the frame and returns true; zero drops it and returns false. The estimate is not
        /// stored, and timing comes only from presentationTimestamp.
        /// </summary>
        protected override bool DoWrite(AudioBuffer buffer, long presentationTimestamp)
        {
            var dataBuffer = buffer.DataBuffer;
            int sampleDuration = 0;
            if (_IsOpus)
            {
                if (dataBuffer.Length > 0)
                {
                    // Example: a first byte of 0x78 gives configuration 15 (20 ms) and frame count
                    // code 0, so one frame. At a 48000 clock rate the duration is 48000 * 20 * 1 /
                    // 1000 = 960.
                    int tocFirstByte = dataBuffer.Read8(0);
                    int tocConfiguration = (tocFirstByte & 0xF8) >> 3; // 1111 1000b
                    int tocFrameCountCode = tocFirstByte & 0x03; // 0000 0011b
                    double frameSize = OpusFrameSizes[tocConfiguration]; // milliseconds
                    int frameCount = 0;
                    if (tocFrameCountCode == 0)
                    {
                        frameCount = 1;
                    }
                    else if (tocFrameCountCode == 1)
                    {
                        frameCount = 2;
                    }
                    else if (tocFrameCountCode == 2)
                    {
                        frameCount = 2;
                    }
                    else if (tocFrameCountCode == 3)
                    {
                        // Code 3 takes the count from the low six bits of the second byte. A
                        // one-byte packet leaves the count at 0, so the frame is dropped.
                        if (dataBuffer.Length > 1)
                        {
                            int tocSecondByte = dataBuffer.Read8(1);
                            frameCount = tocSecondByte & 0x3F; // 0011 1111b
                        }
                    }
                    sampleDuration = (int)(_InputFormat.ClockRate * frameSize * frameCount / 1000);
                }
            }
            else if (_IsG722)
            {
                // Two samples per byte: 160 bytes of mono audio gives 160 * 4 / 2 = 320.
                sampleDuration = dataBuffer.Length * 4 / (_InputFormat.ChannelCount * 2);
            }
            else if (_IsL16)
            {
                // Two bytes per sample per channel. Integer division turns a buffer shorter than
                // one sample for every channel into 0, and that frame is dropped.
                sampleDuration = dataBuffer.Length / (_InputFormat.ChannelCount * 2);
            }
            else if (_IsAac)
            {
                sampleDuration = dataBuffer.Length / (_InputFormat.ChannelCount * 2);
            }
            else
            {
                // The remaining codecs, PCMU and PCMA, use one byte per sample, so 160 bytes of
                // mono audio gives 160 * 2 / 2 = 160.
                sampleDuration = dataBuffer.Length * 2 / (_InputFormat.ChannelCount * 2);
            }
            if (sampleDuration > 0)
            {
                WriteFrame(buffer.DataBuffer, presentationTimestamp);
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Writes the file's opening bytes in order: the EBML header, then the Segment with segment
        /// info and the single track. The segment's size field gets eight bytes so that later
        /// growth can be rewritten at the same offset without moving data.
        /// </summary>
        protected override void DoWriteHeader()
        {
            // With WriteDefaultValues set, the header includes fields even when they hold their
            // default values, as the Audio writer does with the same flag.
            Ebml ebml = new Ebml()
            {
                WriteDefaultValues = true,
                DocTypeVersion = 4,
                DocTypeReadVersion = 2
            };

            var ebmlBytes = ebml.GetBytes();
            FileStream.Write(ebmlBytes, 0, ebmlBytes.Length);

            string codecId = "";
            Audio audio = null;
            DataBufferStream codecPrivate = null;
            if (_IsOpus)
            {
                codecId = TrackEntry.OpusCodecId;
                // The OpusHead uses pre-skip 0, output gain 0 and mapping family 0, so no mapping
                // table follows the 19 bytes. The clock rate is written as the input sample rate.
                codecPrivate = new DataBufferStream(19, true);

                // for the 19-byte OpusHead, see https://www.matroska.org/technical/specs/codecid/index.html#opus

                // For the Opus header, see  https://wiki.xiph.org/OggOpus#ID_Header
                // ID Header Packet
                // Defines channel count, pre-skip, original input sample rate, channel mapping, etc.
                // -- Byte Offset --
                // 0 Magic Signature: 8 bytes, always "OpusHead"
                // 8 Version number: 1 byte, always '1'
                // 9 Channel count: 1 byte, non-zero
                // 10 Pre-skip: 2 bytes, little-endian
                // 12 Input sample rate (Hz): 4 bytes, little-endian
                // 16 Output gain (Q7.8 in dB): 2 bytes, little-endian
                // 18 Channel mapping family: 1 byte
                // ... Channel mapping table, as defined in the channel mapping family

                // OpusHead
                codecPrivate.WriteBytes(Encoding.UTF8.GetBytes("OpusHead")); // 0-7
                // Version
                codecPrivate.Write8(1); // 8
                // Channel Count
                codecPrivate.Write8(_InputFormat.ChannelCount); // 9
                // Pre-skip
                codecPrivate.Write16(0); // 10-11
                // Input Sample Rate
                codecPrivate.Write32(_InputFormat.ClockRate); // 12-15
                // Output Gain
                codecPrivate.Write16(0); // 16-17
                // Channel Mapping Family
                codecPrivate.Write8(0); // 18
            }
            else if (_IsAac)
            {
                codecId = TrackEntry.AacCodecId;
                // AudioSpecificConfig bits: object type 2 in the first five bits, then the
                // four-bit sample rate index, then the four-bit channel configuration. For
                // example, 44100 gives index 4, and an unlisted rate such as 45000 falls back to
                // the 48000 index, 3.
                codecPrivate = new DataBufferStream(5, false);
                codecPrivate.Buffer.Write5(2, 0, 0);
                codecPrivate.Buffer.Write4(AacSampleRateIndices.ContainsKey(_InputFormat.ClockRate) ? AacSampleRateIndices[_InputFormat.ClockRate] : AacSampleRateIndices[48000], 0, 5);
                // Eight channels are written as configuration 7; other counts are written
                // unchanged, so 2 stays 2.
                codecPrivate.Buffer.Write4(_InputFormat.ChannelCount - (_InputFormat.ChannelCount == 8 ? 1 : 0), 0, 9);
                // Our ISO variant sets "Frame Length Flag" (bit 14), "Depends on
                // Core Coder" (bit 15), and "Extention Flag" (bit 16) to false
                codecPrivate.Buffer.Write1(false, 0, 13);
                codecPrivate.Buffer.Write1(false, 0, 14);
                codecPrivate.Buffer.Write1(false, 0, 15);
                // Write the AAC ELD GA Specific in a "Spanned" form also
                codecPrivate.Buffer.Write11(0x2b7, 2, 0);
                codecPrivate.Buffer.Write5(5, 2, 11);
                codecPrivate.Buffer.Write1(false, 4, 0);
                codecPrivate.Buffer.Write7(0, 4, 1);
            }
            else if (_IsPcmu || _IsPcma || _IsG722 || _IsL16)
            {
                // All four PCM-family codecs share one codec ID. The 18-byte private header's
                // format tag selects the codec, and an Audio element carries the channel count and
                // rate for the track.
                codecId = TrackEntry.PcmCodecId;
                audio = new Audio();
                codecPrivate = new DataBufferStream(18, true);

                // for header byte details, see https://www.matroska.org/technical/specs/codecid/index.html#PCM

                // Format Tag
                if (_IsPcmu)
                {
                    codecPrivate.Write16(TrackEntry.PcmuFormatTag); // 0-1
                }
                else if (_IsPcma)
                {
                    codecPrivate.Write16(TrackEntry.PcmaFormatTag); // 0-1
                }
                else if (_IsG722)
                {
                    codecPrivate.Write16(TrackEntry.G722FormatTag); // 0-1
                }
                else if (_IsL16)
                {
                    codecPrivate.Write16(TrackEntry.L16FormatTag); // 0-1
                }
                else
                {
                    throw new Exception("Unrecognized codec.");
                }

                // Channels
                audio.Channels = _InputFormat.ChannelCount;
                codecPrivate.Write16(_InputFormat.ChannelCount); // 2-3

                // SamplesPerSec
                audio.SamplingFrequency = _InputFormat.ClockRate;
                codecPrivate.Write32(_InputFormat.ClockRate); // 4-7

                // AvgBytesPerSec
                codecPrivate.Write32(0); // 8-11

                // BlockAlign
                codecPrivate.Write16(0); // 12-13

                // BitsPerSample
                if (_IsPcmu || _IsPcma)
                {
                    // Bits per sample are 8 for PCMU and PCMA, 4 for G.722 and 16 for L16,
                    // matching the bytes-per-sample figures DoWrite uses.
                    codecPrivate.Write16(8); // 14-15
                }
                else if (_IsG722)
                {
                    codecPrivate.Write16(4); // 14-15
                }
                else if (_IsL16)
                {
                    codecPrivate.Write16(16); // 14-15
                }
                else
                {
                    throw new Exception("Unrecognized codec.");
                }

                // Extra Size
                codecPrivate.Write16(0); // 16-17
            }
            // Track number 1 matches the number WriteFrame puts on every block. For Opus and AAC,
            // audio is still null here.
            var trackEntry = new TrackEntry
            {
                TrackNumber = 1,
                TrackType = TrackType.Audio,
                CodecId = codecId,
                FlagLacing = false,
                Audio = audio,
                CodecPrivate = codecPrivate.Buffer.ToArray()
            };
            var tracks = new Track
            {
                TrackEntries = new TrackEntry[] { trackEntry }
            };
            var segment = new Segment
            {
                SizeLength = 8,
                SegmentInfo = new SegmentInfo(),
                Tracks = new Track[] { tracks }
            };
            var segmentBytes = segment.GetBytes();
            FileStream.Write(segmentBytes, 0, segmentBytes.Length);

            // Starts the running size at the segment content already written. It also records
            // where the size field sits: right after the EBML header and the segment ID.
            SegmentSize = segment.Size;
            SegmentSizeOffset = ebmlBytes.Length + segment.Id.Length;

            // The first cluster starts at timecode 0. If the first frame arrives more than 30
            // seconds in, this cluster is replaced before any block is added.
            CurrentCluster = new Cluster()
            {
                Timecode = 0
            };
            CurrentClusterBlocks = new System.Collections.Generic.List<SimpleBlock>();
        }

        /// <summary>
        /// Writes any pending blocks, then rewrites the segment size even if nothing was pending.
        /// </summary>
        protected override void DoUpdateHeader()
        {
            FlushCluster();
            UpdateSegmentSize();
        }

        /// <summary>
        /// Does nothing when no blocks are pending, so an empty cluster is never written. Otherwise
        /// it serializes the cluster with its blocks and appends it to the file. It then adds the
        /// cluster's length to SegmentSize and rewrites the size field, so the file's sizes match
        /// its contents after every cluster.
        /// </summary>
        private void FlushCluster()
        {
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

        private void WriteFrame(DataBuffer encodedFrame, long presentationTimestamp)
        {
            // convert to milliseconds
            var timestamp = presentationTimestamp * 1000 / _InputFormat.ClockRate;
            // Example: a presentationTimestamp of 1,488,000 at 48000 Hz is 31000 ms. Measured from
            // a cluster at 0 that exceeds 30000, so pending blocks are flushed and a new cluster
            // starts at 31000.
            if (timestamp - CurrentCluster.Timecode > ClusterInterval)
            {
                FlushCluster();
                CurrentCluster = new Cluster()
                {
                    Timecode = timestamp
                };
            }
            // Block timecodes are relative to their cluster, so a frame at 31020 ms in the cluster
            // starting at 31000 gets 20.
            var block = new SimpleBlock
            {
                Timecode = (int)(timestamp - CurrentCluster.Timecode),
                TrackNumber = 1,
                Data = encodedFrame.ToArray()
            };
            CurrentClusterBlocks.Add(block);
        }

        /// <summary>
        /// Encodes SegmentSize as an eight-byte variable integer, matching the SizeLength given in
        /// DoWriteHeader, and overwrites the field at SegmentSizeOffset.
        /// </summary>
        private void UpdateSegmentSize()
        {
            var size = Element.SerializeVariableInteger(SegmentSize, 8);
            File.WriteTo(SegmentSizeOffset, size, 0, size.Length);
        }
    }
}
