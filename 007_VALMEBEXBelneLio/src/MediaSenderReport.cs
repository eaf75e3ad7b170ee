using System.Collections.Generic;

namespace VALMEBEX.BelneLio
{
    /// <summary>
    /// Sender report built from the current and the last stats. Fields are nullable, and null ones
    /// are not serialized, so readers must treat null as "not reported".
    /// </summary>
    public class MediaSenderReport : MediaComponentReport
    {
        public long? BytesSent { get; set; }
        public long? PacketsSent { get; set; }
        public int? RoundTripTime { get; set; }

        /// <summary>
        /// Used by FromJson, which fills the fields one key at a time.
        /// </summary>
        public MediaSenderReport()
        { }

        internal MediaSenderReport(MediaSenderStats stats, MediaSenderStats lastStats)
            : base(stats, lastStats)
        {
            // With no last stats, 0 is used as the previous value for each counter.
            bool first = (lastStats == null);
            BytesSent = Report.ProcessLong(stats.BytesSent, first ? 0 : lastStats.BytesSent);
            PacketsSent = Report.ProcessLong(stats.PacketsSent, first ? 0 : lastStats.PacketsSent);
            // RoundTripTime is an int and goes through ProcessInteger, unlike the two long
            // counters.
            RoundTripTime = Report.ProcessInteger(stats.RoundTripTime, first ? 0 : lastStats.RoundTripTime);
        }

        /// <summary>
        /// Converts the object to its corresponding JSON representation.
        /// </summary>
        /// <returns>The JSON representation.</returns>
        public string ToJson()
        {
            return ToJson(this);
        }

        /// <summary>
        /// Converts the object to it's corresponding JSON representation.
        /// </summary>
        /// <param name="mediaSenderReport">The object to serialize.</param>
        /// <returns>The JSON representation.</returns>
        public static string ToJson(MediaSenderReport mediaSenderReport)
        {
            return JsonSerializer.SerializeObject(mediaSenderReport, delegate (MediaSenderReport info, Dictionary<string, string> dict)
            {
                info.SerializeProperties(dict);
            });
        }

        /// <summary>
        /// Converts a JSON representation to its corresponding object.
        /// </summary>
        /// <param name="mediaSenderReportJson">The JSON representation to deserialize.</param>
        /// <returns>The corresponding object.</returns>
        public static MediaSenderReport FromJson(string mediaSenderReportJson)
        {
            return JsonSerializer.DeserializeObject(mediaSenderReportJson, delegate ()
            {
                return new MediaSenderReport();
            }, delegate (MediaSenderReport info, string key, string value)
            {
                info.DeserializeProperties(key, value);
            });
        }

        /// <summary>
        /// Converts an array of objects to its corresponding JSON representation.
        /// </summary>
        /// <param name="mediaSenderReports">The array of objects to serialize.</param>
        /// <returns>The JSON representation.</returns>
        public static string ToJsonArray(MediaSenderReport[] mediaSenderReports)
        {
            return JsonSerializer.SerializeObjectArray(mediaSenderReports, delegate (MediaSenderReport value)
            {
                return MediaSenderReport.ToJson(value);
            });
        }

        /// <summary>
        /// Converts a JSON representation of an array of objects to the corresponding objects.
        /// </summary>
        /// <param name="mediaSenderReportsJson">The JSON representation to deserialize.</param>
        /// <returns>The corresponding objects.</returns>
        public static MediaSenderReport[] FromJsonArray(string mediaSenderReportsJson)
        {
            var listValue = JsonSerializer.DeserializeObjectArray<MediaSenderReport>(mediaSenderReportsJson, delegate (string value)
            {
                return MediaSenderReport.FromJson(value);
            });
            // A null list stays null instead of becoming an empty array.
            return listValue == null ? null : listValue.ToArray();
        }

        /// <summary>
        /// Null fields are skipped rather than written as JSON null, so FromJson leaves them null
        /// and a round trip keeps null apart from 0.
        /// </summary>
        protected override void SerializeProperties(Dictionary<string, string> jsonObject)
        {
            base.SerializeProperties(jsonObject);

            if (BytesSent.HasValue)
            {
                jsonObject["bytesSent"] = JsonSerializer.SerializeLong(BytesSent);
            }
            if (PacketsSent.HasValue)
            {
                jsonObject["packetsSent"] = JsonSerializer.SerializeLong(PacketsSent);
            }
            if (RoundTripTime.HasValue)
            {
                // Written as an integer to match the int? type read back by DeserializeInteger.
                jsonObject["roundTripTime"] = JsonSerializer.SerializeInteger(RoundTripTime);
            }
        }

        protected override void DeserializeProperties(string key, string valueJson)
        {
            // The base handles its own keys before the switch and receives every key.
            base.DeserializeProperties(key, valueJson);
            switch (key)
            {
                case "bytesSent":
                    // Nullable assignment: a JSON null keeps the field null rather than throwing,
                    // unlike the stats classes.
                    BytesSent = JsonSerializer.DeserializeLong(valueJson);
                    break;
                case "packetsSent":
                    PacketsSent = JsonSerializer.DeserializeLong(valueJson);
                    break;
                case "roundTripTime":
                    RoundTripTime = JsonSerializer.DeserializeInteger(valueJson);
                    break;
            }
        }
    }
}
