using System;
using System.Collections.Generic;
using System.Linq;

namespace VALMEBEX.BelneLio
{
	/// <summary>
	/// Network info specific to a private or internal network.
	/// </summary>
    public class InternalNetworkInfo : NetworkInfo
    {
		/// <summary>
		/// Convert the object to a JSON string.
		/// </summary>
		/// <param name="networkInfo">The object to serialize.</param>
		/// <returns>The serialized JSON string.</returns>
		public static string ToJson(InternalNetworkInfo networkInfo)
        {
            // The output holds only the NetworkInfo fields, because this class adds none.
            return JsonSerializer.SerializeObject(networkInfo, delegate (InternalNetworkInfo info, Dictionary<string, string> dict)
            {
                info.SerializeProperties(dict);                
            });
        }

		/// <summary>
		/// Convert the object from a JSON string.
		/// </summary>
		/// <param name="networkInfoJson">The JSON string to deserialize.</param>
		/// <returns>The deserialized InternalNetworkInfo object.</returns>
		public static InternalNetworkInfo FromJson(string networkInfoJson)
        {
            return JsonSerializer.DeserializeObject<InternalNetworkInfo>(networkInfoJson,
                delegate ()
                {
                    return new InternalNetworkInfo();
                },
                delegate (InternalNetworkInfo info, string key, string value)
                {
                    info.DeserializeProperties(key, value);
                });
        }

        /// <summary>
        /// This adds no fields of its own and only forwards to the base class. New internal-only
        /// fields would be written here and read back in DeserializeProperties.
        /// </summary>
        protected override void SerializeProperties(Dictionary<string, string> jsonObject)
        {
            base.SerializeProperties(jsonObject);          
        }

        protected override void DeserializeProperties(string key, string valueJson)
        {
            base.DeserializeProperties(key, valueJson);     
        }
    }
}
