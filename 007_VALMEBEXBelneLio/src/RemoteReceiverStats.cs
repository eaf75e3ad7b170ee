using System.Collections.Generic;

namespace VALMEBEX.BelneLio
{
    /// <summary>
    /// What the remote receiver last reported about a local sender (an RTCP report block).
    /// </summary>
    public class RemoteReceiverStats : BaseStats, IEquivalent<RemoteReceiverStats>
    {
        /// <summary>Gets or sets the synchronization source reported on.</summary>
        public long SynchronizationSource { get; set; }

        /// <summary>Gets or sets the fraction lost (0-255) since the previous report.</summary>
        public int FractionLost { get; set; }

        /// <summary>Gets or sets the percentage lost since the previous report.</summary>
        public double PercentLost { get; set; }

        /// <summary>Gets or sets the cumulative number of packets lost.</summary>
        public int CumulativeNumberOfPacketsLost { get; set; }

        /// <summary>Gets or sets the extended highest sequence number received.</summary>
        public long ExtendedHighestSequenceNumberReceived { get; set; }

        /// <summary>Gets or sets the interarrival jitter in RTP clock units.</summary>
        public long InterarrivalJitter { get; set; }

        /// <summary>Gets or sets the middle 32 bits of the NTP timestamp of the last sender report.</summary>
        public long LastSenderReportTimestamp { get; set; }

        /// <summary>Gets or sets the delay since the last sender report, in 1/65536 seconds.</summary>
        public long DelaySinceLastSenderReport { get; set; }

        /// <summary>
        /// Determines whether this instance equals another.
        /// </summary>
        public bool IsEquivalent(RemoteReceiverStats instance)
        {
            // Every reported field is compared by exact equality, including the double
            // PercentLost. Fields held by the base class are not compared.
            return instance != null &&
                instance.SynchronizationSource == SynchronizationSource &&
                instance.FractionLost == FractionLost &&
                instance.PercentLost == PercentLost &&
                instance.CumulativeNumberOfPacketsLost == CumulativeNumberOfPacketsLost &&
                instance.ExtendedHighestSequenceNumberReceived == ExtendedHighestSequenceNumberReceived &&
                instance.InterarrivalJitter == InterarrivalJitter &&
                instance.LastSenderReportTimestamp == LastSenderReportTimestamp &&
                instance.DelaySinceLastSenderReport == DelaySinceLastSenderReport;
        }

        /// <summary>
        /// Serializes stats to JSON.
        /// </summary>
        public static string ToJson(RemoteReceiverStats stats)
        {
            // Uses SerializeProperties, so the JSON keys are the camel-case names written there.
            return JsonSerializer.SerializeObject(stats, (obj, jsonObject) => obj.SerializeProperties(jsonObject));
        }

        /// <summary>
        /// Deserializes stats from JSON.
        /// </summary>
        public static RemoteReceiverStats FromJson(string statsJson)
        {
            return JsonSerializer.DeserializeObject(statsJson, () => new RemoteReceiverStats(), (obj, key, valueJson) => obj.DeserializeProperties(key, valueJson));
        }

        /// <summary>
        /// Serializes the properties to a JSON object.
        /// </summary>
        protected override void SerializeProperties(Dictionary<string, string> jsonObject)
        {
            // The base class writes its keys first. A key reused here would overwrite the base
            // value.
            base.SerializeProperties(jsonObject);
            jsonObject["synchronizationSource"] = JsonSerializer.SerializeLong(SynchronizationSource);
            jsonObject["fractionLost"] = JsonSerializer.SerializeInteger(FractionLost);
            jsonObject["percentLost"] = JsonSerializer.SerializeDouble(PercentLost);
            jsonObject["cumulativeNumberOfPacketsLost"] = JsonSerializer.SerializeInteger(CumulativeNumberOfPacketsLost);
            jsonObject["extendedHighestSequenceNumberReceived"] = JsonSerializer.SerializeLong(ExtendedHighestSequenceNumberReceived);
            jsonObject["interarrivalJitter"] = JsonSerializer.SerializeLong(InterarrivalJitter);
            jsonObject["lastSenderReportTimestamp"] = JsonSerializer.SerializeLong(LastSenderReportTimestamp);
            jsonObject["delaySinceLastSenderReport"] = JsonSerializer.SerializeLong(DelaySinceLastSenderReport);
        }

        /// <summary>
        /// Deserializes a property from JSON.
        /// </summary>
        protected override void DeserializeProperties(string key, string valueJson)
        {
            // The base class sees every key first. A key matched neither there nor below is
            // ignored without error.
            base.DeserializeProperties(key, valueJson);
            switch (key)
            {
                case "synchronizationSource":
                    // Every case reads .Value, so each key must carry a value of the matching
                    // type. fractionLost is expected in 0-255, and percentLost is stored as given,
                    // not recomputed.
                    SynchronizationSource = JsonSerializer.DeserializeLong(valueJson).Value;
                    break;
                case "fractionLost":
                    FractionLost = JsonSerializer.DeserializeInteger(valueJson).Value;
                    break;
                case "percentLost":
                    PercentLost = JsonSerializer.DeserializeDouble(valueJson).Value;
                    break;
                case "cumulativeNumberOfPacketsLost":
                    CumulativeNumberOfPacketsLost = JsonSerializer.DeserializeInteger(valueJson).Value;
                    break;
                case "extendedHighestSequenceNumberReceived":
                    ExtendedHighestSequenceNumberReceived = JsonSerializer.DeserializeLong(valueJson).Value;
                    break;
                case "interarrivalJitter":
                    InterarrivalJitter = JsonSerializer.DeserializeLong(valueJson).Value;
                    break;
                case "lastSenderReportTimestamp":
                    LastSenderReportTimestamp = JsonSerializer.DeserializeLong(valueJson).Value;
                    break;
                case "delaySinceLastSenderReport":
                    DelaySinceLastSenderReport = JsonSerializer.DeserializeLong(valueJson).Value;
                    break;
            }
        }
    }
}
