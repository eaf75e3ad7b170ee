/*
 * Keeps an ordered log of one connection's state changes and its signalling, ICE and DTLS
 * milestones, and turns it into a JSON report with diagnostics in ToString. Each Record method
 * appends a ConnectionStateRecord stamped with UTC wall-clock time and a millisecond stopwatch
 * value. First-candidate milestones are guarded by flags so only the first call of each is logged,
 * and renegotiation offers and answers are skipped. ToString replays the records: plain state
 * records become transitions, and flagged records become events under the latest transition. It
 * then infers the likely failure point from which milestones never appeared and serializes
 * everything through ConnectionStateJson.
 */
namespace VALMEBEX.BelneLio
{
    using Sdp;
    using System;
    using System.Collections.Generic;
    using System.Linq;

    public class ConnectionStateLedger
    {
        /// <summary>
        /// ToString replays records in insertion order, and the stopwatch differences between
        /// neighbouring records give the elapsed times.
        /// </summary>
        private readonly List<ConnectionStateRecord> _states = new List<ConnectionStateRecord>();

        /// <summary>
        /// Only the latest value is kept, and it is reported as a diagnostic when present.
        /// </summary>
        private string _receivedIceApplicationData = null;

        /// <summary>
        /// These three flags make the matching Record methods log only their first call, and
        /// nothing in this class resets them.
        /// </summary>
        private volatile bool _remoteCandidateSignaled = false;

        private volatile bool _peerReflexiveRemoteCandidateDiscovered = false;

        private volatile bool _remoteCandidateProcessed = false;

        private readonly string _connectionId;

        private readonly string _clientId;

        private readonly bool _client;

        private readonly string _connectionType;

        private readonly MediaProtocol _protocol;

        internal string TransportConnectionId { get; set; }

        /// <summary>
        /// Set by UpdateRttMain, and ToString reports its average, maximum and sample count.
        /// </summary>
        private CumulativeStatistics _cpRtt = null;

        /// <summary>
        /// Both certificate strings are used only in the diagnostic for a DTLS handshake that did
        /// not complete.
        /// </summary>
        private string _localCertificate64 = null;

        private string _localCertificateAsn1 = null;

        public ConnectionStateLedger(string connectionId, bool client, string connectionType,
            string clientId, MediaProtocol mediaProtocol)
        {
            _connectionId = connectionId;
            _client = client;
            _connectionType = connectionType;
            _protocol = mediaProtocol;
            _clientId = clientId;

            // Logging New here keeps the list non-empty and gives ToString an initial transition
            // to attach later events to.
            RecordConnectionState(ConnectionState.New);
        }

        public void RecordConnectionState(ConnectionState state)
        {
            // DateTime feeds only the ISO 8601 timestamps in the report, while TimeStamp drives
            // all elapsed-time arithmetic.
            this._states.Add(new ConnectionStateRecord()
            {
                State = state,
                DateTime = DateTime.UtcNow,
                TimeStamp = ManagedStopwatch.GetTimestampMillis()
            });
        }

        public void RecordReceivedIceApplicationData(string data)
        {
            _receivedIceApplicationData = data;
        }

        /// <summary>
        /// Sent tells an outgoing intent from a received one, and client-side non-Peer checks in
        /// ToString need both directions.
        /// </summary>
        public void RecordMediaIntent(ConnectionState state, bool sent)
        {
            this._states.Add(new ConnectionStateRecord()
            {
                State = state,
                MediaIntent = true,
                Sent = sent,
                DateTime = DateTime.UtcNow,
                TimeStamp = ManagedStopwatch.GetTimestampMillis()
            });
        }

        /// <summary>
        /// Renegotiation offers are dropped so the report reflects only the initial exchange, and
        /// RecordAnswer does the same.
        /// </summary>
        public void RecordOffer(ConnectionState state, bool sent, bool renegotiation)
        {
            if (!renegotiation)
            {
                this._states.Add(new ConnectionStateRecord()
                {
                    State = state,
                    Offer = true,
                    Sent = sent,
                    DateTime = DateTime.UtcNow,
                    TimeStamp = ManagedStopwatch.GetTimestampMillis()
                });
            }
        }

        public void RecordSignaledRemoteCandidate(ConnectionState state)
        {
            if (!_remoteCandidateSignaled)
            {
                _remoteCandidateSignaled = true;
                this._states.Add(new ConnectionStateRecord()
                {
                    State = state,
                    FirstRemoteCandidateSignaled = true,
                    DateTime = DateTime.UtcNow,
                    TimeStamp = ManagedStopwatch.GetTimestampMillis()
                });
            }
        }

        public void RecordLocalCertificate(string certificate64, string asn164)
        {
            _localCertificate64 = certificate64;
            _localCertificateAsn1 = asn164;
        }

        public void RecordProcessedRemoteCandidate(ConnectionState state)
        {
            if (!_remoteCandidateProcessed)
            {
                _remoteCandidateProcessed = true;
                this._states.Add(new ConnectionStateRecord()
                {
                    State = state,
                    FirstRemoteCandidateProcessed = true,
                    DateTime = DateTime.UtcNow,
                    TimeStamp = ManagedStopwatch.GetTimestampMillis()
                });
            }
        }

        /// <summary>
        /// No State is set here, so the record is told apart from a state change only by its flag.
        /// </summary>
        public void RecordPeerReflexiveRemoteCandidateDiscovered()
        {
            if (!_peerReflexiveRemoteCandidateDiscovered)
            {
                _peerReflexiveRemoteCandidateDiscovered = true;
                this._states.Add(new ConnectionStateRecord()
                {
                    FirstRemotePeerCandidateDiscovered = true,
                    DateTime = DateTime.UtcNow,
                    TimeStamp = ManagedStopwatch.GetTimestampMillis()
                });
            }
        }

        public void RecordDtlsConnecting()
        {
            this._states.Add(new ConnectionStateRecord()
            {
                DtlsConnecting = true,
                DateTime = DateTime.UtcNow,
                TimeStamp = ManagedStopwatch.GetTimestampMillis()
            });
        }

        public void RecordDtlsConnected()
        {
            this._states.Add(new ConnectionStateRecord()
            {
                DtlsConnected = true,
                DateTime = DateTime.UtcNow,
                TimeStamp = ManagedStopwatch.GetTimestampMillis()
            });
        }

        public void RecordActiveCandidatePairSet()
        {
            this._states.Add(new ConnectionStateRecord()
            {
                ActiveCandidatePairSet = true,
                DateTime = DateTime.UtcNow,
                TimeStamp = ManagedStopwatch.GetTimestampMillis()
            });
        }

        public void RecordActiveCandidatePairUnset()
        {
            this._states.Add(new ConnectionStateRecord()
            {
                ActiveCandidatePairUnset = true,
                DateTime = DateTime.UtcNow,
                TimeStamp = ManagedStopwatch.GetTimestampMillis()
            });
        }

        /// <summary>
        /// A non-empty error makes ToString treat this as an event named Error under the current
        /// transition rather than as a new state, even though State is set.
        /// </summary>
        public void RecordError(ConnectionState state, string error)
        {
            this._states.Add(new ConnectionStateRecord()
            {
                State = state,
                Error = error,
                DateTime = DateTime.UtcNow,
                TimeStamp = ManagedStopwatch.GetTimestampMillis()
            });
        }

        public void RecordAnswer(ConnectionState state, bool sent, bool renegotiation)
        {
            if (!renegotiation)
            {
                this._states.Add(new ConnectionStateRecord()
                {
                    State = state,
                    Answer = true,
                    Sent = sent,
                    DateTime = DateTime.UtcNow,
                    TimeStamp = ManagedStopwatch.GetTimestampMillis()
                });
            }
        }

        internal void UpdateRttMain(CumulativeStatistics stats)
        {
            _cpRtt = stats;
        }

        /// <summary>
        /// Builds the report in three stages: it replays the records into transitions and events,
        /// derives diagnostics from what was and wasn't seen, then serializes.
        /// </summary>
        public override string ToString()
        {
            var states = this._states.ToArray();
            // The constructor's New record prevents an empty log in practice, but an empty one
            // would yield an empty JSON object.
            if (states == null || states.Length == 0)
                return "{}";

            var connectionStateJson = new ConnectionStateJson() { ConnectionId = _connectionId, ClientId = _clientId };

            // The flags below remember which milestones appeared anywhere in the log, and they
            // drive the diagnostics after the loop.
            StateTransition currentTransition = null;
            var mediaIntentSent = false;
            var mediaIntentReceived = false;
            var firstRemoteCandidateSignaledOrProcessedOrPrflx = false;
            var activeCandidatePairSet = false;
            var offerSeen = false;
            var answerSeen = false;
            var connected = false;
            var dtlsConnected = false;
            long totalElapsedTime = 0;
            var currentState = "unknown";

            for (var i = 0; i < states.Length; i++)
            {
                var s = states[i];
                long incrementalTime = 0;
                // Times are stopwatch milliseconds between neighbouring records; for example,
                // stamps 1000, 1040 and 1100 give incremental times 0, 40 and 60 and totals 0, 40
                // and 100.
                if (i > 0)
                {
                    incrementalTime = s.TimeStamp - states[i - 1].TimeStamp;
                    totalElapsedTime += incrementalTime;
                }

                // Intent, offer and answer flags are taken from every record, even one with no
                // transition to attach to.
                if (s.MediaIntent)
                {
                    if (s.Sent)
                        mediaIntentSent = true;
                    else
                        mediaIntentReceived = true;
                }
                else if (s.Offer)
                    offerSeen = true;
                else if (s.Answer)
                    answerSeen = true;

                // A record with no milestone flag and no error is a pure state change, so it opens
                // a new transition that later events attach to.
                if (!s.MediaIntent && !s.Offer && !s.Answer &&
                    !s.FirstRemoteCandidateSignaled && !s.FirstRemoteCandidateProcessed &&
                    !s.FirstRemotePeerCandidateDiscovered &&
                    !s.ActiveCandidatePairSet && !s.ActiveCandidatePairUnset &&
                    !s.DtlsConnecting && !s.DtlsConnected &&
                    string.IsNullOrEmpty(s.Error))
                {
                    currentTransition = new StateTransition()
                    {
                        State = s.ConnectionStateString,
                        Timestamp = Iso8601Timestamp.DateTimeToIso8601(s.DateTime),
                        IncrementalTime = incrementalTime,
                        TotalElapsedTime = totalElapsedTime
                    };

                    connectionStateJson.AddStateTransition(currentTransition);
                    // currentState is kept so that an unset candidate pair during Closing can be
                    // suppressed below.
                    currentState = s.ConnectionStateString;
                    // Reaching Connected later suppresses the DTLS handshake diagnostic.
                    if (s.State == ConnectionState.Connected)
                        connected = true;
                }
                else if (currentTransition != null)
                {
                    // Each Record method sets at most one flag, so a record reaching the final
                    // else is an error record. The candidate, pair and DTLS flags are noted only
                    // in this branch.
                    var eventType = string.Empty;
                    if (s.MediaIntent)
                        eventType = "Media_Intent_" + (s.Sent ? "Sent" : "Received");
                    else if (s.Offer)
                        eventType = "SDP_Offer_" + (s.Sent ? "Sent" : "Received");
                    else if (s.Answer)
                        eventType = "SDP_Answer_" + (s.Sent ? "Sent" : "Received");
                    else if (s.FirstRemoteCandidateSignaled)
                    {
                        firstRemoteCandidateSignaledOrProcessedOrPrflx = true;
                        eventType = "First_Remote_Candidate_Signaled";
                    }
                    else if (s.FirstRemoteCandidateProcessed)
                    {
                        firstRemoteCandidateSignaledOrProcessedOrPrflx = true;
                        eventType = "First_Remote_Candidate_Processed";
                    }
                    else if (s.FirstRemotePeerCandidateDiscovered)
                    {
                        firstRemoteCandidateSignaledOrProcessedOrPrflx = true;
                        eventType = "First_Remote_Peer_Reflexive_Candidate_Discovered";
                    }
                    else if (s.ActiveCandidatePairSet)
                    {
                        activeCandidatePairSet = true;
                        eventType = "Active_Candidate_Pair_Set";
                    }
                    else if (s.ActiveCandidatePairUnset)
                        eventType = "Active_Candidate_Pair_Unset";
                    else if (s.DtlsConnecting)
                        eventType = "DTLS_Connecting";
                    else if (s.DtlsConnected)
                    {
                        dtlsConnected = true;
                        eventType = "DTLS_Connected";
                    }
                    else
                        eventType = "Error";

                    // An active candidate pair being unset while the
                    // connection is already closing is not recorded as an event.
                    var isCurrentStateClosing = currentState.Trim() == "Closing";
                    // The comparison trims currentState and needs an exact, case-sensitive match
                    // with Closing.
                    var isActiveCandidatePairRemoved = s.ActiveCandidatePairUnset;

                    if (!isCurrentStateClosing || !isActiveCandidatePairRemoved)
                    {
                        var stateEvent = new StateTransitionEvent()
                        {
                            Type = eventType,
                            Timestamp = Iso8601Timestamp.DateTimeToIso8601(s.DateTime),
                            IncrementalTime = incrementalTime,
                            TotalElapsedTime = totalElapsedTime
                        };
                        currentTransition.AddEvent(stateEvent);
                    }
                }
            }

            // identify what went wrong. this is easy to detect on the client
            // that started the connection and this parses it on the remote
            // client.
            var foundError = false;
            // Client-side checks stop at the first missing step, so at most one diagnostic is
            // added; for example, an intent sent and answered but no offer gives only the offer
            // message. Peer connections skip the intent-response check and phrase offer and answer
            // messages as sent or received. Non-WebRTC clients get no signalling check.
            if (_client)
            {
                if (_protocol == MediaProtocol.WebRTC)
                {
                    if (!mediaIntentSent)
                    {
                        foundError = true;
                        connectionStateJson.AddDiagnostic("Media Intent was never sent. Connection could not be established.");
                    }
                    else if (!mediaIntentReceived && _connectionType != ConnectionType.Peer)
                    {
                        foundError = true;
                        connectionStateJson.AddDiagnostic("Media Intent response was never received. Connection could not be established.");
                    }
                    else if (!offerSeen)
                    {
                        if (_connectionType == ConnectionType.Peer)
                        {
                            foundError = true;
                            connectionStateJson.AddDiagnostic("No SDP Offer sent or received. Connection could not be established.");
                        }
                        else
                        {
                            foundError = true;
                            connectionStateJson.AddDiagnostic("No SDP Offer sent. Connection could not be established.");
                        }
                    }
                    else if (!answerSeen)
                    {
                        if (_connectionType == ConnectionType.Peer)
                        {
                            foundError = true;
                            connectionStateJson.AddDiagnostic("No SDP Answer sent or received. Connection could not be established.");
                        }
                        else
                        {
                            foundError = true;
                            connectionStateJson.AddDiagnostic("No SDP Answer received. Connection could not be established.");
                        }
                    }
                }
            }
            else
            {
                // The non-client side checks only the offer and then the answer, whatever the
                // protocol.
                if (!offerSeen)
                {
                    foundError = true;
                    connectionStateJson.AddDiagnostic("No SDP Offer received. Connection could not be established.");
                }
                else if (!answerSeen)
                {
                    foundError = true;
                    connectionStateJson.AddDiagnostic("No SDP Answer generated. Connection could not be established.");
                }
            }

            // Transport diagnostics, RTT statistics and ICE application data are all skipped when
            // the platform's source language is TypeScript.
            if (Platform.Instance.SourceLanguage != SourceLanguage.TypeScript)
            {
                if (_protocol == MediaProtocol.WebRTC &&
                    !foundError)
                {
                    // Transport checks run only when signalling looked complete, in the order
                    // candidates, candidate pair, DTLS. A log that reached Connected gets no DTLS
                    // diagnostic even without a DTLS_Connected record.
                    if (!firstRemoteCandidateSignaledOrProcessedOrPrflx && !activeCandidatePairSet)
                    {
                        connectionStateJson.AddDiagnostic("No remote candidates received or discovered. Connection could not be established.");
                    }
                    else if (!activeCandidatePairSet)
                    {
                        connectionStateJson.AddDiagnostic("No active candidate pair set: no ICE connectivity on the known routes. Connection could not be established.");
                    }
                    else if (!dtlsConnected && !connected)
                    {
                        // Without a recorded certificate the message says none was generated, and
                        // the ASN1 part is only ever added alongside the base64 certificate.
                        var localCertificateDiagnostic = "Local DTLS certificate not generated.";
                        if (_localCertificate64 != null)
                        {
                            localCertificateDiagnostic = "Local DTLS Certificate: " + _localCertificate64 + ".";
                            if (_localCertificateAsn1 != null)
                                localCertificateDiagnostic += " ASN1: " + _localCertificateAsn1 + ".";
                        }

                        connectionStateJson.AddDiagnostic("DTLS handshake not completed. Connection could not be established. " + localCertificateDiagnostic);
                    }
                }

                // RTT statistics are added even when a failure was found; an average of 620
                // appends the high-RTT note, while exactly 500 does not.
                if (_cpRtt != null)
                {
                    var rttStats = "Round Trip Time: avg: " + _cpRtt.Average + ", max: " + _cpRtt.Maximum + ", samples: " + _cpRtt.Count + ".";
                    if (_cpRtt.Average > 500)
                        rttStats += " High connection round trip times observed.";

                    connectionStateJson.AddDiagnostic(rttStats);
                }

                if (_receivedIceApplicationData != null)
                {
                    connectionStateJson.AddDiagnostic("Received ICE Application Data while connecting: " + _receivedIceApplicationData);
                }
            }

            // Diagnostics stays null until this copies the list, and without it the serializer
            // would leave diagnostics out.
            connectionStateJson.CompleteDiagnostics();

            // serialize to json.
            return JsonSerializer.SerializeObject(connectionStateJson, (obj, jsonObject) =>
            {
                // Every value placed in these dictionaries is already JSON text, so nested
                // transitions and events are serialized to strings first and embedded raw.
                jsonObject["connectionId"] = JsonSerializer.SerializeString(obj.ConnectionId);
                jsonObject["clientId"] = JsonSerializer.SerializeString(obj.ClientId);

                var children = new List<string>();
                foreach (var child in obj.StateTransitions)
                {
                    children.Add(
                        JsonSerializer.SerializeObject(child, (StateTransition t, Dictionary<string, string> tJson) =>
                    {
                        tJson["state"] = JsonSerializer.SerializeString(t.State);
                        tJson["timestamp"] = JsonSerializer.SerializeString(t.Timestamp);
                        tJson["incrementalTime"] = JsonSerializer.SerializeLong(t.IncrementalTime);
                        tJson["totalElapsedTime"] = JsonSerializer.SerializeLong(t.TotalElapsedTime);

                        var events = new List<string>();
                        foreach (var ev in t.Events)
                            events.Add(JsonSerializer.SerializeObject(ev, (StateTransitionEvent e, Dictionary<string, string> eJson) =>
                            {
                                eJson["type"] = JsonSerializer.SerializeString(e.Type);
                                eJson["timestamp"] = JsonSerializer.SerializeString(e.Timestamp);
                                eJson["incrementalTime"] = JsonSerializer.SerializeLong(e.IncrementalTime);
                                eJson["totalElapsedTime"] = JsonSerializer.SerializeLong(e.TotalElapsedTime);
                            }));

                        // Empty event lists, transition lists and diagnostics leave out their keys
                        // instead of writing empty arrays.
                        if (events.Count > 0)
                            tJson["events"] = JsonSerializer.SerializeRawArray(events.ToArray());
                    }));
                }

                if (children.Count > 0)
                    jsonObject["stateTransitions"] = JsonSerializer.SerializeRawArray(children.ToArray());

                if (obj.Diagnostics != null && obj.Diagnostics.Length != 0)
                    jsonObject["diagnostics"] = JsonSerializer.SerializeStringArray(obj.Diagnostics);
            });
        }
    }
}
