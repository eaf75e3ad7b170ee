using System;
using System.Collections.Generic;
using System.Linq;

namespace VALMEBEX.BelneLio
{
	/// <summary>
	/// Network info specific to an external network.
	/// </summary>
    public class ExternalNetworkInfo : NetworkInfo
    {
		/// <summary>
		/// The IPv4 address that is public facing (i.e. not behind a NAT that hides it from other network interfaces on the same machine).
		/// </summary>
        public string PublicIPAddress { get; set; }
		/// <summary>
		/// The hostname corresponding to PublicIPAddress
		/// </summary>
		public string PublicHostname { get; set; }


		/// <summary>
		/// Convert the object to a JSON string.
		/// </summary>
		/// <param name="networkInfo">The object to serialize.</param>
		/// <returns>The serialized JSON string.</returns>
		public static string ToJson(ExternalNetworkInfo networkInfo)
        {
            // SerializeProperties writes the NetworkInfo fields first and then the two public
            // fields.
            return JsonSerializer.SerializeObject(networkInfo, delegate (ExternalNetworkInfo info, Dictionary<string, string> dict)
            {
                info.SerializeProperties(dict);             
            });
        }

		/// <summary>
		/// Convert the object from a JSON string.
		/// </summary>
		/// <param name="networkInfoJson">The JSON string to deserialize.</param>
		/// <returns>The deserialized ExternalNetworkInfo object.</returns>
		public static ExternalNetworkInfo FromJson(string networkInfoJson)
        {
            return JsonSerializer.DeserializeObject<ExternalNetworkInfo>(networkInfoJson,
                delegate()
                {
                    // Each parse gets a fresh instance, so fields absent from the JSON stay null.
                    return new ExternalNetworkInfo();
                },
                delegate (ExternalNetworkInfo info, string key, string value)
                {
                    info.DeserializeProperties(key, value);
                });
        }

        protected override void SerializeProperties(Dictionary<string, string> jsonObject)
        {
            base.SerializeProperties(jsonObject);
            // Null fields are left out of the JSON rather than written as null, and FromJson then
            // leaves them null, so null survives a round trip.
            if (PublicIPAddress != null)
            {
                jsonObject["publicIPAddress"] = JsonSerializer.SerializeString(PublicIPAddress);
            }
			if (PublicHostname != null)
			{
				jsonObject["publicHostname"] = JsonSerializer.SerializeString(PublicHostname);
			}
		}

        protected override void DeserializeProperties(string key, string valueJson)
        {
            // The base class handles its own keys first. Keys matched by neither the base nor this
            // switch are ignored.
            base.DeserializeProperties(key, valueJson);
            switch (key)
            {
                case "publicIPAddress":
                    PublicIPAddress = JsonSerializer.DeserializeString(valueJson);
                    break;
				case "publicHostname":
					PublicHostname = JsonSerializer.DeserializeString(valueJson);
					break;
			}
        }
    }
}
