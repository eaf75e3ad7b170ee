/*
 * Describes receive-side media figures (bytes, packets received, discarded, duplicated, repaired
 * and lost, round-trip time, jitter) as nullable values, built either from a pair of stats
 * snapshots or from JSON. The internal constructor takes the current MediaReceiverStats and the
 * previous one, passing each field and its earlier counterpart to Report helpers; when there is no
 * previous snapshot, 0 is used as the earlier value. JSON conversion goes through the
 * SerializeProperties/DeserializeProperties overrides, which let the MediaComponentReport base
 * handle its keys first. Only fields with a value are written, so a null field and an absent key
 * match each other. The array helpers apply the single-object conversions to each element.
 */
using System.Collections.Generic;

namespace VALMEBEX.BelneLio
{
    /// <summary>
    /// Adds receive-side counters to the fields MediaComponentReport handles.
    /// </summary>
    public class MediaReceiverReport : MediaComponentReport
    {
        /// <summary>
        /// Every field is nullable; null means nothing is written for it in JSON.
        /// </summary>
        public long? BytesReceived { get; set; }
        public long? PacketsReceived { get; set; }
        /// <summary>
        /// RoundTripTime is an int while the other figures are long, so it uses the Integer helpers
        /// in both the constructor and the serializers.
        /// </summary>
        public int? RoundTripTime { get; set; }
        public long? PacketsDiscarded { get; set; }
        public long? PacketsDuplicated { get; set; }
        public long? PacketsRepaired { get; set; }
        public long? PacketsLost { get; set; }
        public long? Jitter { get; set; }

        /// <summary>
        /// This is the constructor FromJson uses; every field stays null until its key is read.
        /// </summary>
        public MediaReceiverReport()
        { }

        /// <summary>
        /// The base constructor receives the same pair of snapshots and runs before the fields
        /// below are set.
        /// </summary>
        internal MediaReceiverReport(MediaReceiverStats stats, MediaReceiverStats lastStats)
            : base(stats, lastStats)
        {
            // With no previous snapshot, every earlier value is given as 0. For example, with
            // lastStats null, ProcessLong receives stats.PacketsLost and 0.
            bool first = (lastStats == null);
            // Each field pairs the current reading with the same field from lastStats, taken only
            // when lastStats is non-null.
            RoundTripTime = Report.ProcessInteger(stats.RoundTripTime, first ? 0 : lastStats.RoundTripTime);
            BytesReceived = Report.ProcessLong(stats.BytesReceived, first ? 0 : lastStats.BytesReceived);
            PacketsReceived = Report.ProcessLong(stats.PacketsReceived, first ? 0 : lastStats.PacketsReceived);
            PacketsDiscarded = Report.ProcessLong(stats.PacketsDiscarded, first ? 0 : lastStats.PacketsDiscarded);
            PacketsDuplicated = Report.ProcessLong(stats.PacketsDuplicated, first ? 0 : lastStats.PacketsDuplicated);
            PacketsRepaired = Report.ProcessLong(stats.PacketsRepaired, first ? 0 : lastStats.PacketsRepaired);
            PacketsLost = Report.ProcessLong(stats.PacketsLost, first ? 0 : lastStats.PacketsLost);
            Jitter = Report.ProcessLong(stats.Jitter, first ? 0 : lastStats.Jitter);
        }

        /// <summary>
        /// Converts the object to its corresponding JSON representation.
        /// </summary>
        /// <returns>The JSON representation.</returns>
        public string ToJson()
        {
            // The instance form defers to the static ToJson.
            return ToJson(this);
        }

        /// <summary>
        /// Converts the object to it's corresponding JSON representation.
        /// </summary>
        /// <param name="mediaReceiverReport">The object to serialize.</param>
        /// <returns>The JSON representation.</returns>
        public static string ToJson(MediaReceiverReport mediaReceiverReport)
        {
            // The instance's SerializeProperties fills the dictionary, base entries included.
            return JsonSerializer.SerializeObject(mediaReceiverReport, delegate (MediaReceiverReport info, Dictionary<string, string> dict)
            {
                info.SerializeProperties(dict);
            });
        }

        /// <summary>
        /// Converts a JSON representation to its corresponding object.
        /// </summary>
        /// <param name="mediaReceiverReportJson">The JSON representation to deserialize.</param>
        /// <returns>The corresponding object.</returns>
        public static MediaReceiverReport FromJson(string mediaReceiverReportJson)
        {
            // The type argument is inferred from the factory and setter delegates.
            return JsonSerializer.DeserializeObject(mediaReceiverReportJson, delegate ()
            {
                return new MediaReceiverReport();
            }, delegate (MediaReceiverReport info, string key, string value)
            {
                info.DeserializeProperties(key, value);
            });
        }

        /// <summary>
        /// Converts an array of objects to its corresponding JSON representation.
        /// </summary>
        /// <param name="mediaReceiverReports">The array of objects to serialize.</param>
        /// <returns>The JSON representation.</returns>
        public static string ToJsonArray(MediaReceiverReport[] mediaReceiverReports)
        {
            // Each element is serialized through the single-object ToJson.
            return JsonSerializer.SerializeObjectArray(mediaReceiverReports, delegate (MediaReceiverReport value)
            {
                return MediaReceiverReport.ToJson(value);
            });
        }

        /// <summary>
        /// Converts a JSON representation of an array of objects to the corresponding objects.
        /// </summary>
        /// <param name="mediaReceiverReportsJson">The JSON representation to deserialize.</param>
        /// <returns>The corresponding objects.</returns>
        public static MediaReceiverReport[] FromJsonArray(string mediaReceiverReportsJson)
        {
            // Each element's JSON text is parsed through the single-object FromJson.
            var listValue = JsonSerializer.DeserializeObjectArray<MediaReceiverReport>(mediaReceiverReportsJson, delegate (string value)
            {
                return MediaReceiverReport.FromJson(value);
            });
            // A null list is passed on as null instead of becoming an empty array; otherwise the
            // list is copied into an array.
            return listValue == null ? null : listValue.ToArray();
        }

        protected override void SerializeProperties(Dictionary<string, string> jsonObject)
        {
            // Base entries go in first, then the receiver fields.
            base.SerializeProperties(jsonObject);

            // A field is written only when it has a value, so the JSON holds just the figures that
            // were set.
            if (BytesReceived.HasValue)
            {
                jsonObject["bytesReceived"] = JsonSerializer.SerializeLong(BytesReceived);
            }
            if (PacketsReceived.HasValue)
            {
                jsonObject["packetsReceived"] = JsonSerializer.SerializeLong(PacketsReceived);
            }
            if (PacketsDiscarded.HasValue)
            {
                jsonObject["packetsDiscarded"] = JsonSerializer.SerializeLong(PacketsDiscarded);
            }
            if (PacketsDuplicated.HasValue)
            {
                jsonObject["packetsDuplicated"] = JsonSerializer.SerializeLong(PacketsDuplicated);
            }
            if (PacketsRepaired.HasValue)
            {
                jsonObject["packetsRepaired"] = JsonSerializer.SerializeLong(PacketsRepaired);
            }
            if (PacketsLost.HasValue)
            {
                jsonObject["packetsLost"] = JsonSerializer.SerializeLong(PacketsLost);
            }
            if (RoundTripTime.HasValue)
            {
                jsonObject["roundTripTime"] = JsonSerializer.SerializeInteger(RoundTripTime);
            }
            if (Jitter.HasValue)
            {
                jsonObject["jitter"] = JsonSerializer.SerializeLong(Jitter);
            }
        }

        protected override void DeserializeProperties(string key, string valueJson)
        {
            base.DeserializeProperties(key, valueJson);
            // Unrecognised keys are ignored here after the base has seen them. A missing key
            // leaves its field null.
            switch (key)
            {
                case "bytesReceived":
                    BytesReceived = JsonSerializer.DeserializeLong(valueJson);
                    break;
                case "packetsReceived":
                    PacketsReceived = JsonSerializer.DeserializeLong(valueJson);
                    break;
                case "packetsDiscarded":
                    PacketsDiscarded = JsonSerializer.DeserializeLong(valueJson);
                    break;
                case "packetsDuplicated":
                    PacketsDuplicated = JsonSerializer.DeserializeLong(valueJson);
                    break;
                case "packetsRepaired":
                    PacketsRepaired = JsonSerializer.DeserializeLong(valueJson);
                    break;
                case "packetsLost":
                    PacketsLost = JsonSerializer.DeserializeLong(valueJson);
                    break;
                case "jitter":
                    Jitter = JsonSerializer.DeserializeLong(valueJson);
                    break;
                // Round-trip time is read back as an int, to match how it was written.
                case "roundTripTime":
                    RoundTripTime = JsonSerializer.DeserializeInteger(valueJson);
                    break;
            }
        }
    }
}
