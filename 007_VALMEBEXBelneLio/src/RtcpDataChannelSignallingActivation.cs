using System.Collections.Generic;

namespace VALMEBEX.BelneLio
{
	/// <summary>
	/// The media server's notice that it takes some signalling messages (e.g. "bitrateRequest", "bitrateNotification")
	/// over the connection's RTCP data channel instead of the gateway. Payload of an "activateRtcpDataChannelSignalling" message.
	/// </summary>
	public class RtcpDataChannelSignallingActivation
	{
		/// <summary>
		/// Gets or sets the message types (see <see cref="MessageType"/>) the media server takes over the data channel.
		/// </summary>
		public string[] SupportedMessageTypes { get; set; }

		public RtcpDataChannelSignallingActivation()
		{
			// Starts empty so serializing never meets a null array.
			SupportedMessageTypes = new string[0];
		}

		public string ToJson()
		{
			return ToJson(this);
		}

		/// <summary>
		/// Only "supportedMessageTypes" is written.
		/// </summary>
		public static string ToJson(RtcpDataChannelSignallingActivation activation)
		{
			return JsonSerializer.SerializeObject(activation, delegate (RtcpDataChannelSignallingActivation obj, Dictionary<string, string> jsonObject)
			{
				jsonObject["supportedMessageTypes"] = JsonSerializer.SerializeStringArray(obj.SupportedMessageTypes);
			});
		}

		public static RtcpDataChannelSignallingActivation FromJson(string activationJson)
		{
			return JsonSerializer.DeserializeObject(activationJson, delegate ()
			{
				return new RtcpDataChannelSignallingActivation();
			}, delegate (RtcpDataChannelSignallingActivation obj, string key, string valueJson)
			{
				// Other keys are ignored.
				if (key == "supportedMessageTypes")
				{
					// A null or unparsable array becomes empty, keeping the non-null rule from the
					// constructor.
					obj.SupportedMessageTypes = JsonSerializer.DeserializeStringArray(valueJson) ?? new string[0];
				}
			});
		}
	}
}
