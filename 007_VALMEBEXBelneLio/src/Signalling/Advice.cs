/*
 * Extends the shared advice fields (hosts, interval, reconnect) with three optional per-transport
 * advice objects and converts the whole set to and from JSON. ToJson writes only the members that
 * are set, and nests each transport advice through BaseAdvice.ToJson. FromJson fills a fresh
 * Advice key by key and passes each transport object to BaseAdvice.FromJson. A key that is absent
 * leaves its member at the default, null or Reconnect.NotSet, and ToJson then skips that member.
 */
using System;
using System.Collections.Generic;

namespace VALMEBEX.BelneLio.Signalling
{
    [Serializable]
    class Advice : BaseAdvice
    {
        /// <summary>
        /// Optional advice for the websocket transport; when it is null, no "websocket" key is
        /// written.
        /// </summary>
        public BaseAdvice WebSocket { get; set; }

        public BaseAdvice LongPolling { get; set; }

        public BaseAdvice CallbackPolling { get; set; }

        public string ToJson()
        {
            return ToJson(this);
        }

        public static string ToJson(Advice advice)
        {
            // Each member is guarded so that only present values become JSON keys;
            // Reconnect.NotSet counts as absent, which matches the default set by the BaseAdvice
            // constructor.
            return JsonSerializer.SerializeObjectFast(advice, delegate (Advice obj, Dictionary<string, string> jsonObject)
            {
                if (obj.Hosts != null)
                {
                    jsonObject["hosts"] = JsonSerializer.SerializeStringArray(obj.Hosts);
                }
                if (obj.Interval.HasValue)
                {
                    jsonObject["interval"] = JsonSerializer.SerializeInteger(obj.Interval);
                }
                if (obj.Reconnect != Reconnect.NotSet)
                {
                    jsonObject["reconnect"] = SerializeReconnect(obj.Reconnect);
                }
                if (obj.WebSocket != null)
                {
                    // Nested transport advice is serialized as a BaseAdvice, so only its hosts,
                    // interval and reconnect fields appear and it cannot carry transport children
                    // of its own.
                    jsonObject["websocket"] = BaseAdvice.ToJson(obj.WebSocket);
                }
                if (obj.LongPolling != null)
                {
                    jsonObject["long-polling"] = BaseAdvice.ToJson(obj.LongPolling);
                }
                if (obj.CallbackPolling != null)
                {
                    jsonObject["callback-polling"] = BaseAdvice.ToJson(obj.CallbackPolling);
                }
            });
        }

        public static Advice FromJson(string adviceJson)
        {
            // Keys that match no case fall through the switch with no effect, so extra fields in
            // incoming advice are ignored.
            return JsonSerializer.DeserializeObjectFast(adviceJson, () => new Advice(), delegate (Advice obj, string name, string valueJson)
            {
                switch (name)
                {
                    case "hosts":
                        obj.Hosts = JsonSerializer.DeserializeStringArray(valueJson);
                        break;
                    case "interval":
                        obj.Interval = JsonSerializer.DeserializeInteger(valueJson);
                        break;
                    case "reconnect":
                        obj.Reconnect = DeserializeReconnect(valueJson);
                        break;
                    case "websocket":
                        // Transport entries are parsed as BaseAdvice rather than Advice, so any
                        // transport keys nested inside them are ignored by that parser's switch.
                        obj.WebSocket = BaseAdvice.FromJson(valueJson);
                        break;
                    case "long-polling":
                        obj.LongPolling = BaseAdvice.FromJson(valueJson);
                        break;
                    case "callback-polling":
                        obj.CallbackPolling = BaseAdvice.FromJson(valueJson);
                        break;
                }
            });
        }
    }
}
