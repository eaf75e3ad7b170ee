/*
 * Describes one log message (level, tag, scope, message text, exception text, thread id) on top of
 * the Info base, and converts it to and from JSON. Both static methods go through the override
 * pair. ToJson has SerializeProperties fill the dictionary after the base class adds its own
 * entries. FromJson creates an empty instance and passes each key/value pair to
 * DeserializeProperties, where the base class sees every key first and this class handles its six
 * keys. Level has a private setter, so outside the class it is set only by reading JSON.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace VALMEBEX.BelneLio
{
	/// <summary>
	/// Info about a log messsage.
	/// </summary>
    public class LogEventInfo : Info
    {
		/// <summary>
		/// The level of the log message.
		/// </summary>
		public string Level { get; private set; }

		public string Tag { get; set; }
		public string Scope { get; set; }
		public string Message { get; set; }
		public string Exception { get; set; }
		/// <summary>
		/// ThreadId is a non-nullable long, so zero doubles as "not set". SerializeProperties omits
		/// a zero, and JSON without "threadId" leaves it 0.
		/// </summary>
		public long ThreadId { get; set; }

        public string ToJson()
        {
            // The instance form defers to the static ToJson.
            return ToJson(this);
        }

        protected override void SerializeProperties(Dictionary<string, string> jsonObject)
        {
            // Base entries are added first; this class then adds its own keys to the same
            // dictionary.
            base.SerializeProperties(jsonObject);
            // Each string is written only when non-null, so a null field and an absent key map to
            // each other on a round trip.
            if (Level != null)
            {
                jsonObject["level"] = JsonSerializer.SerializeString(Level);
            }
            if (Tag != null)
            {
                jsonObject["tag"] = JsonSerializer.SerializeString(Tag);
            }
            if (Scope != null)
            {
                jsonObject["scope"] = JsonSerializer.SerializeString(Scope);
            }
            if (Message != null)
            {
                jsonObject["message"] = JsonSerializer.SerializeString(Message);
            }
            if (Exception != null)
            {
                jsonObject["exception"] = JsonSerializer.SerializeString(Exception);
            }
            if (ThreadId != 0)
            {
                jsonObject["threadId"] = JsonSerializer.SerializeLong(ThreadId);
            }
        }

        protected override void DeserializeProperties(string key, string valueJson)
        {
            // The base class is given every key, including the ones handled below. Keys neither
            // side knows are ignored.
            base.DeserializeProperties(key, valueJson);
            switch (key)
            {
                case "level":
                    Level = JsonSerializer.DeserializeString(valueJson);
                    break;
                case "tag":
                    Tag = JsonSerializer.DeserializeString(valueJson);
                    break;
                case "scope":
                    Scope = JsonSerializer.DeserializeString(valueJson);
                    break;
                case "message":
                    Message = JsonSerializer.DeserializeString(valueJson);
                    break;
                case "exception":
                    Exception = JsonSerializer.DeserializeString(valueJson);
                    break;
                case "threadId":
                    // Takes .Value of the nullable result because ThreadId cannot hold null; a
                    // result with no value makes .Value throw InvalidOperationException.
                    ThreadId = JsonSerializer.DeserializeLong(valueJson).Value;
                    break;
            }
        }

		/// <summary>
		/// Convert the object to a JSON string.
		/// </summary>
		/// <param name="logEventInfo">The object to serialize.</param>
		/// <returns>The serialized JSON string.</returns>
		public static string ToJson(LogEventInfo logEventInfo)
        {
            // Serialization is delegated to the instance's SerializeProperties, so subclass and
            // base entries both appear.
            return JsonSerializer.SerializeObject(logEventInfo, delegate (LogEventInfo info, Dictionary<string, string> dict)
            {
                info.SerializeProperties(dict);
            });
        }

		/// <summary>
		/// Convert the object from a JSON string.
		/// </summary>
		/// <param name="logEventInfoJson">The JSON string to deserialize.</param>
		/// <returns>The deserialized LogEventInfo object.</returns>
		public static LogEventInfo FromJson(string logEventInfoJson)
        {
            // A fresh instance is created, then each key/value pair is applied to it in turn.
            return JsonSerializer.DeserializeObject<LogEventInfo>(logEventInfoJson, delegate ()
            {
                return new LogEventInfo();
            }, delegate (LogEventInfo info, string key, string value)
            {
                info.DeserializeProperties(key, value);
            });
        }
    }
}
