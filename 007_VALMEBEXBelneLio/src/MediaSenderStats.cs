using System.Collections.Generic;

namespace VALMEBEX.BelneLio
{
    /// <summary>
    /// Stats of a media sender (an outgoing RTP stream).
    /// </summary>
    public class MediaSenderStats : MediaComponentStats, IEquivalent<MediaSenderStats>
    {
        /// <summary>Gets or sets the bytes sent.</summary>
        public long BytesSent { get; set; }

        /// <summary>Gets or sets the packets sent.</summary>
        public long PacketsSent { get; set; }

        /// <summary>Gets or sets what the remote receiver last reported.</summary>
        public RemoteReceiverStats LastRemoteReceiverStats { get; set; }

        /// <summary>
        /// Gets the quality (0 to 1) of the network path the stream is sent on, from the loss and jitter the
        /// remote receiver reports and the round-trip time (1 until the remote receiver reports).
        /// </summary>
        public double NetworkQuality
        {
            // Returns 1 until a remote receiver report arrives, so a stream counts as fully
            // healthy before any feedback.
            get
            {
                var report = LastRemoteReceiverStats;
                if (report == null)
                {
                    return 1.0;
                }
                var jitter = 0.0;
                var codec = Codec;
                if (codec != null && codec.ClockRate > 0)
                {
                    // Jitter from the report is in RTP timestamp units and becomes milliseconds
                    // through the codec clock rate. For example, 480 units at 48000 Hz give 10 ms.
                    // Without a codec, or with a clock rate of 0, jitter stays 0 and there is no
                    // division by zero.
                    jitter = report.InterarrivalJitter * 1000.0 / codec.ClockRate;
                }
                // FractionLost is the RTCP 8-bit fixed-point fraction, in 1/256 steps. For
                // example, 64 gives 0.25, which is 25% loss.
                return GetQuality(GetRating(report.FractionLost / 256.0, RoundTripTime, jitter));
            }
        }

        /// <summary>
        /// Determines whether this instance equals another.
        /// </summary>
        public bool IsEquivalent(MediaSenderStats instance)
        {
            // Two null reports are equal. One null and one set are not.
            return IsComponentEquivalent(instance) &&
                instance.BytesSent == BytesSent &&
                instance.PacketsSent == PacketsSent &&
                (instance.LastRemoteReceiverStats == null ? LastRemoteReceiverStats == null : instance.LastRemoteReceiverStats.IsEquivalent(LastRemoteReceiverStats));
        }

        /// <summary>
        /// Serializes this instance to JSON.
        /// </summary>
        public string ToJson()
        {
            return ToJson(this);
        }

        /// <summary>
        /// Serializes stats to JSON.
        /// </summary>
        public static string ToJson(MediaSenderStats stats)
        {
            return JsonSerializer.SerializeObject(stats, (obj, jsonObject) => obj.SerializeProperties(jsonObject));
        }

        /// <summary>
        /// Deserializes stats from JSON.
        /// </summary>
        public static MediaSenderStats FromJson(string statsJson)
        {
            return JsonSerializer.DeserializeObject(statsJson, () => new MediaSenderStats(), (obj, key, valueJson) => obj.DeserializeProperties(key, valueJson));
        }

        /// <summary>
        /// Serializes an array of stats to JSON.
        /// </summary>
        public static string ToJsonArray(MediaSenderStats[] stats)
        {
            return JsonSerializer.SerializeObjectArray(stats, (obj) => ToJson(obj));
        }

        /// <summary>
        /// Deserializes an array of stats from JSON.
        /// </summary>
        public static MediaSenderStats[] FromJsonArray(string statsJson)
        {
            var list = JsonSerializer.DeserializeObjectArray(statsJson, (str) => FromJson(str));
            // A null result from the parser gives a null array, not an empty one.
            return list == null ? null : list.ToArray();
        }

        /// <summary>
        /// Serializes the properties to a JSON object.
        /// </summary>
        protected override void SerializeProperties(Dictionary<string, string> jsonObject)
        {
            base.SerializeProperties(jsonObject);
            jsonObject["bytesSent"] = JsonSerializer.SerializeLong(BytesSent);
            jsonObject["packetsSent"] = JsonSerializer.SerializeLong(PacketsSent);
            if (LastRemoteReceiverStats != null)
            {
                // A null report is left out of the JSON, so deserializing gives a null report
                // again.
                jsonObject["lastRemoteReceiverStats"] = RemoteReceiverStats.ToJson(LastRemoteReceiverStats);
            }
        }

        /// <summary>
        /// Deserializes a property from JSON.
        /// </summary>
        protected override void DeserializeProperties(string key, string valueJson)
        {
            // The base class handles the shared keys. Keys neither class knows are ignored.
            base.DeserializeProperties(key, valueJson);
            switch (key)
            {
                case "bytesSent":
                    // If DeserializeLong yields null, .Value throws instead of leaving the field
                    // unchanged.
                    BytesSent = JsonSerializer.DeserializeLong(valueJson).Value;
                    break;
                case "packetsSent":
                    PacketsSent = JsonSerializer.DeserializeLong(valueJson).Value;
                    break;
                case "lastRemoteReceiverStats":
                    LastRemoteReceiverStats = RemoteReceiverStats.FromJson(valueJson);
                    break;
            }
        }
    }
}
