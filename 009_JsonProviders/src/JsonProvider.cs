using Newtonsoft.Json;
using System;
using System.Linq;

namespace VALMEBEX.BelneLio.JsonNet
{
    /// <summary>
    /// An implementation of a JSON provider and converter that uses Newtonsoft.Json.
    /// </summary>
    public class JsonProvider : VALMEBEX.BelneLio.JsonProvider
    {
        /// <summary>
        /// Settings to use for serializing to JSON.
        /// </summary>
        public static JsonSerializerSettings SerializeSettings { get; set; }

        /// <summary>
        /// Settings to use for deserializing from JSON.
        /// </summary>
        public static JsonSerializerSettings DeserializeSettings { get; set; }

        /// <summary>
        /// Serializes the specified <see cref="T:System.Object"></see> into a JSON string.
        /// </summary>
        /// <param name="value">The value.</param>
        public override string Serialize<T>(T value) {
            // The static property is read once into a local so the null check and the call use the
            // same instance, even if another thread reassigns SerializeSettings meanwhile.
            var settings = SerializeSettings;
            // When no settings are set, Newtonsoft's global defaults apply.
            if (settings != null)
                return JsonConvert.SerializeObject(value, settings);
            else
                return JsonConvert.SerializeObject(value);
        }

        /// <summary>
        /// Deserializes the JSON to the given type.
        /// </summary>
        /// <typeparam name="T">The type to deserialize to.</typeparam>
        /// <param name="valueJson">The JSON.</param>
        public override T Deserialize<T>(string valueJson) {
            // Same single read as in Serialize, for DeserializeSettings.
            var settings = DeserializeSettings;
            if (settings != null)
                return JsonConvert.DeserializeObject<T>(valueJson, settings);
            else
                return JsonConvert.DeserializeObject<T>(valueJson);
        }
    }
}
