using System.Collections.Generic;

namespace VALMEBEX.BelneLio
{
    /// <summary>
    /// The base of stream info (media and data streams): tag and transport.
    /// </summary>
    public abstract class StreamInfo : Info
    {
        /// <summary>
        /// Gets or sets the stream tag.
        /// </summary>
        public string Tag { get; set; }

        /// <summary>
        /// Gets or sets the identifier of the transport carrying the stream.
        /// </summary>
        public string TransportId { get; set; }

        /// <summary>
        /// Serializes the properties to a JSON object.
        /// </summary>
        protected override void SerializeProperties(Dictionary<string, string> jsonObject)
        {
            // Base keys are written first into the same object. Null properties are left out
            // rather than written as null, so they stay null after a round trip.
            base.SerializeProperties(jsonObject);
            if (Tag != null)
            {
                jsonObject["tag"] = JsonSerializer.SerializeString(Tag);
            }
            if (TransportId != null)
            {
                jsonObject["transportId"] = JsonSerializer.SerializeString(TransportId);
            }
        }

        /// <summary>
        /// Deserializes a property from JSON.
        /// </summary>
        protected override void DeserializeProperties(string key, string valueJson)
        {
            // The base sees every key as well. Keys that neither level matches are ignored.
            base.DeserializeProperties(key, valueJson);
            switch (key)
            {
                case "tag":
                    Tag = JsonSerializer.DeserializeString(valueJson);
                    break;
                case "transportId":
                    TransportId = JsonSerializer.DeserializeString(valueJson);
                    break;
            }
        }
    }
}
