/*
 * Describes an audio format by its name, clock rate and channel count, on top of the generic media
 * format. It adds case-insensitive name checks for the known codec names, a byte-order flag, and a
 * channel count. Cloning, equivalence, compatibility and the JSON round trip all take the channel
 * count into account. ToJson writes a fixed set of eight keys, and FromJson reads the same keys
 * back onto an instance made by the protected constructor. FromFormatInfo rebuilds a format from a
 * FormatInfo, and AudioFormatCollection supplies the two factories its generic base asks for.
 */
using System;
using System.Collections.Generic;

namespace VALMEBEX.BelneLio
{
    public class AudioFormat : MediaFormat<AudioFormat>
    {
        public static string PcmName => "PCM";
        public static string PcmuName => "PCMU";
        public static string PcmaName => "PCMA";
        public static string G722Name => "G722";
        public static string OpusName => "opus";
        public static string L16Name => "L16";
        public static string AacName => "AAC";
        public static string DtmfName => "telephone-event";

        /// <summary>
        /// Only the PCM name counts as uncompressed here, so every other name, L16 included,
        /// reports true.
        /// </summary>
        public override bool IsCompressed
        {
            get
            {
                return !IsPcm;
            }
        }

        public bool IsPcm
        {
            get
            {
                // The match is ordinal and ignores case, so a name of "pcm" or "Pcm" also counts
                // as PCM; the other Is* checks below behave the same way.
                return Name.Equals(PcmName, StringComparison.OrdinalIgnoreCase);
            }
        }

        public bool IsPcmu
        {
            get
            {
                return Name.Equals(PcmuName, StringComparison.OrdinalIgnoreCase);
            }
        }

        public bool IsPcma
        {
            get
            {
                return Name.Equals(PcmaName, StringComparison.OrdinalIgnoreCase);
            }
        }

        public bool IsG722
        {
            get
            {
                return Name.Equals(G722Name, StringComparison.OrdinalIgnoreCase);
            }
        }

        public bool IsOpus
        {
            get
            {
                return Name.Equals(OpusName, StringComparison.OrdinalIgnoreCase);
            }
        }

        public bool IsL16
        {
            get
            {
                return Name.Equals(L16Name, StringComparison.OrdinalIgnoreCase);
            }
        }

        public bool IsAac
        {
            get
            {
                return Name.Equals(AacName, StringComparison.OrdinalIgnoreCase);
            }
        }

        public bool IsDtmf
        {
            get
            {
                return Name.Equals(DtmfName, StringComparison.OrdinalIgnoreCase);
            }
        }
        /// <summary>
        /// Clone and the JSON methods carry this flag along. IsEquivalent and IsCompatible in this
        /// class check only the channel count on top of the base checks, not this flag.
        /// </summary>
        public bool LittleEndian { get; set; }

        /// <summary>
        /// Mono yields null, so no parameter is produced. Any other count is returned as text: 2
        /// gives "2", and 0 gives "0".
        /// </summary>
        public override string Parameters
        {
            get
            {
                var ChannelCount = this.ChannelCount;
                if (ChannelCount == 1)
                {
                    return null;
                }
                return ChannelCount.ToString();
            }
        }

        public int ChannelCount { get; set; }

        /// <summary>
        /// Builds a new FormatInfo from this instance on every read, so later changes to the format
        /// are not reflected in an info already taken.
        /// </summary>
        public override FormatInfo Info
        {
            get
            {
                return new FormatInfo(this);
            }
        }

        /// <summary>
        /// Makes an empty instance whose fields are then filled in, as CreateInstance and FromJson
        /// do. ChannelCount stays 0 until it is set.
        /// </summary>
        protected AudioFormat()
        {
        }

        public AudioFormat(string name, AudioConfig config) : base(name, config.ClockRate)
        {
            ChannelCount = config.ChannelCount;
        }

        public AudioFormat(string name, int clockRate, int channelCount) : base(name, clockRate)
        {
            ChannelCount = channelCount;
        }

        /// <summary>
        /// Copies the two audio-only properties onto the clone produced by the generic base.
        /// </summary>
        public override AudioFormat Clone()
        {
            var clone = base.Clone();
            clone.ChannelCount = ChannelCount;
            clone.LittleEndian = LittleEndian;
            return clone;
        }

        /// <summary>
        /// Factory the generic base uses whenever it needs a blank AudioFormat of this type.
        /// </summary>
        protected override AudioFormat CreateInstance()
        {
            return new AudioFormat();
        }

        /// <summary>
        /// Returns a new config made from ClockRate and ChannelCount only; LittleEndian is not part
        /// of it.
        /// </summary>
        public AudioConfig Config
        {
            get{
                return new AudioConfig(ClockRate, ChannelCount);
            }
        }

        /// <summary>
        /// Adds a channel-count match to the base test. For example, opus at 48000 with 2 channels
        /// is not equivalent to opus at 48000 with 1 channel.
        /// </summary>
        public override bool IsEquivalent(AudioFormat format, bool ignoreIsPacketized)
        {
            return base.IsEquivalent(format, ignoreIsPacketized) && ChannelCount == format.ChannelCount;
        }

        public string ToJson()
        {
            return AudioFormat.ToJson(this);
        }

        /// <summary>
        /// The callback fills the key map that is passed in, and SerializeObject turns that map
        /// into the JSON text. The keys here must match the cases in FromJson for a round trip to
        /// work.
        /// </summary>
        public static string ToJson(AudioFormat audioFormat)
        {
            return JsonSerializer.SerializeObject(audioFormat, delegate (AudioFormat obj, Dictionary<string, string> jsonObject)
            {
                jsonObject["channelCount"] = JsonSerializer.SerializeInteger(audioFormat.ChannelCount);
                jsonObject["littleEndian"] = JsonSerializer.SerializeBoolean(audioFormat.LittleEndian);
                jsonObject["name"] = JsonSerializer.SerializeString(audioFormat.Name);
                jsonObject["clockRate"] = JsonSerializer.SerializeInteger(audioFormat.ClockRate);
                jsonObject["isPacketized"] = JsonSerializer.SerializeBoolean(audioFormat.IsPacketized);
                jsonObject["isEncrypted"] = JsonSerializer.SerializeBoolean(audioFormat.IsEncrypted);
                jsonObject["registeredPayloadType"] = JsonSerializer.SerializeInteger(audioFormat.RegisteredPayloadType);
                jsonObject["staticPayloadType"] = JsonSerializer.SerializeInteger(audioFormat.StaticPayloadType);
            });
        }

        /// <summary>
        /// Starts from a blank format made by the protected constructor and sets one property per
        /// recognised key. Keys the switch does not list are ignored. Keys that are absent leave
        /// the defaults in place, for example a ChannelCount of 0.
        /// </summary>
        public static AudioFormat FromJson(string audioFormatJson)
        {
            return JsonSerializer.DeserializeObject<AudioFormat>(audioFormatJson, 
                delegate ()
                {
                    return new AudioFormat();
                }, 
                delegate (AudioFormat audioFormat, string name, string valueJson)
                {
                    switch (name)
                    {
                        case "channelCount":
                            audioFormat.ChannelCount = JsonSerializer.DeserializeInteger(valueJson).Value;
                            return;
                        case "littleEndian":
                            audioFormat.LittleEndian = JsonSerializer.DeserializeBoolean(valueJson).Value;
                            return;
                        case "name":
                            audioFormat.Name = JsonSerializer.DeserializeString(valueJson);
                            return;
                        case "clockRate":
                            audioFormat.ClockRate = JsonSerializer.DeserializeInteger(valueJson).Value;
                            return;
                        case "isPacketized":
                            audioFormat.IsPacketized = JsonSerializer.DeserializeBoolean(valueJson).Value;
                            return;
                        case "isEncrypted":
                            audioFormat.IsEncrypted = JsonSerializer.DeserializeBoolean(valueJson).Value;
                            return;
                        case "registeredPayloadType":
                            audioFormat.RegisteredPayloadType = JsonSerializer.DeserializeInteger(valueJson).Value;
                            return;
                        case "staticPayloadType":
                            audioFormat.StaticPayloadType = JsonSerializer.DeserializeInteger(valueJson).Value;
                            return;
                    }
                });
        }

        /// <summary>
        /// A channel count of -1 marks an info that does not describe audio, so such an info is
        /// rejected. Only the name, clock rate and channel count are carried over; byte order and
        /// payload types keep their defaults.
        /// </summary>
        public static AudioFormat FromFormatInfo(FormatInfo info)
        {
            if (info.ChannelCount == -1)
            {
                throw new Exception("Not an audio format info.");
            }
            return new AudioFormat(info.Name, new AudioConfig(info.ClockRate, info.ChannelCount));
        }

        /// <summary>
        /// The channel-count check runs only after the base check has passed, and both must hold
        /// for the formats to be compatible.
        /// </summary>
        public override bool IsCompatible(AudioFormat format)
        {
            if (!base.IsCompatible(format))
            {
                return false;
            }

            if (this.ChannelCount != format.ChannelCount)
            {
                return false;
            }

            return true;
        }
    }

    /// <summary>
    /// Supplies the array conversion and the new-collection factory that the generic collection
    /// base calls.
    /// </summary>
    public class AudioFormatCollection : MediaFormatCollection<AudioFormat, AudioFormatCollection>
    {
        protected override AudioFormat[] ArrayFromList(List<AudioFormat> list)
        {
            return list.ToArray();
        }

        protected override AudioFormatCollection CreateCollection()
        {
            return new AudioFormatCollection();
        }
    }
}
