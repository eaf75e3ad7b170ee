/*
 * Holds the advice fields shared by every transport: a reconnect mode, an optional interval and an
 * optional host list. It maps these fields to and from JSON. Each setter also sets IsDirty, so
 * assigning a value, including during FromJson, marks the object as changed. The protected
 * reconnect helpers translate between the Reconnect enum and the strings "retry", "handshake" and
 * "none", and Advice reuses them for the same keys.
 */
using System;
using System.Collections.Generic;

namespace VALMEBEX.BelneLio.Signalling
{
    [Serializable]
    class BaseAdvice : Serializable
    {
        /// <summary>
        /// NotSet stands for "not provided": ToJson skips it, and DeserializeReconnect returns it
        /// for any unrecognized string.
        /// </summary>
        private Reconnect _Reconnect;
        /// <summary>
        /// Null means no interval was given, and ToJson then leaves out the "interval" key.
        /// </summary>
        private Nullable<int> _Interval;
        private string[] _Hosts;

        /// <summary>
        /// Starting explicitly from NotSet means a new advice writes no reconnect key until one is
        /// assigned.
        /// </summary>
        public BaseAdvice()
        {
            _Reconnect = Reconnect.NotSet;
        }

        public Reconnect Reconnect
        {
            get
            {
                return _Reconnect;
            }
            set
            {
                _Reconnect = value;

                // Every assignment sets IsDirty, even when the value is unchanged, because no
                // comparison is made.
                IsDirty = true;
            }
        }

        public Nullable<int> Interval
        {
            get
            {
                return _Interval;
            }
            set
            {
                _Interval = value;

                IsDirty = true;
            }
        }

        public string[] Hosts
        {
            get
            {
                return _Hosts;
            }
            set
            {
                _Hosts = value;

                IsDirty = true;
            }
        }

        public string ToJson()
        {
            return ToJson(this);
        }

        public static string ToJson(BaseAdvice baseAdvice)
        {
            // Keys are written only for values that are present, so an empty BaseAdvice serializes
            // with no fields.
            return JsonSerializer.SerializeObjectFast(baseAdvice, delegate(BaseAdvice obj, Dictionary<string, string> jsonObject)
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
            });
        }

        public static BaseAdvice FromJson(string baseAdviceJson)
        {
            // Deserialization goes through the property setters, so a parsed object has IsDirty
            // set when any recognized key was present.
            return JsonSerializer.DeserializeObjectFast(baseAdviceJson, () => new BaseAdvice(), delegate (BaseAdvice obj, string name, string valueJson)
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
                }
            });
        }

        /// <summary>
        /// The switch has no case for NotSet, so that value leaves reconnectKey null and passes
        /// null to SerializeString; ToJson never calls this with NotSet.
        /// </summary>
        protected static string SerializeReconnect(Reconnect reconnect)
        {
            string reconnectKey = null;
            switch (reconnect)
            {
                case Reconnect.Retry:
                    reconnectKey = "retry";
                    break;
                case Reconnect.Handshake:
                    reconnectKey = "handshake";
                    break;
                case Reconnect.None:
                    reconnectKey = "none";
                    break;
            }
            return JsonSerializer.SerializeString(reconnectKey);
        }

        /// <summary>
        /// The JSON string is decoded first and then matched exactly, including case. For example,
        /// "Retry" or any other text returns NotSet, which ToJson would then leave out.
        /// </summary>
        protected static Reconnect DeserializeReconnect(string reconnectJson)
        {
            switch (JsonSerializer.DeserializeString(reconnectJson))
            {
                case "retry":
                    return Reconnect.Retry;
                case "handshake":
                    return Reconnect.Handshake;
                case "none":
                    return Reconnect.None;
            }
            return Reconnect.NotSet;
        }
    }
}
