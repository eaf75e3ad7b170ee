namespace VALMEBEX.BelneLio {
	using System.Collections.Generic;
	using System.Linq;

	/// <summary>
	/// Event batches are sent according to the webhook batch configuration.
	/// </summary>
	public class EventBatch {
		/// <summary>
		/// The list of events in a batch. 
		/// </summary>
		public EventInfo[] Events { get; set; }

		/// <summary>
		/// Serializes this instance to JSON.
		/// </summary>
		/// <returns>EventBatch in JSON.</returns>
		public string ToJson() {
			return ToJson(this);
		}

		/// <summary>
		/// Serializes a specified instance to JSON.
		/// </summary>
		/// <param name="instance">Instance to Serialize from.</param>
		public static string ToJson(EventBatch instance) {
			return JsonSerializer.SerializeObject(instance, delegate (EventBatch obj, Dictionary<string, string> jsonObject) {
				obj.SerializeProperties(jsonObject);
			});
		}

		/// <summary>
		/// De-serializes a JSON string to an instance of EventBatch.
		/// </summary>
		/// <param name="instanceJson">EventBatch Json string</param>
		/// <returns>EventBatch instance.</returns>
		public static EventBatch FromJson(string instanceJson) {
			return JsonSerializer.DeserializeObject(instanceJson, delegate {
				return new EventBatch();
			}, delegate (EventBatch obj, string key, string valueJson) {
				obj.DeserializeProperty(key, valueJson);
			});
		}

		protected void SerializeProperties(Dictionary<string, string> jsonObject) {
			if (Events != null) {
				jsonObject["batch"] = EventInfo.ToJsonArray(Events);
			}
		}

		/// <summary>
		/// De-serializes a particular property of this batch.
		/// </summary>
		/// <param name="key">Key to lookup</param>
		/// <param name="valueJson">valueJson</param>
		protected void DeserializeProperty(string key, string valueJson) {
			switch (key) {
				case "batch":
					Events = EventInfo.FromJsonArray(valueJson);
					break;
			}
		}

	}
}
