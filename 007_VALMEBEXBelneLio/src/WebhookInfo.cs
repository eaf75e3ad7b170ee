using System.Collections.Generic;

namespace VALMEBEX.BelneLio
{
    /// <summary>
    /// Represents info about a webhook.
    /// </summary>
    public class WebhookInfo : Info
    {
        /// <summary>
        /// Serializes this instance to a JSON string.
        /// </summary>
        /// <returns>The JSON string.</returns>
        public string ToJson()
        {
            return ToJson(this);
        }

        /// <summary>
        /// Serializes the properties of this instance into the given JSON object.
        /// </summary>
        /// <param name="jsonObject">The JSON object.</param>
        protected override void SerializeProperties(Dictionary<string, string> jsonObject)
        {
            base.SerializeProperties(jsonObject);
            if (Url != null)
            {
                jsonObject["url"] = JsonSerializer.SerializeString(Url);
            }
            if (Result != 0)
            {
                jsonObject["result"] = JsonSerializer.SerializeInteger(Result);
            }
        }

        /// <summary>
        /// Deserializes a property of this instance from the given key and JSON value.
        /// </summary>
        /// <param name="key">The property key.</param>
        /// <param name="valueJson">The JSON value.</param>
        protected override void DeserializeProperties(string key, string valueJson)
        {
            base.DeserializeProperties(key, valueJson);
            switch (key)
            {
                case "url":
                    Url = JsonSerializer.DeserializeString(valueJson);
                    break;
                case "result":
                    Result = JsonSerializer.DeserializeInteger(valueJson).Value;
                    break;
            }
        }

        /// <summary>
        /// Serializes the provided object to a JSON string.
        /// </summary>
        /// <param name="webhookInfo">The object to serialize.</param>
        /// <returns>The JSON string.</returns>
        public static string ToJson(WebhookInfo webhookInfo)
        {
            return JsonSerializer.SerializeObject(webhookInfo, delegate (WebhookInfo info, Dictionary<string, string> dict) { info.SerializeProperties(dict); });
        }

        /// <summary>
        /// Deserializes an instance of this class from the provided JSON string.
        /// </summary>
        /// <param name="webhookInfoJson">The JSON string.</param>
        /// <returns>The new instance.</returns>
        public static WebhookInfo FromJson(string webhookInfoJson)
        {
            return JsonSerializer.DeserializeObject(webhookInfoJson, () => new WebhookInfo(), delegate (WebhookInfo info, string key, string value) { info.DeserializeProperties(key, value); });
        }

        /// <summary>
        /// The URL invoked by this webhook.
        /// </summary>
        public string Url { get; set; }

        /// <summary>
        /// The expected status code of the response from the URL.
        /// </summary>
        public int Result { get; set; }
    }
}
