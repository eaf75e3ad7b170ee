using System.Collections.Generic;

namespace VALMEBEX.BelneLio
{
    /// <summary>
    /// Stats of a media receiver (an incoming RTP stream).
    /// </summary>
    public class MediaReceiverStats : MediaComponentStats, IEquivalent<MediaReceiverStats>
    {
        /// <summary>Gets or sets the bytes received.</summary>
        public long BytesReceived { get; set; }

        /// <summary>Gets or sets the packets received.</summary>
        public long PacketsReceived { get; set; }

        /// <summary>Gets or sets the packets lost.</summary>
        public long PacketsLost { get; set; }

        /// <summary>Gets or sets the packets discarded (late or unusable).</summary>
        public long PacketsDiscarded { get; set; }

        /// <summary>Gets or sets the duplicate packets received.</summary>
        public long PacketsDuplicated { get; set; }

        /// <summary>Gets or sets the packets repaired (by retransmission or FEC).</summary>
        public long PacketsRepaired { get; set; }

        /// <summary>Gets or sets the current jitter.</summary>
        public long Jitter { get; set; }

        /// <summary>
        /// Gets the quality (0 to 1) of the network path the stream arrives on, from its packet loss, jitter and round-trip time.
        /// </summary>
        public double NetworkQuality
        {
            // Recomputed on every read from the current counters; nothing is cached.
            get { return GetQuality(GetRating()); }
        }

        /// <summary>
        /// Gets the mean opinion score estimate (1 to 4.5) of the network path the stream arrives on.
        /// </summary>
        public double NetworkScore
        {
            // Uses the same rating as NetworkQuality, so the two always agree for the same
            // counters.
            get { return GetScore(GetRating()); }
        }

        private double GetRating()
        {
            // Expected packets are received plus lost. For example, 95 received and 5 lost give
            // 100 expected and a loss fraction of 0.05.
            var expected = PacketsReceived + PacketsLost;
            // The guard avoids dividing by zero when nothing was expected. A zero or negative lost
            // count gives a loss fraction of 0.
            var lossFraction = expected > 0 && PacketsLost > 0 ? (double)PacketsLost / expected : 0.0;
            return GetRating(lossFraction, RoundTripTime, Jitter);
        }

        /// <summary>
        /// Determines whether this instance equals another.
        /// </summary>
        public bool IsEquivalent(MediaReceiverStats instance)
        {
            // Each counter declared here must be compared. A counter left out would let stats that
            // differ only in it count as equivalent, and the info classes would then drop a
            // changed codec.
            return IsComponentEquivalent(instance) &&
                instance.BytesReceived == BytesReceived &&
                instance.PacketsReceived == PacketsReceived &&
                instance.PacketsLost == PacketsLost &&
                instance.PacketsDiscarded == PacketsDiscarded &&
                instance.PacketsDuplicated == PacketsDuplicated &&
                instance.PacketsRepaired == PacketsRepaired &&
                instance.Jitter == Jitter;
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
        public static string ToJson(MediaReceiverStats stats)
        {
            return JsonSerializer.SerializeObject(stats, (obj, jsonObject) => obj.SerializeProperties(jsonObject));
        }

        /// <summary>
        /// Deserializes stats from JSON.
        /// </summary>
        public static MediaReceiverStats FromJson(string statsJson)
        {
            return JsonSerializer.DeserializeObject(statsJson, () => new MediaReceiverStats(), (obj, key, valueJson) => obj.DeserializeProperties(key, valueJson));
        }

        /// <summary>
        /// Serializes an array of stats to JSON.
        /// </summary>
        public static string ToJsonArray(MediaReceiverStats[] stats)
        {
            return JsonSerializer.SerializeObjectArray(stats, (obj) => ToJson(obj));
        }

        /// <summary>
        /// Deserializes an array of stats from JSON.
        /// </summary>
        public static MediaReceiverStats[] FromJsonArray(string statsJson)
        {
            var list = JsonSerializer.DeserializeObjectArray(statsJson, (str) => FromJson(str));
            return list == null ? null : list.ToArray();
        }

        /// <summary>
        /// Serializes the properties to a JSON object.
        /// </summary>
        protected override void SerializeProperties(Dictionary<string, string> jsonObject)
        {
            base.SerializeProperties(jsonObject);
            // Every counter is always written, even 0, unlike the report, which omits null fields.
            jsonObject["bytesReceived"] = JsonSerializer.SerializeLong(BytesReceived);
            jsonObject["packetsReceived"] = JsonSerializer.SerializeLong(PacketsReceived);
            jsonObject["packetsLost"] = JsonSerializer.SerializeLong(PacketsLost);
            jsonObject["packetsDiscarded"] = JsonSerializer.SerializeLong(PacketsDiscarded);
            jsonObject["packetsDuplicated"] = JsonSerializer.SerializeLong(PacketsDuplicated);
            jsonObject["packetsRepaired"] = JsonSerializer.SerializeLong(PacketsRepaired);
            jsonObject["jitter"] = JsonSerializer.SerializeLong(Jitter);
        }

        /// <summary>
        /// Deserializes a property from JSON.
        /// </summary>
        protected override void DeserializeProperties(string key, string valueJson)
        {
            base.DeserializeProperties(key, valueJson);
            switch (key)
            {
                case "bytesReceived":
                    // If DeserializeLong yields null, .Value throws InvalidOperationException and
                    // the whole FromJson call fails. A missing key leaves the counter at 0.
                    BytesReceived = JsonSerializer.DeserializeLong(valueJson).Value;
                    break;
                case "packetsReceived":
                    PacketsReceived = JsonSerializer.DeserializeLong(valueJson).Value;
                    break;
                case "packetsLost":
                    PacketsLost = JsonSerializer.DeserializeLong(valueJson).Value;
                    break;
                case "packetsDiscarded":
                    PacketsDiscarded = JsonSerializer.DeserializeLong(valueJson).Value;
                    break;
                case "packetsDuplicated":
                    PacketsDuplicated = JsonSerializer.DeserializeLong(valueJson).Value;
                    break;
                case "packetsRepaired":
                    PacketsRepaired = JsonSerializer.DeserializeLong(valueJson).Value;
                    break;
                case "jitter":
                    Jitter = JsonSerializer.DeserializeLong(valueJson).Value;
                    break;
            }
        }
    }
}
