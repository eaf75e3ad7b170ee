using System.Collections.Generic;

namespace VALMEBEX.BelneLio
{
    /// <summary>
    /// A serializable description of a media format: name, clock rate and (for audio) channel count.
    /// </summary>
    public class FormatInfo
    {
        /// <summary>
        /// Gets or sets the format name.
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Gets or sets the clock rate.
        /// </summary>
        public int ClockRate { get; set; }

        /// <summary>
        /// Gets or sets the channel count (-1 for a video format).
        /// </summary>
        public int ChannelCount { get; set; }

        /// <summary>
        /// Creates an empty format info.
        /// </summary>
        public FormatInfo()
        {
            // -1 marks video. FromJson starts from this constructor, so JSON without channelCount
            // yields -1.
            ChannelCount = -1;
        }

        /// <summary>
        /// Creates a video format info.
        /// </summary>
        /// <param name="name">The format name.</param>
        /// <param name="clockRate">The clock rate.</param>
        public FormatInfo(string name, int clockRate)
            : this(name, clockRate, -1)
        {
        }

        /// <summary>
        /// Creates an audio format info.
        /// </summary>
        /// <param name="name">The format name.</param>
        /// <param name="clockRate">The clock rate.</param>
        /// <param name="channelCount">The channel count.</param>
        public FormatInfo(string name, int clockRate, int channelCount)
        {
            Name = name;
            ClockRate = clockRate;
            ChannelCount = channelCount;
        }

        /// <summary>
        /// Creates a format info from an audio format.
        /// </summary>
        /// <param name="format">The audio format.</param>
        public FormatInfo(AudioFormat format)
            : this(format.Name, format.ClockRate, format.ChannelCount)
        {
        }

        /// <summary>
        /// Creates a format info from a video format.
        /// </summary>
        /// <param name="format">The video format.</param>
        public FormatInfo(VideoFormat format)
            : this(format.Name, format.ClockRate)
        {
        }

        /// <summary>
        /// Gets the format infos of the RTP maps of an SDP media description.
        /// </summary>
        /// <param name="mediaDescription">The media description.</param>
        /// <returns>The format infos, or null if there is no media description.</returns>
        public static FormatInfo[] FromSdpMediaDescription(Sdp.MediaDescription mediaDescription)
        {
            if (mediaDescription == null)
            {
                // Returns null rather than an empty array when there is no media description.
                return null;
            }
            var infos = new List<FormatInfo>();
            foreach (var rtpMap in mediaDescription.GetRtpMapAttributes())
            {
                // Video formats keep -1.
                var channelCount = -1;
                if (mediaDescription.IsAudio)
                {
                    // An rtpmap with no encoding parameters means one channel, and parameters that
                    // are not a number fall back to 1 as well.
                    channelCount = 1;
                    int parsed;
                    if (!string.IsNullOrEmpty(rtpMap.FormatParameters) && int.TryParse(rtpMap.FormatParameters, out parsed))
                    {
                        channelCount = parsed;
                    }
                }
                // The name keeps the case given in the SDP. IsEquivalent ignores case.
                infos.Add(new FormatInfo(rtpMap.FormatName, rtpMap.ClockRate, channelCount));
            }
            return infos.ToArray();
        }

        /// <summary>
        /// Determines whether another format info has the same name (case-insensitive), clock rate and channel count.
        /// </summary>
        /// <param name="instance">The other format info.</param>
        public bool IsEquivalent(FormatInfo instance)
        {
            // Channel counts must match exactly. For example, opus/48000/2 equals OPUS/48000/2 but
            // not opus/48000/1.
            return instance != null &&
                string.Equals(instance.Name, Name, System.StringComparison.OrdinalIgnoreCase) &&
                instance.ClockRate == ClockRate &&
                instance.ChannelCount == ChannelCount;
        }

        /// <summary>
        /// Returns a string that represents this instance.
        /// </summary>
        public override string ToString()
        {
            // For example, "VP8/90000" for video and "opus/48000/2" for audio.
            return ChannelCount == -1
                ? string.Format("{0}/{1}", Name, ClockRate.ToString())
                : string.Format("{0}/{1}/{2}", Name, ClockRate.ToString(), ChannelCount.ToString());
        }

        /// <summary>
        /// Serializes this instance to JSON.
        /// </summary>
        public string ToJson()
        {
            return ToJson(this);
        }

        /// <summary>
        /// Serializes a format info to JSON.
        /// </summary>
        /// <param name="formatInfo">The format info.</param>
        public static string ToJson(FormatInfo formatInfo)
        {
            return JsonSerializer.SerializeObject(formatInfo, (info, jsonObject) =>
            {
                jsonObject["name"] = JsonSerializer.SerializeString(info.Name);
                jsonObject["clockRate"] = JsonSerializer.SerializeInteger(info.ClockRate);
                // channelCount is left out for video, and reading it back leaves the default -1,
                // so the value survives a round trip.
                if (info.ChannelCount != -1)
                {
                    jsonObject["channelCount"] = JsonSerializer.SerializeInteger(info.ChannelCount);
                }
            });
        }

        /// <summary>
        /// Deserializes a format info from JSON.
        /// </summary>
        /// <param name="formatInfoJson">The JSON.</param>
        public static FormatInfo FromJson(string formatInfoJson)
        {
            return JsonSerializer.DeserializeObject(formatInfoJson, () => new FormatInfo(), (info, name, valueJson) =>
            {
                // Unknown keys are ignored.
                switch (name)
                {
                    case "name":
                        info.Name = JsonSerializer.DeserializeString(valueJson);
                        break;
                    case "clockRate":
                        // .Value throws if DeserializeInteger yields no value.
                        info.ClockRate = JsonSerializer.DeserializeInteger(valueJson).Value;
                        break;
                    case "channelCount":
                        info.ChannelCount = JsonSerializer.DeserializeInteger(valueJson).Value;
                        break;
                }
            });
        }

        /// <summary>
        /// Serializes an array of format infos to JSON.
        /// </summary>
        /// <param name="formatInfos">The format infos.</param>
        public static string ToJsonArray(FormatInfo[] formatInfos)
        {
            return JsonSerializer.SerializeObjectArray(formatInfos, (obj) => ToJson(obj));
        }

        /// <summary>
        /// Deserializes an array of format infos from JSON.
        /// </summary>
        /// <param name="formatInfosJson">The JSON.</param>
        public static FormatInfo[] FromJsonArray(string formatInfosJson)
        {
            var list = JsonSerializer.DeserializeObjectArray(formatInfosJson, (str) => FromJson(str));
            // A null result stays null rather than becoming an empty array.
            return list == null ? null : list.ToArray();
        }
    }
}
