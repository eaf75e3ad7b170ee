/*
 * Models the Matroska Audio settings element. The parsing constructor fills sampling frequency,
 * output sampling frequency, channel count and bit depth from child elements, and GetInnerBytes
 * writes them back out. New objects start at 8000 Hz and one channel. The writer omits a value
 * equal to its default unless WriteDefaultValues is set, and bit depth is written only when it has
 * been set.
 */
namespace VALMEBEX.BelneLio.Matroska
{
    public class Audio : Element
    {
        public static byte[] EbmlId
        {
            get
            {
                return new byte[] { 0xE1 };
            }
        }

        public override byte[] Id
        {
            get
            {
                return EbmlId;
            }
        }

        private static byte[] SamplingFrequencyId = new byte[] { 0xB5 };
        public float SamplingFrequency
        {
            get;
            set;
        }

        private static byte[] OutputSamplingFrequencyId = new byte[] { 0x78, 0xB5 };
        public float? OutputSamplingFrequency
        {
            get;
            set;
        }

        private static byte[] ChannelsId = new byte[] { 0x9F };
        public long Channels
        {
            get;
            set;
        }

        private static byte[] BitDepthId = new byte[] { 0x62, 0x64 };
        public long? BitDepth
        {
            get;
            set;
        }

        public static float DefaultSamplingFrequency
        {
            get
            {
                return 8000;
            }
        }

        public static long DefaultChannels
        {
            get
            {
                return 1;
            }
        }

        public Audio()
            : base()
        {
            SamplingFrequency = DefaultSamplingFrequency;
            Channels = DefaultChannels;
        }

        /// <summary>
        /// Reads child elements until the buffer is consumed, with each ReadId/ReadValue call
        /// moving index past what it read. Unknown IDs are logged, while CRC-32 and Void children
        /// are passed over silently. Fields absent from the bytes keep the defaults assigned by
        /// this().
        /// </summary>
        public Audio(byte[] bytes)
            : this()
        {
            int index = 0;
            while (index < bytes.Length)
            {
                byte[] id = ReadId(bytes, index, out index);
                byte[] value = ReadValue(bytes, index, out index);

                if (Compare(id, SamplingFrequencyId))
                {
                    SamplingFrequency = ReadFloat(value);
                }
                else if (Compare(id, OutputSamplingFrequencyId))
                {
                    OutputSamplingFrequency = ReadFloat(value);
                }
                else if (Compare(id, ChannelsId))
                {
                    Channels = ReadUnsignedInteger(value);
                }
                else if (Compare(id, BitDepthId))
                {
                    BitDepth = ReadUnsignedInteger(value);
                }
                else if (!Compare(id, EbmlCrc32.EbmlId) && !Compare(id, EbmlVoid.EbmlId))
                {
                    Log.Warn("Unrecognized ID in MatroskaAudio: " + BitAssistant.GetHexString(id));
                }
            }
        }

        protected override byte[] GetInnerBytes()
        {
            ByteOutputStream stream = new ByteOutputStream();

            if (WriteDefaultValues || SamplingFrequency != DefaultSamplingFrequency)
            {
                WriteFloat(SamplingFrequency, SamplingFrequencyId, stream);
            }

            // When defaults are forced and no output rate was set, the property is assigned the
            // sampling frequency, so it stays non-null on the object after this call. For example,
            // a 48000 Hz sampling frequency also writes 48000 here.
            if (WriteDefaultValues || OutputSamplingFrequency != null)
            {
                if (WriteDefaultValues)
                {
                    if (OutputSamplingFrequency == null)
                    {
                        OutputSamplingFrequency = SamplingFrequency;
                    }
                }
                WriteFloat(OutputSamplingFrequency.Value, OutputSamplingFrequencyId, stream);
            }

            if (WriteDefaultValues || Channels != DefaultChannels)
            {
                WriteUnsignedInteger(Channels, ChannelsId, stream);
            }

            // Bit depth has no default value, so it is written only when set, even when
            // WriteDefaultValues is true.
            if (BitDepth != null)
            {
                WriteUnsignedInteger((long)BitDepth, BitDepthId, stream);
            }

            return stream.ToArray();
        }
    }
}
