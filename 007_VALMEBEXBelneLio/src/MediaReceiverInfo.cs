using System.Collections.Generic;

namespace VALMEBEX.BelneLio
{
    /// <summary>
    /// Info about a media receiver: its identity, codec and a report of what changed since the last stats.
    /// </summary>
    public class MediaReceiverInfo : Info
    {
        /// <summary>
        /// Gets or sets the synchronization source.
        /// </summary>
        public long SynchronizationSource { get; set; }

        /// <summary>
        /// Gets or sets the codec stats (null when unchanged since the last stats).
        /// </summary>
        public CodecStats Codec { get; set; }

        /// <summary>
        /// Gets or sets the report.
        /// </summary>
        public MediaReceiverReport Report { get; set; }

        /// <summary>
        /// Creates an empty info.
        /// </summary>
        public MediaReceiverInfo()
        {
        }

        /// <summary>
        /// Creates an info from the current and the last stats.
        /// </summary>
        /// <param name="stats">The current stats.</param>
        /// <param name="lastStats">The last stats, or null.</param>
        internal MediaReceiverInfo(MediaReceiverStats stats, MediaReceiverStats lastStats)
        {
            // stats must not be null. lastStats is null on the first info for this receiver.
            Id = stats.Id;
            SynchronizationSource = stats.SynchronizationSource;
            Codec = lastStats != null && stats.Codec != null && stats.Codec.IsEquivalent(lastStats.Codec) ? null : stats.Codec;
            // The report is always created, even on the first info, so "report" is always present
            // in JSON built here.
            Report = new MediaReceiverReport(stats, lastStats);
        }

        /// <summary>
        /// Serializes an info to JSON.
        /// </summary>
        public static string ToJson(MediaReceiverInfo info)
        {
            return JsonSerializer.SerializeObject(info, (obj, jsonObject) => obj.SerializeProperties(jsonObject));
        }

        /// <summary>
        /// Deserializes an info from JSON.
        /// </summary>
        public static MediaReceiverInfo FromJson(string infoJson)
        {
            return JsonSerializer.DeserializeObject(infoJson, () => new MediaReceiverInfo(), (obj, key, valueJson) => obj.DeserializeProperties(key, valueJson));
        }

        /// <summary>
        /// Serializes an array of infos to JSON.
        /// </summary>
        public static string ToJsonArray(MediaReceiverInfo[] infos)
        {
            return JsonSerializer.SerializeObjectArray(infos, (obj) => ToJson(obj));
        }

        /// <summary>
        /// Deserializes an array of infos from JSON.
        /// </summary>
        public static MediaReceiverInfo[] FromJsonArray(string infosJson)
        {
            var list = JsonSerializer.DeserializeObjectArray(infosJson, (str) => FromJson(str));
            // A null list from the serializer comes back as null, not as an empty array.
            return list == null ? null : list.ToArray();
        }

        /// <summary>
        /// Serializes the properties to a JSON object.
        /// </summary>
        protected override void SerializeProperties(Dictionary<string, string> jsonObject)
        {
            base.SerializeProperties(jsonObject);
            // synchronizationSource is always written, even when it is 0, unlike codec and report.
            jsonObject["synchronizationSource"] = JsonSerializer.SerializeLong(SynchronizationSource);
            if (Codec != null)
            {
                jsonObject["codec"] = CodecStats.ToJson(Codec);
            }
            if (Report != null)
            {
                jsonObject["report"] = MediaReceiverReport.ToJson(Report);
            }
        }

        /// <summary>
        /// Deserializes a property from JSON.
        /// </summary>
        protected override void DeserializeProperties(string key, string valueJson)
        {
            // The base sees every key first, including the ones handled below, so shared keys such
            // as the id are read there.
            base.DeserializeProperties(key, valueJson);
            switch (key)
            {
                case "synchronizationSource":
                    // If DeserializeLong yields null (e.g. a JSON null), .Value throws
                    // InvalidOperationException. A missing key leaves 0.
                    SynchronizationSource = JsonSerializer.DeserializeLong(valueJson).Value;
                    break;
                case "codec":
                    Codec = CodecStats.FromJson(valueJson);
                    break;
                case "report":
                    Report = MediaReceiverReport.FromJson(valueJson);
                    break;
            }
        }
    }
}
