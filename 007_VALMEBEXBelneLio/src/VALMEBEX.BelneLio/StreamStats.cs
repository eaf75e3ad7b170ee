using System;
using System.Collections.Generic;

namespace VALMEBEX.BelneLio
{
    /// <summary>
    /// The base of stream stats (media and data streams): the stream type and its transport.
    /// </summary>
    public abstract class StreamStats : BaseStats
    {
        /// <summary>
        /// Gets the stream type.
        /// </summary>
        public StreamType Type { get; internal set; }

        /// <summary>
        /// Gets the stats of the transport carrying the stream.
        /// </summary>
        public TransportStats Transport { get; internal set; }

        /// <summary>
        /// Serializes the properties to a JSON object.
        /// </summary>
        protected override void SerializeProperties(Dictionary<string, string> jsonObject)
        {
            base.SerializeProperties(jsonObject);
            jsonObject["type"] = JsonSerializer.SerializeString(Type.ToString().ToLowerInvariant());
            if (Transport != null)
            {
                jsonObject["transport"] = TransportStats.ToJson(Transport);
            }
        }

        /// <summary>
        /// Deserializes a property from JSON.
        /// </summary>
        protected override void DeserializeProperties(string key, string valueJson)
        {
            base.DeserializeProperties(key, valueJson);
            switch (key)
            {
                case "type":
                    StreamType type;
                    if (Enum.TryParse(JsonSerializer.DeserializeString(valueJson), true, out type))
                    {
                        Type = type;
                    }
                    break;
                case "transport":
                    Transport = TransportStats.FromJson(valueJson);
                    break;
            }
        }
    }
}
