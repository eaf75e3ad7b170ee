/*
 * Defines one candidate-pair statistics record and converts it to and from JSON through the shared
 * JsonSerializer helpers. ToJson and FromJson pass the SerializeProperties and
 * DeserializeProperties overrides to the serializer as callbacks, and both overrides call
 * BaseStats first, so inherited keys are handled before the keys declared here. The state enum
 * goes through CandidateUtility as a text token, while counters and round-trip times are written
 * as numbers. IsEquivalent compares two records by the properties declared in this class.
 */
using System.Collections.Generic;
using JsonObject = System.Collections.Generic.Dictionary<string, string>;

namespace VALMEBEX.BelneLio
{
    public class CandidatePairStats : BaseStats, IEquivalent<CandidatePairStats>
    {
        public string TransportId { get; internal set; }
        public string LocalCandidateId { get; internal set; }
        public string RemoteCandidateId { get; internal set; }

        /// <summary>
        /// The constructor sets this to New, and that value remains after FromJson when the JSON
        /// has no "state" key or an unrecognised token.
        /// </summary>
        public CandidatePairState State { get; internal set; }
        public long Priority { get; internal set; }
        public bool Nominated { get; internal set; }

        public long BytesSent { get; internal set; }
        public long BytesReceived { get; internal set; }

        public long RequestsSent { get; internal set; }
        public long RequestsReceived { get; internal set; }
        public long ResponsesSent { get; internal set; }
        public long ResponsesReceived { get; internal set; }
        public long ConsentRequestsSent { get; internal set; }
        public long ConsentRequestsReceived { get; internal set; }
        public long ConsentResponsesSent { get; internal set; }
        public long ConsentResponsesReceived { get; internal set; }

        /// <summary>
        /// Both round-trip times are int, unlike the long counters, so they go through
        /// SerializeInteger and DeserializeInteger.
        /// </summary>
        public int TotalRoundTripTime { get; internal set; }
        public int CurrentRoundTripTime { get; internal set; }

        public CandidatePairStats()
        {
            State = CandidatePairState.New;
        }

        public string ToJson()
        {
            return ToJson(this);
        }

        /// <summary>
        /// The callback runs inside this class, so it can call the protected SerializeProperties on
        /// the instance the serializer passes in.
        /// </summary>
        public static string ToJson(CandidatePairStats candidatePair)
        {
            return JsonSerializer.SerializeObject(candidatePair, delegate (CandidatePairStats obj, JsonObject jsonObject)
            {
                obj.SerializeProperties(jsonObject);
            });
        }

        /// <summary>
        /// The factory builds each object through the public constructor, so State starts as New
        /// before any key is applied. Each key and its raw JSON value are then passed to
        /// DeserializeProperties.
        /// </summary>
        public static CandidatePairStats FromJson(string candidatePairJson)
        {
            return JsonSerializer.DeserializeObject(candidatePairJson, () => new CandidatePairStats(), delegate (CandidatePairStats obj, string key, string valueJson)
            {
                obj.DeserializeProperties(key, valueJson);
            });
        }

        public static string ToJsonArray(CandidatePairStats[] candidatePairs)
        {
            return JsonSerializer.SerializeObjectArray(candidatePairs, ToJson);
        }

        /// <summary>
        /// A null list from the array deserializer is returned as null, not as an empty array, so
        /// callers must check for null.
        /// </summary>
        public static CandidatePairStats[] FromJsonArray(string candidatePairsJson)
        {
            List<CandidatePairStats> listOfCandidatePair = JsonSerializer.DeserializeObjectArray(candidatePairsJson, FromJson);

            if (listOfCandidatePair == null)
            {
                return null;
            }

            return listOfCandidatePair.ToArray();
        }

        /// <summary>
        /// The base keys are written first. Only the three id strings are skipped when null; every
        /// other property is written every time, so a new pair writes bytesSent as 0 and state as
        /// "new".
        /// </summary>
        protected override void SerializeProperties(JsonObject jsonObject)
        {
            base.SerializeProperties(jsonObject);

            if (TransportId != null)
            {
                jsonObject["transportId"] = JsonSerializer.SerializeString(TransportId);
            }

            if (LocalCandidateId != null)
            {
                jsonObject["localCandidateId"] = JsonSerializer.SerializeString(LocalCandidateId);
            }

            if (RemoteCandidateId != null)
            {
                jsonObject["remoteCandidateId"] = JsonSerializer.SerializeString(RemoteCandidateId);
            }

            // CandidatePairStateToString returns null for a value outside the named states, and
            // that null is what SerializeString then receives.
            jsonObject["state"] = JsonSerializer.SerializeString(CandidateUtility.CandidatePairStateToString(State));

            jsonObject["priority"] = JsonSerializer.SerializeLong(Priority);

            jsonObject["nominated"] = JsonSerializer.SerializeBoolean(Nominated);

            jsonObject["bytesSent"] = JsonSerializer.SerializeLong(BytesSent);
            jsonObject["bytesReceived"] = JsonSerializer.SerializeLong(BytesReceived);

            jsonObject["requestsSent"] = JsonSerializer.SerializeLong(RequestsSent);
            jsonObject["requestsReceived"] = JsonSerializer.SerializeLong(RequestsReceived);
            jsonObject["responsesSent"] = JsonSerializer.SerializeLong(ResponsesSent);
            jsonObject["responsesReceived"] = JsonSerializer.SerializeLong(ResponsesReceived);
            jsonObject["consentRequestsSent"] = JsonSerializer.SerializeLong(ConsentRequestsSent);
            jsonObject["consentRequestsReceived"] = JsonSerializer.SerializeLong(ConsentRequestsReceived);
            jsonObject["consentResponsesSent"] = JsonSerializer.SerializeLong(ConsentResponsesSent);
            jsonObject["consentResponsesReceived"] = JsonSerializer.SerializeLong(ConsentResponsesReceived);

            jsonObject["totalRoundTripTime"] = JsonSerializer.SerializeInteger(TotalRoundTripTime);
            jsonObject["currentRoundTripTime"] = JsonSerializer.SerializeInteger(CurrentRoundTripTime);
        }

        /// <summary>
        /// The base handles every key first and this switch handles the rest. Keys that match no
        /// case are ignored here, and properties whose keys are missing keep their constructed
        /// values.
        /// </summary>
        protected override void DeserializeProperties(string key, string valueJson)
        {
            base.DeserializeProperties(key, valueJson);

            switch (key)
            {
                case "transportId":
                    TransportId = JsonSerializer.DeserializeString(valueJson);
                    break;
                case "localCandidateId":
                    LocalCandidateId = JsonSerializer.DeserializeString(valueJson);
                    break;
                case "remoteCandidateId":
                    RemoteCandidateId = JsonSerializer.DeserializeString(valueJson);
                    break;
                case "state":
                    State = CandidateUtility.CandidatePairStateFromString(JsonSerializer.DeserializeString(valueJson));
                    break;
                case "priority":
                    // Nullable .Value throws InvalidOperationException when DeserializeLong yields
                    // no value. The same holds for every numeric and boolean case below, so these
                    // keys need a usable value.
                    Priority = JsonSerializer.DeserializeLong(valueJson).Value;
                    break;
                case "nominated":
                    Nominated = JsonSerializer.DeserializeBoolean(valueJson).Value;
                    break;
                case "bytesSent":
                    BytesSent = JsonSerializer.DeserializeLong(valueJson).Value;
                    break;
                case "bytesReceived":
                    BytesReceived = JsonSerializer.DeserializeLong(valueJson).Value;
                    break;
                case "requestsSent":
                    RequestsSent = JsonSerializer.DeserializeLong(valueJson).Value;
                    break;
                case "requestsReceived":
                    RequestsReceived = JsonSerializer.DeserializeLong(valueJson).Value;
                    break;
                case "responsesSent":
                    ResponsesSent = JsonSerializer.DeserializeLong(valueJson).Value;
                    break;
                case "responsesReceived":
                    ResponsesReceived = JsonSerializer.DeserializeLong(valueJson).Value;
                    break;
                case "consentRequestsSent":
                    ConsentRequestsSent = JsonSerializer.DeserializeLong(valueJson).Value;
                    break;
                case "consentRequestsReceived":
                    ConsentRequestsReceived = JsonSerializer.DeserializeLong(valueJson).Value;
                    break;
                case "consentResponsesSent":
                    ConsentResponsesSent = JsonSerializer.DeserializeLong(valueJson).Value;
                    break;
                case "consentResponsesReceived":
                    ConsentResponsesReceived = JsonSerializer.DeserializeLong(valueJson).Value;
                    break;
                case "totalRoundTripTime":
                    TotalRoundTripTime = JsonSerializer.DeserializeInteger(valueJson).Value;
                    break;
                case "currentRoundTripTime":
                    CurrentRoundTripTime = JsonSerializer.DeserializeInteger(valueJson).Value;
                    break;
            }
        }

        /// <summary>
        /// A null argument gives false. Strings are compared with ==, which compares by value, so
        /// two null ids count as equal. Nothing inherited from BaseStats is compared.
        /// </summary>
        public bool IsEquivalent(CandidatePairStats instance)
        {
            if (instance == null)
            {
                return false;
            }

            return instance.TransportId == TransportId &&
                   instance.LocalCandidateId == LocalCandidateId &&
                   instance.RemoteCandidateId == RemoteCandidateId &&
                   instance.State == State &&
                   instance.Priority == Priority &&
                   instance.Nominated == Nominated &&
                   instance.BytesSent == BytesSent &&
                   instance.BytesReceived == BytesReceived &&
                   instance.RequestsSent == RequestsSent &&
                   instance.RequestsReceived == RequestsReceived &&
                   instance.ResponsesSent == ResponsesSent &&
                   instance.ResponsesReceived == ResponsesReceived &&
                   instance.ConsentRequestsSent == ConsentRequestsSent &&
                   instance.ConsentRequestsReceived == ConsentRequestsReceived &&
                   instance.ConsentResponsesSent == ConsentResponsesSent &&
                   instance.ConsentResponsesReceived == ConsentResponsesReceived &&
                   instance.TotalRoundTripTime == TotalRoundTripTime &&
                   instance.CurrentRoundTripTime == CurrentRoundTripTime;
        }
    }
}
