/*
 * Holds the channel, user, device and client identifiers of a message plus a string payload, and
 * converts it to and from JSON text. JsonSerializer drives both directions and calls back into
 * SerializeProperties and DeserializeProperties. Each of these first lets the base Info handle its
 * own keys, then handles the five fields declared here.
 */
using System;
using System.Collections.Generic;

namespace VALMEBEX.BelneLio {

	public class MessageInfo : Info {

		public string ChannelId { get; set; }

		public string UserId { get; set; }

		public string DeviceId { get; set; }

		public string ClientId { get; set; }

		public string Payload { get; set; }

		/// <summary>
		/// Null properties get no key at all, so after a round trip an unset field stays null
		/// rather than becoming an empty string.
		/// </summary>
		protected override void SerializeProperties(Dictionary<string, string> jsonObject) {
			base.SerializeProperties(jsonObject);
			if (ChannelId != null) {
				jsonObject["channelId"] = JsonSerializer.SerializeString(ChannelId);
			}
			if (UserId != null) {
				jsonObject["userId"] = JsonSerializer.SerializeString(UserId);
			}
			if (DeviceId != null) {
				jsonObject["deviceId"] = JsonSerializer.SerializeString(DeviceId);
			}
			if (ClientId != null) {
				jsonObject["clientId"] = JsonSerializer.SerializeString(ClientId);
			}
			if (Payload != null) {
				jsonObject["payload"] = JsonSerializer.SerializeString(Payload);
			}
		}

		/// <summary>
		/// Called once per key. Keys not listed in the switch are left to the base and otherwise
		/// ignored.
		/// </summary>
		protected override void DeserializeProperties(string key, string valueJson) {
			base.DeserializeProperties(key, valueJson);
			switch (key) {
				case "channelId":
					ChannelId = JsonSerializer.DeserializeString(valueJson);
					break;
				case "userId":
					UserId = JsonSerializer.DeserializeString(valueJson);
					break;
				case "deviceId":
					DeviceId = JsonSerializer.DeserializeString(valueJson);
					break;
				case "clientId":
					ClientId = JsonSerializer.DeserializeString(valueJson);
					break;
				case "payload":
					Payload = JsonSerializer.DeserializeString(valueJson);
					break;
			}
		}

		public String ToJson() {
			return ToJson(this);
		}

		public static String ToJson(MessageInfo messageInfo) {
			return JsonSerializer.SerializeObject(messageInfo, (info, dict) => info.SerializeProperties(dict));
		}

		public static MessageInfo FromJson(string messageInfoJson) {
			// A new MessageInfo is made by the factory before any key is applied, so fields whose
			// keys are absent keep their default of null.
			return JsonSerializer.DeserializeObject<MessageInfo>(messageInfoJson, () => new MessageInfo(), (info, key, value) => info.DeserializeProperties(key, value));
		}
	}
}
