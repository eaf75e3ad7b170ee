/*
 * Writes Opus, PCM, PCMU or PCMA audio into an Ogg file as a sequence of pages. The constructor
 * fixes one codec flag from the input format and rejects any other codec. DoWriteHeader emits two
 * header pages for that codec. DoWrite wraps each audio buffer in one page and advances a running
 * granule position. Every page, header or audio, passes through WritePage, which stamps the shared
 * sequence counter and serial number before writing to the base recorder's file stream.
 */
using System;

namespace VALMEBEX.BelneLio.Ogg
{
    /// <summary>
    /// The Ogg audio recorder.
    /// </summary>
    public class AudioRecorder : VALMEBEX.BelneLio.AudioRecorder
    {
        private AudioFormat _InputFormat;
        /// <summary>
        /// Post-incremented by WritePage for every page, so header and audio pages share one
        /// numbering that starts at 0.
        /// </summary>
        private int SequenceNumber = 0;
        /// <summary>
        /// Running total across all audio pages. For Opus it counts 48 kHz samples; for the other
        /// codecs it counts samples per channel at the input rate.
        /// </summary>
        private int AbsoluteGranulePosition = 0;
        private int StreamSerialNumber = 0;

        /// <summary>
        /// The constructor sets exactly one of these flags; the others stay false. The flag selects
        /// both the header layout and the granule arithmetic.
        /// </summary>
        private bool _IsOpus;
        private bool _IsPcmu;
        private bool _IsPcma;
        private bool _IsPcm;

        /// <summary>
        /// The vendor value to save Ogg.
        /// </summary>
        public string Vendor
        {
            get { return _Vendor; }
            set { _Vendor = value; }
        }

        /// <summary>
        /// The title of the Ogg recording.
        /// </summary>
        public string Title
        {
            get { return _Title; }
            set { _Title = value; }
        }

        /// <summary>
        /// The artist of the Ogg recording.
        /// </summary>
        public string Artist
        {
            get { return _Artist; }
            set { _Artist = value; }
        }

        // The following array of frame durations corresponds to possible 32 values of the 5-bit TOC field (e.g., 0x0 - 0x1F hex)
        // covering frame durations of 10, 20, 40, and 60 msec (SILK-only), 10 and 20 msec (Hybrid), and 2.5, 5, 10, and 20 msec (CELT-only).
        private double[] OpusFrameSizes = new double[] { 10, 20, 40, 60, 10, 20, 40, 60, 10, 20, 40, 60, 10, 20, 10, 20, 2.5, 5, 10, 20, 2.5, 5, 10, 20, 2.5, 5, 10, 20, 2.5, 5, 10, 20 };


        /// <summary>
        /// Vendor goes into both header variants, while Title and Artist appear only in the Opus
        /// comment header.
        /// </summary>
        private string _Vendor = "Example Vendor";
        private string _Title = "IceLink WebRTC Audio Stream";
        private string _Artist = "Example Vendor";

        /// <summary>
        /// Creates a new instance of an Opus recorder.
        /// </summary>
        /// <param name="path">The local file path to record to.</param>
        /// <param name="inputFormat">The input format.</param>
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
            else if (inputFormat.IsPcm)
            {
                _IsPcm = true;
            }
            else
            {
                // Flags are tested in order Opus, PCMU, PCMA, PCM, so a format matching none of
                // them fails here, before any file output.
                throw new Exception(string.Format("Ogg audio recorder does not support the '{0}' codec.", inputFormat.Name));
            }
            StreamSerialNumber = 1;
        }

        /// <summary>
        /// Writes the specified buffer to the audio recorder.
        /// </summary>
        /// <param name="buffer">The audio buffer.</param>
        /// <param name="presentationTimestamp">The presentation timestamp (not used for audio samples).</param>
        /// <returns></returns>
        protected override bool DoWrite(AudioBuffer buffer, long presentationTimestamp)
        {
            var payload = buffer.DataBuffer;

            if (_IsOpus)
            {
                int tableOfContents = payload.Read8(0);
                // The top five bits of the Opus table-of-contents byte give a configuration index
                // from 0 to 31, which selects a frame duration from OpusFrameSizes.
                int opusFrameConfiguration = (tableOfContents & 0xF8) >> 3;
                // The low two bits give the frame-count code.
                int numOpusFramesPerPacket = (tableOfContents & 0x03);
                double opusFrameDurationMsec = OpusFrameSizes[opusFrameConfiguration];

                int numAudioFramesPerOpusFrame = 0;
                // Code 0 means one frame, and codes 1 and 2 mean two frames. Code 3 takes the
                // count from the low six bits of the second byte. If a code 3 packet has only one
                // byte, the count stays 0 and the granule does not advance.
                if (numOpusFramesPerPacket == 0)
                {
                    numAudioFramesPerOpusFrame = 1;
                }
                else if (numOpusFramesPerPacket == 1)
                {
                    numAudioFramesPerOpusFrame = 2;
                }
                else if (numOpusFramesPerPacket == 2)
                {
                    numAudioFramesPerOpusFrame = 2;
                }
                else if (numOpusFramesPerPacket == 3 && payload.Length > 1)
                {
                    numAudioFramesPerOpusFrame = (payload.Read8(1)) & 0x3F;
                }

                // Samples at the input rate are truncated to int and then rescaled to 48 kHz. At
                // ClockRate 48000, config 1 (20 ms) and code 0, this gives 48000*20*1/1000 = 960,
                // and 960*48000/48000 = 960. Config 16 (2.5 ms) with code 1 gives 240.
                int compressedSparsingFactor = (int)(((_InputFormat.ClockRate * opusFrameDurationMsec) * (numAudioFramesPerOpusFrame)) / 1000) * 48000 / _InputFormat.ClockRate;
                AbsoluteGranulePosition += compressedSparsingFactor;

            }
            else if (_IsPcm)
            {
                //PCM length parser
                int numSamples = payload.Length / (_InputFormat.ChannelCount * 2); // 2 bytes per sample per channel
                // For example, 1920 bytes of stereo audio gives 1920/4 = 480 samples.
                AbsoluteGranulePosition += numSamples;
            }
            else
            {
                //PCMU and PCMA length parser
                int numSamples = (payload.Length * 2) / (_InputFormat.ChannelCount * 2); // 2 bytes per sample per channel
                // This reduces to one byte per sample per channel, so 160 bytes of mono audio
                // gives 160 samples.
                AbsoluteGranulePosition += numSamples;
            }

            // The page carries the granule position after this buffer is counted. Page.GetBytes
            // throws for payloads of 65025 bytes or more, because they need over 255 segments.
            var page = new Page
            {
                Payload = payload.ToArray(),
                AbsoluteGranulePosition = AbsoluteGranulePosition
            };
            WritePage(page);

            return true;
        }

        private void WriteStreamHeaderOpus()
        {
            // The 19 bytes are the 8-byte magic plus 1+1+2+4+2+1 bytes of fields.
            var outBuf = new DataBufferStream(19, true);
            outBuf.WriteBytes(System.Text.Encoding.UTF8.GetBytes("OpusHead"));
            outBuf.Write8(1); // Version (always 1)
            outBuf.Write8((byte)(_InputFormat.ChannelCount)); // Channel count
            outBuf.Write16(0); // Pre-skip
            outBuf.Write32(_InputFormat.ClockRate); // Sample rate
            outBuf.Write16(0); // Output gain
            outBuf.Write8(0); // Channel mapping family
            // The identification header is the only page marked BeginningOfStream.
            WritePage(new Page
            {
                AbsoluteGranulePosition = 0,
                BeginningOfStream = true,
                Payload = outBuf.Buffer.ToArray()
            });

            // Optional Ogg Comment Header
            var vendorBytes = System.Text.Encoding.UTF8.GetBytes(Vendor);
            var userCommentStrings = new[] { ($"title=" + Title), ($"artist=" + Artist) };

            // The base of 16 bytes is the 8-byte magic plus the 4-byte vendor length and the
            // 4-byte comment count. Each comment then adds a 4-byte length prefix plus its UTF-8
            // bytes. With the default strings, this gives 30 + 37 + 25 = 92.
            var bufferSize = 16 + vendorBytes.Length;

            foreach (var userCommentString in userCommentStrings)
            {
                bufferSize += 4 + System.Text.Encoding.UTF8.GetByteCount(userCommentString);
            }

            outBuf = new DataBufferStream(bufferSize, true);

            //Comment header
            outBuf.WriteBytes(System.Text.Encoding.UTF8.GetBytes("OpusTags"));
            outBuf.Write32((uint)vendorBytes.Length);
            outBuf.WriteBytes(vendorBytes);
            outBuf.Write32((uint)userCommentStrings.Length);
            foreach (var userCommentString in userCommentStrings)
            {
                var userCommentBytes = System.Text.Encoding.UTF8.GetBytes(userCommentString);
                outBuf.Write32((uint)userCommentBytes.Length);
                outBuf.WriteBytes(userCommentBytes);
            }

            // The comment header goes on its own page with granule position 0 and no flags.
            WritePage(new Page
            {
                AbsoluteGranulePosition = 0,
                Payload = outBuf.Buffer.ToArray()
            });
        }

        private void WriteStreamHeaderPcm(long pcmFormat)
        {
            // The 28 bytes are 8+2+2+4+4+1+1+2+4 bytes of fields. The format code comes from
            // DoWriteHeader.
            var outBuf = new DataBufferStream(28, false);
            outBuf.WriteBytes(System.Text.Encoding.UTF8.GetBytes("PCM     "));
            outBuf.Write16(0);
            outBuf.Write16(0);
            outBuf.Write32(pcmFormat); // pcm type
            outBuf.Write32((uint)(_InputFormat.ClockRate));
            outBuf.Write8(0);
            outBuf.Write8((byte)(_InputFormat.ChannelCount));
            outBuf.Write16(0);
            outBuf.Write32(0); // opt chunk size

            WritePage(new Page
            {
                AbsoluteGranulePosition = 0,
                BeginningOfStream = true,
                Payload = outBuf.Buffer.ToArray()
            });


            // Optional Ogg Comment Header
            var vendorBytes = System.Text.Encoding.UTF8.GetBytes(Vendor);

            // The 8 bytes are a 4-byte vendor length and a 4-byte zero count, with no magic and no
            // comments.
            outBuf = new DataBufferStream(8 + vendorBytes.Length, false);

            //Comment header
            outBuf.Write32((uint)(vendorBytes.Length));
            outBuf.WriteBytes(vendorBytes);
            outBuf.Write32(0); // opt01-32

            WritePage(new Page
            {
                AbsoluteGranulePosition = 0,
                Payload = outBuf.Buffer.ToArray()
            });
        }

        private void WritePage(Page page)
        {
            // Post-increment means the first page written gets sequence number 0.
            page.SequenceNumber = SequenceNumber++;
            page.StreamSerialNumber = StreamSerialNumber;

            // When File is null the page is dropped, but its sequence number has already been
            // consumed.
            if (File != null)
            {
                FileStream.Write(page.GetBytes());
            }
        }

        /// <summary>
        /// Derived implementations should write the file header.
        /// </summary>
        protected override void DoWriteHeader()
        {
            // The PCM format code depends on codec and byte order: 2 or 3 for PCM little- or
            // big-endian, 16 for PCMU and 17 for PCMA.
            if (_IsOpus)
            {
                WriteStreamHeaderOpus();
            }
            else if (_IsPcm)
            {
                if (_InputFormat.LittleEndian)
                {
                    WriteStreamHeaderPcm(2);
                }
                else
                {
                    WriteStreamHeaderPcm(3);
                }
            }
            else if (_IsPcmu)
            {
                WriteStreamHeaderPcm(16);
            }
            else if (_IsPcma)
            {
                WriteStreamHeaderPcm(17);
            }
        }

        /// <summary>
        /// Derived implementations should update the file header.
        /// </summary>
        protected override void DoUpdateHeader()
        {
        }
    }
}
