/*
 * Client message and byte counters, extending Report with an id and four nullable counters.
 * SerializeProperties and DeserializeProperties each call the base version first and then handle
 * their own keys, so one flat JSON object carries both the inherited fields and these. ToJson and
 * FromJson route through those two methods, and the array helpers apply them per element.
 * IsEquivalent compares only the id and counters declared here, not any inherited from Report.
 */
namespace VALMEBEX.BelneLio {
	using System.Collections.Generic;
	using System.Linq;

	/// <summary>
	/// Client Stats and Extended Details associationed with a Client Register or Unregister Response
	/// </summary>
	public class ClientReport : Report {
		/// <summary>
		/// ID of the client that generated this report
		/// </summary>
		public string Id { get; set; }

		/// <summary>
		/// Messages sent by Client
		/// </summary>
		public long? MessagesSent { get; set; }

		/// <summary>
		/// Bytes sent by Client
		/// </summary>
		public long? MessageBytesSent { get; set; }

		/// <summary>
		/// Messages Recieved by Client (Total)
		/// </summary>
		public long? MessagesReceived { get; set; }

		/// <summary>
		/// Bytes Recieved by Client (total)
		/// </summary>
		public long? MessageBytesReceived { get; set; }

		protected override void SerializeProperties(System.Collections.Generic.Dictionary<string, string> jsonObject)
		{
			// Calling the base first puts the inherited keys into the same dictionary, so the JSON
			// stays flat rather than nested.
			base.SerializeProperties(jsonObject);			
			if (Id != null)
			{
				jsonObject["id"] = JsonSerializer.SerializeString(Id);
			}
			if (MessagesSent != null)
			{
				jsonObject["messagesSent"] = JsonSerializer.SerializeLong(MessagesSent);
			}
			if (MessageBytesSent != null)
			{
				jsonObject["messageBytesSent"] = JsonSerializer.SerializeLong(MessageBytesSent);
			}
			if (MessagesReceived != null)
			{
				jsonObject["messagesReceived"] = JsonSerializer.SerializeLong(MessagesReceived);
			}
			if (MessageBytesReceived != null)
			{
				jsonObject["messageBytesReceived"] = JsonSerializer.SerializeLong(MessageBytesReceived);
			}
		}

		/// <summary>
		/// Returns false for a null argument. Otherwise it is true only when Id matches by string
		/// value and each of the four counters matches through Utility.NullableLongEquals.
		/// </summary>
		internal bool IsEquivalent(ClientReport otherReport)
		{
			if(otherReport == null)
			{
				return false;
			}

			var isEquivalent = Id == otherReport.Id
				&& Utility.NullableLongEquals(MessagesSent, otherReport.MessagesSent)
				&& Utility.NullableLongEquals(MessageBytesSent, otherReport.MessageBytesSent)
				&& Utility.NullableLongEquals(MessagesReceived, otherReport.MessagesReceived)
				&& Utility.NullableLongEquals(MessageBytesReceived, otherReport.MessageBytesReceived);
			return isEquivalent;
		}

		protected override void DeserializeProperties(string key, string valueJson)
		{
			// Each key goes to the base class as well as to this switch; keys the switch does not
			// list change nothing here.
			base.DeserializeProperties(key, valueJson);
			switch (key) {
				case "id":
					Id = JsonSerializer.DeserializeString(valueJson);
					break;
				case "messagesSent":
					MessagesSent = JsonSerializer.DeserializeLong(valueJson);
					break;
				case "messageBytesSent":
					MessageBytesSent = JsonSerializer.DeserializeLong(valueJson);
					break;
				case "messagesReceived":
					MessagesReceived = JsonSerializer.DeserializeLong(valueJson);
					break;
				case "messageBytesReceived":
					MessageBytesReceived = JsonSerializer.DeserializeLong(valueJson);
					break;
			}
		}

		public string ToJson()
		{
			return ToJson(this);
		}

		public static string ToJson(ClientReport instance)
		{
			return JsonSerializer.SerializeObject(instance, delegate (ClientReport info, Dictionary<string, string> dict)
			{
				// SerializeProperties is protected, and the static method can still call it on the
				// parameter because it is declared in the same class.
				info.SerializeProperties(dict);
			});
		}

		public static ClientReport FromJson(string instanceJson)
		{
			return JsonSerializer.DeserializeObject(instanceJson, delegate
			{
				return new ClientReport();
			}, delegate (ClientReport info, string key, string value)
			{
				info.DeserializeProperties(key, value);
			});
		}

		public static string ToJsonArray(ClientReport[] array)
		{
			// Each element is serialized with its own ToJson.
			return JsonSerializer.SerializeObjectArray<ClientReport>(array, report => report.ToJson());
		}

		public static ClientReport[] FromJsonArray(string arrayJson)
		{
			var array = JsonSerializer.DeserializeObjectArray(arrayJson, valueJson => FromJson(valueJson));
			// A null result from the array deserializer is returned as null; otherwise the
			// elements are copied into a new array.
			if (array == null)
			{
				return null;
			}
			return array.ToArray();
		}
	}
}
