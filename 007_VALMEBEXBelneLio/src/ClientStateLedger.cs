/*
 * Keeps a timestamped list of a client's states and renders it as a JSON report. Each record
 * stores both a UTC wall-clock time, used for the ISO 8601 text, and a stopwatch timestamp, used
 * for the elapsed-time arithmetic. ToString walks the records in insertion order, computes
 * per-step and cumulative times, and adds a diagnostic when the client never reached Registered.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace VALMEBEX.BelneLio
{
    /// <summary>
    /// A helper object used to track a reference's states and transitions.
    /// </summary>
    public class ClientStateLedger
    {
        private readonly string _clientId;
        private readonly string _externalId;
        private readonly List<ClientStateRecord> _states = new List<ClientStateRecord>();

        public ClientStateLedger(string clientId, string externalId)
        {
            _clientId = clientId;
            _externalId = externalId;
            // Seeding with New gives every ledger one record from the start, so the first reported
            // transition is always New with zero times.
            RecordClientState(ClientState.New);
        }

        /// <summary>
        /// Adds a state record in this ledger.
        /// </summary>
        public void RecordClientState(ClientState state)
        {
            _states.Add(new ClientStateRecord()
            {
                State = state,
                DateTime = System.DateTime.UtcNow,
                TimeStamp = ManagedStopwatch.GetTimestampMillis()
            });
        }

        public override string ToString()
        {
            // Works on an array copy so the loop sees a fixed set of records for this call.
            var clientStateRecords = _states.ToArray();
            if (clientStateRecords.Length == 0)
            {
                return "{}";
            }

            // A null external id is reported as N/A rather than being left out.
            var clientState = new ClientStateJson
            {
                ClientId = _clientId,
                ExternalId = _externalId ?? "N/A"
            };

            var connected = false;
            var totalElapsedTime = (long)0;
            for (var idx = 0; idx < clientStateRecords.Length; idx++)
            {
                var stateRecord = clientStateRecords[idx];
                var incrementalTime = (long)0;
                if (idx > 0)
                {
                    // Each step's time is the stopwatch difference from the previous record;
                    // timestamps 1000, 1250 and 1400 give increments 0, 250 and 150 and totals 0,
                    // 250 and 400.
                    incrementalTime = stateRecord.TimeStamp - clientStateRecords[idx - 1].TimeStamp;
                    totalElapsedTime += incrementalTime;
                }

                // A Registered record anywhere in the history counts, even if later records are
                // Unregistering or Unregistered.
                if (stateRecord.State == ClientState.Registered)
                {
                    connected = true;
                }

                var stateTransition = new ClientStateTransition()
                {
                    State = stateRecord.ClientStateString,
                    Timestamp = Iso8601Timestamp.DateTimeToIso8601(stateRecord.DateTime),
                    IncrementalTime = incrementalTime,
                    TotalElapsedTime = totalElapsedTime
                };
                clientState.AddStateTransition(stateTransition);
            }

            if (!connected)
            {
                clientState.AddDiagnostic("Client never registered. No connections could ever be established.");
            }

            clientState.CompleteDiagnostics();

            // Fields are written by hand: each transition is serialized to a JSON string first and
            // embedded raw, and the stateTransitions and diagnostics keys are omitted when empty.
            return JsonSerializer.SerializeObject(clientState, (obj, jsonObject) =>
            {
                jsonObject["clientId"] = JsonSerializer.SerializeString(obj.ClientId);
                jsonObject["externalId"] = JsonSerializer.SerializeString(obj.ExternalId);
                var transitions = new List<string>();
                foreach (var transition in obj.StateTransitions)
                {
                    transitions.Add(JsonSerializer.SerializeObject(transition, (t, tJson) =>
                    {
                        tJson["state"] = JsonSerializer.SerializeString(t.State);
                        tJson["timestamp"] = JsonSerializer.SerializeString(t.Timestamp);
                        tJson["incrementalTime"] = JsonSerializer.SerializeLong(t.IncrementalTime);
                        tJson["totalElapsedTime"] = JsonSerializer.SerializeLong(t.TotalElapsedTime);
                    }));
                }

                if (transitions.Count > 0)
                {
                    jsonObject["stateTransitions"] = JsonSerializer.SerializeRawArray(transitions.ToArray());
                }

                if (obj.Diagnostics != null && obj.Diagnostics.Length > 0)
                {
                    jsonObject["diagnostics"] = JsonSerializer.SerializeStringArray(obj.Diagnostics);
                }
            });
        }
    }
}
