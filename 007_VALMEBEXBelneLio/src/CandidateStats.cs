/*
 * Defines the statistics record for a single candidate: its address, port, related address,
 * protocols, type and priority, with JSON round-tripping through the JsonSerializer callbacks.
 * Enums are written as text tokens through CandidateUtility. The Is* helpers and the obsolete
 * TurnProtocol are derived from other properties and are never serialized. IsEquivalent compares
 * the properties declared here.
 */
using System;
using System.Collections.Generic;
using JsonObject = System.Collections.Generic.Dictionary<string, string>;

namespace VALMEBEX.BelneLio
{
    public class CandidateStats : BaseStats, IEquivalent<CandidateStats>
    {
        public string IPAddress { get; internal set; }
        /// <summary>
        /// The constructor sets both ports to -1, but serialization omits a port only when it is 0.
        /// A fresh instance therefore writes "port" and "relatedPort" with the value -1.
        /// </summary>
        public int Port { get; internal set; }
        public string RelatedIPAddress { get; internal set; }
        public int RelatedPort { get; internal set; }

        public ProtocolType Protocol { get; internal set; }
        /// <summary>
        /// This is a read-only alias of RelayProtocol. It has no setter and no JSON key of its own.
        /// </summary>
        [Obsolete("Use RelayProtocol instead.")]
        public ProtocolType TurnProtocol { get { return RelayProtocol; } }
        public ProtocolType RelayProtocol { get; internal set; }
        public CandidateType Type { get; internal set; }
        public long Priority { get; internal set; }

        public bool IsRelayed { get { return Type == CandidateType.Relayed; } }
        /// <summary>
        /// Server-reflexive and peer-reflexive both count as reflexive. Unknown makes all three
        /// helpers false.
        /// </summary>
        public bool IsReflexive { get { return Type == CandidateType.ServerReflexive || Type == CandidateType.PeerReflexive; } }
        public bool IsHost { get { return Type == CandidateType.Host; } }

        public CandidateStats()
        {
            Port = -1;
            RelatedPort = -1;

            Protocol = ProtocolType.Unknown;
            RelayProtocol = ProtocolType.Unknown;
            Type = CandidateType.Unknown;
        }

        public string ToJson()
        {
            return ToJson(this);
        }

        public static string ToJson(CandidateStats candidate)
        {
            return JsonSerializer.SerializeObject(candidate, delegate (CandidateStats obj, JsonObject jsonObject)
            {
                obj.SerializeProperties(jsonObject);
            });
        }

        public static CandidateStats FromJson(string candidateJson)
        {
            return JsonSerializer.DeserializeObject(candidateJson, () => new CandidateStats(), delegate (CandidateStats obj, string key, string valueJson)
            {
                obj.DeserializeProperties(key, valueJson);
            });
        }

        public static string ToJsonArray(CandidateStats[] candidates)
        {
            return JsonSerializer.SerializeObjectArray(candidates, ToJson);
        }

        public static CandidateStats[] FromJsonArray(string candidatesJson)
        {
            List<CandidateStats> listOfCandidates = JsonSerializer.DeserializeObjectArray(candidatesJson, FromJson);

            if (listOfCandidates == null)
            {
                return null;
            }

            return listOfCandidates.ToArray();
        }

        /// <summary>
        /// Address strings are omitted when null. Protocol, type and priority are always written,
        /// and relayProtocol is written only for relayed candidates.
        /// </summary>
        protected override void SerializeProperties(JsonObject jsonObject)
        {
            base.SerializeProperties(jsonObject);

            if (IPAddress != null)
            {
                jsonObject["ipAddress"] = JsonSerializer.SerializeString(IPAddress);
            }

            if (Port != 0)
            {
                jsonObject["port"] = JsonSerializer.SerializeInteger(Port);
            }

            if (RelatedIPAddress != null)
            {
                jsonObject["relatedIPAddress"] = JsonSerializer.SerializeString(RelatedIPAddress);
            }

            if (RelatedPort != 0)
            {
                jsonObject["relatedPort"] = JsonSerializer.SerializeInteger(RelatedPort);
            }

            jsonObject["protocol"] = JsonSerializer.SerializeString(CandidateUtility.ProtocolTypeToString(Protocol));
            jsonObject["type"] = JsonSerializer.SerializeString(CandidateUtility.TypeToString(Type));
            // For any other type the relay protocol is dropped. A non-relayed candidate read back
            // through FromJson therefore has RelayProtocol Unknown, whatever it held before.
            if (Type == CandidateType.Relayed)
            {
                jsonObject["relayProtocol"] = JsonSerializer.SerializeString(CandidateUtility.ProtocolTypeToString(RelayProtocol));
            }

            jsonObject["priority"] = JsonSerializer.SerializeLong(Priority);
        }

        protected override void DeserializeProperties(string key, string valueJson)
        {
            base.DeserializeProperties(key, valueJson);

            switch (key)
            {
                case "ipAddress":
                    IPAddress = JsonSerializer.DeserializeString(valueJson);
                    break;
                case "port":
                    Port = JsonSerializer.DeserializeInteger(valueJson).Value;
                    break;
                // This key is read whatever the type is, and the order of keys in the JSON does
                // not matter.
                case "relayProtocol":
                    RelayProtocol = CandidateUtility.ProtocolTypeFromString(JsonSerializer.DeserializeString(valueJson));
                    break;
                case "relatedIPAddress":
                    RelatedIPAddress = JsonSerializer.DeserializeString(valueJson);
                    break;
                case "relatedPort":
                    RelatedPort = JsonSerializer.DeserializeInteger(valueJson).Value;
                    break;
                case "protocol":
                    Protocol = CandidateUtility.ProtocolTypeFromString(JsonSerializer.DeserializeString(valueJson));
                    break;
                case "type":
                    Type = CandidateUtility.TypeFromString(JsonSerializer.DeserializeString(valueJson));
                    break;
                case "priority":
                    // Nullable .Value throws if DeserializeLong or DeserializeInteger yields no
                    // value. The port cases above behave the same way.
                    Priority = JsonSerializer.DeserializeLong(valueJson).Value;
                    break;
            }
        }

        /// <summary>
        /// A null argument gives false. RelayProtocol is part of the comparison, but IsRelayed,
        /// IsReflexive and IsHost are not compared on their own because they follow from Type.
        /// </summary>
        public bool IsEquivalent(CandidateStats instance)
        {
            if (instance == null)
            {
                return false;
            }

            return instance.IPAddress == IPAddress &&
                instance.Port == Port &&
                instance.RelayProtocol == RelayProtocol &&
                instance.RelatedIPAddress == RelatedIPAddress &&
                instance.RelatedPort == RelatedPort &&
                instance.Protocol == Protocol &&
                instance.Type == Type &&
                instance.Priority == Priority;
        }
    }
}
