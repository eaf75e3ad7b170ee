using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace VALMEBEX.BelneLio.Ice {
    /// <summary>
    /// This holds the ICE check list as three collections under one shared lock. The ordinary list
    /// is kept in descending priority, with a hash keyed by the pair's type-less string. A
    /// triggered queue is served first. Pairs awaiting relay permission responses are keyed the
    /// same way.
    /// </summary>
    internal class CheckList {

        private readonly CandidatePairSynchronizedList _OrdinaryCheckList;

        private readonly CandidatePairSynchronizedHash _OrdinaryCheckListHash;

        private readonly CandidatePairSynchronizedHash _WaitingForPermissionRequestResponseHash;

        private object _Lock;

        #region Constructors

        public CheckList(object lockObject) {
            _Lock = lockObject;
            _OrdinaryCheckList = new CandidatePairSynchronizedList(lockObject);
            _OrdinaryCheckListHash = new CandidatePairSynchronizedHash(lockObject);
            _WaitingForPermissionRequestResponseHash = new CandidatePairSynchronizedHash(lockObject);
        }

        #endregion

        #region Properties

        /// <summary>
        /// This will purposefully return a copy of the candidate pairs. This way we can ensure
        /// all pairs are captured as part of a single potential permission request. While this
        /// won't be perfect as the receiver thread may alter the check list before the permission
        /// request is sent, it will still be better than the previous implementation.
        /// </summary>
        public CandidatePair[] CandidatePairs {
            get {
                var pairArray = new List<CandidatePair>();
                lock (_Lock) {
                    pairArray.AddRange(_OrdinaryCheckList.Values);
                    foreach (var pair in _TriggeredCheckList) {
                        // A triggered or waiting pair whose key is already in the ordinary list is
                        // skipped, so each key appears once and the ordinary entry wins.
                        if (_OrdinaryCheckListHash.ContainsKey(pair.ToStringNoType()) == false) {
                            pairArray.Add(pair);
                        }
                    }
                    foreach (var pair in _WaitingForPermissionRequestResponseHash.Values) {
                        if (_OrdinaryCheckListHash.ContainsKey(pair.ToStringNoType()) == false) {
                            pairArray.Add(pair);
                        }
                    }
                }
                return pairArray.ToArray();
            }
        }

        #endregion

        #region Methods

        private List<CandidatePair> _TriggeredCheckList = new List<CandidatePair>();

        /// <summary>
        /// Each pair is stopped before its collection is emptied, so no pair keeps running after it
        /// is dropped.
        /// </summary>
        public void Clear() {
            lock (_Lock) {
                foreach (var candidatePair in _TriggeredCheckList) {
                    candidatePair.Stop();
                }
                _TriggeredCheckList.Clear();
                foreach (var candidatePair in _OrdinaryCheckList.Values) {
                    candidatePair.Stop();
                }
                _OrdinaryCheckList.Clear();
                _OrdinaryCheckListHash.Clear();
                foreach (var candidatePair in _WaitingForPermissionRequestResponseHash.Values) {
                    candidatePair.Stop();
                }
                _WaitingForPermissionRequestResponseHash.Clear();
            }
        }

        public CandidatePair GetWaitingCandidatePair() {
            CandidatePair waitingCandidatePair = null;
            var i = 0;
            var pairToReturn = false;
            lock (_Lock) {
                var pairsToRemove = new List<CandidatePair>();
                // This scans from the front. Every pair before the first Waiting one is discarded
                // along with it, so a pair that is no longer Waiting never stays at the head.
                // Pairs after the returned one stay queued.
                while (i < _TriggeredCheckList.Count && pairToReturn == false) {
                    if (_TriggeredCheckList[i].State == CandidatePairState.Waiting) {
                        waitingCandidatePair = _TriggeredCheckList[i];
                        pairsToRemove.Add(waitingCandidatePair);
                        pairToReturn = true;
                    } else {
                        // Remove all non-waiting pairs from the list
                        pairsToRemove.Add(_TriggeredCheckList[i]);
                    }
                    i++;
                }
                // Removal happens after the scan because the while loop walks the list by index,
                // and removing during the loop would shift it.
                foreach (var pairToRemove in pairsToRemove) {
                    _TriggeredCheckList.Remove(pairToRemove);
                }
            }

            if (pairToReturn) {
                return waitingCandidatePair;
            }

            // Ordinary pairs are not removed when they are handed out. The first Waiting pair
            // found is the highest-priority one, because AddToOrdinaryCheckList keeps the list in
            // descending priority.
            lock (_Lock) {
                foreach (var candidatePair in _OrdinaryCheckList.Values) {
                    if (candidatePair.State == CandidatePairState.Waiting) {
                        return candidatePair;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// All Candidate Pairs are in the Completed State(Failed, Closed, or Succeeded) and At Least One Candidate Pair has a Succeeded State.
        /// </summary>
        public bool AllCandidatePairsCompletedAndAtLeastOneSucceeded {
            get {
                var allCompleted = true;
                var atLeastOneSucceeded = false;

                // Any pair still awaiting relay permission means the checks are not complete.
                if (_WaitingForPermissionRequestResponseHash.Count > 0) {
                    return false;
                }

                lock (_Lock) {
                    foreach (var candidatePair in _OrdinaryCheckList.Values) {
                        // An empty ordinary list leaves allCompleted true but atLeastOneSucceeded
                        // false, so the result is false.
                        allCompleted =
                            allCompleted
                            && (candidatePair.State == CandidatePairState.Succeeded || candidatePair.State == CandidatePairState.Failed || candidatePair.State == CandidatePairState.Closed);
                        atLeastOneSucceeded = atLeastOneSucceeded || candidatePair.State == CandidatePairState.Succeeded;
                    }
                }

                return allCompleted && atLeastOneSucceeded;
            }
        }

        /// <summary>
        /// Original Relay Permissions Obtained is checked externally and passed into this method because of a possible edge case that could cause a deadlock.
        /// Example:
        /// The agent constantly has its CheckList locked and all the candidate pairs will be awaiting the response of the original relay permission.
        /// If the candidate pair checks the candidate type in the Stun Client to discover if the reflexive candidate is actually a relayed candidate,
        /// and the relayed candidate also itself is awaiting original relay permission responses, a deadlock will occur if the candidate pair
        /// synchronously waits for the response.
        /// Example:
        /// Remote Reflexive -> Local Relayed
        /// Stun Client recognizes the Local Relayed and begins processing waiting for the CheckList lock
        /// The Local Relayed has it's permission request processed, but the CheckList is locked, so it is waiting for it as well.
        /// </summary>
        /// <param name="pair"></param>
        /// <returns></returns>
        internal bool ProcessGotOriginalRelayPermission(CandidatePair pair) {
            var success = false;
            lock (_Lock) {
                // Only a New pair is moved into the ordinary list. A pair already advanced by a
                // triggered check is just dropped from the waiting hash.
                if (pair.State == CandidatePairState.New) {
                    success = AddToOrdinaryCheckList(pair);
                }
                var key = pair.ToStringNoType();
                _WaitingForPermissionRequestResponseHash.Remove(key);
            }
            pair.OnOriginalRelayPermissionsObtained = null;
            // This returns false when the pair was not New, or when a live pair with the same key
            // already holds the ordinary list slot.
            return success;
        }

        /// <summary>
        /// Connectivity Checks are Completed and None of the Candidate Pairs Succeeded.
        /// </summary>
        public bool ConnectivityChecksCompletedAndNoneSucceeded {
            get {
                lock (_Lock) {
                    // Pairs awaiting permission count as finished only once they are Failed or
                    // Closed.
                    foreach (var candidatePair in _WaitingForPermissionRequestResponseHash.Values) {
                        if (candidatePair.State != CandidatePairState.Failed && candidatePair.State != CandidatePairState.Closed) {
                            return false;
                        }
                    }
                    // Any ordinary pair in InProgress, Succeeded, Waiting or New makes this false.
                    // With both collections empty the result is true.
                    foreach (var candidatePair in _OrdinaryCheckList.Values) {
                        if (candidatePair.State == CandidatePairState.InProgress) {
                            return false;
                        } else if (candidatePair.State == CandidatePairState.Succeeded) {
                            return false;
                        } else if (candidatePair.State == CandidatePairState.Waiting) {
                            return false;
                        } else if (candidatePair.State == CandidatePairState.New) {
                            return false;
                        }
                    }
                    return true;
                }
            }
        }

        /// <summary>
        /// Only the ordinary list is consulted. Pairs awaiting relay permission do not count here.
        /// </summary>
        public bool ConnectivityChecksNotCompleted {
            get {
                lock (_Lock) {
                    foreach (var candidatePair in _OrdinaryCheckList.Values) {
                        if (candidatePair.State == CandidatePairState.InProgress) {
                            return true;
                        } else if (candidatePair.State == CandidatePairState.Waiting) {
                            return true;
                        } else if (candidatePair.State == CandidatePairState.New) {
                            return true;
                        }
                    }
                    return false;
                }
            }
        }

        /// <summary>
        /// One Candidate Pair Succeeded.
        /// </summary>
        public bool AtLeastOneCandidatePairSucceeded {
            get {
                lock (_Lock) {
                    foreach (var candidatePair in _OrdinaryCheckList.Values) {
                        if (candidatePair.State == CandidatePairState.Succeeded) {
                            return true;
                        }
                    }
                }
                return false;
            }
        }

        public void AddToTriggeredCheckList(CandidatePair pair, bool existing) {
            if (existing) {
                // An existing pair still in New was awaiting relay permission. Its callback and
                // flag are cleared, it goes straight into the ordinary list, and it leaves the
                // waiting hash.
                if (pair.State == CandidatePairState.New) {
                    pair.OnOriginalRelayPermissionsObtained = null;
                    pair.AwaitingOriginalRelayPermissions = false;
                    AddToOrdinaryCheckList(pair);
                    lock (_Lock) {
                        var originalPairKey = pair.ToStringNoType();
                        _WaitingForPermissionRequestResponseHash.Remove(originalPairKey);
                    }
                }
                // AddToOrdinaryCheckList sets the state to Waiting when it succeeds, so a New pair
                // promoted just above also falls into this branch and is queued as a triggered
                // check.
                if (pair.State == CandidatePairState.Waiting) {
                    lock (_Lock) {
                        if (_TriggeredCheckList.Contains(pair) == false) {
                            _TriggeredCheckList.Add(pair);
                        }
                    }
                } else if (pair.State == CandidatePairState.Failed) {
                    // A failed pair is queued again and reset to Waiting so it is checked again.
                    lock (_Lock) {
                        if (_TriggeredCheckList.Contains(pair) == false) {
                            _TriggeredCheckList.Add(pair);
                        }
                    }
                    pair.State = CandidatePairState.Waiting;
                }
            } else {
                // A pair that has not already succeeded is queued and added to the ordinary list.
                // A relayed local candidate first starts its permission requests.
                if (pair.State != CandidatePairState.Succeeded) {
                    if (pair.Local.Type == CandidateType.Relayed) {
                        pair.StartPermissionRequests();
                    }
                    lock (_Lock) {
                        if (_TriggeredCheckList.Contains(pair) == false) {
                            _TriggeredCheckList.Add(pair);
                        }
                    }
                    pair.AwaitingOriginalRelayPermissions = false;
                    AddToOrdinaryCheckList(pair);
                }
            }
        }

        internal void AddToAwaitingOriginalRelayPermissionsList(CandidatePair candidatePair) {
            lock (_Lock) {
                CandidatePair outCandidatePair = null;
                var candidatePairKey = candidatePair.ToStringNoType();
                // A second instance under the same key is stopped and not stored, and the same
                // instance added again is ignored. Permission requests therefore start once per
                // key.
                if (_WaitingForPermissionRequestResponseHash.TryGetValue(candidatePairKey, out outCandidatePair)) {
                    if (ReferenceEquals(candidatePair, outCandidatePair) == false) {
                        candidatePair.Stop();
                    }
                } else {
                    _WaitingForPermissionRequestResponseHash.Insert(candidatePairKey, candidatePair);
                    candidatePair.StartPermissionRequests();
                }
            }
        }

        /// <summary>
        /// There may already be a candidate pair for the same local - remote combination
        /// - if that's the case, we need to cancel the new pair that's trying to be added.
        /// </summary>
        /// <param name="candidatePair"></param>
        public bool AddToOrdinaryCheckList(CandidatePair candidatePair) {
            // A server-reflexive local candidate is replaced by its host base before the key is
            // built, so reflexive and host pairs over the same base share one key and one entry.
            if (candidatePair.Local.Type == CandidateType.ServerReflexive) {
                candidatePair.Local = ((LocalReflexiveCandidate) candidatePair.Local).LocalHostBaseCandidate;
            }
            CandidatePair outCandidatePair = null;
            var candidatePairKey = candidatePair.ToStringNoType();
            // A different pair under the same key blocks the addition while that pair is still
            // live. If it is Closed or Failed, it is removed from the list and the Insert below
            // stores the new pair under the same key.
            if (_OrdinaryCheckListHash.TryGetValue(candidatePairKey, out outCandidatePair)) {
                if (!outCandidatePair.Equals(candidatePair)) {
                    if (outCandidatePair.State != CandidatePairState.Closed && outCandidatePair.State != CandidatePairState.Failed) {
                        candidatePair.Stop();
                        return false;
                    } else {
                        _OrdinaryCheckList.Remove(outCandidatePair);
                    }
                }
            }
            // The new pair goes in before the first pair whose priority is less than or equal to
            // its own, which keeps descending order with the newest pair first among equals.
            // Example: priorities 9, 5, 3 plus a new 5 give 9, 5 (new), 5, 3.
            var index = 0;
            var inserted = false;
            lock (_Lock) {
                foreach (var orderedCandidatePair in _OrdinaryCheckList.Values) {
                    if (orderedCandidatePair.Priority <= candidatePair.Priority) {
                        _OrdinaryCheckList.Insert(index, candidatePair);
                        inserted = true;
                        break;
                    } else {
                        index++;
                    }
                }
                if (!inserted) {
                    _OrdinaryCheckList.Add(candidatePair);
                }
                candidatePair.State = CandidatePairState.Waiting;
                _OrdinaryCheckListHash.Insert(candidatePairKey, candidatePair);
            }
            return true;
        }

        /// <summary>
        /// The ordinary list is searched before the pairs awaiting permission. The IP is compared
        /// as an exact string together with the port, and null is returned when nothing matches.
        /// </summary>
        internal Candidate FindMatchingLocalCandidate(string ipAddress, int port) {
            lock (_Lock) {
                foreach (var pair in _OrdinaryCheckList.Values) {
                    if (pair.Local.IPAddress == ipAddress && pair.Local.Port == port) {
                        return pair.Local;
                    }
                }
            }

            lock (_Lock) {
                foreach (var pair in _WaitingForPermissionRequestResponseHash.Values) {
                    if (pair.Local.IPAddress == ipAddress && pair.Local.Port == port) {
                        return pair.Local;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Found = Pair is Found and Also Copies the Found Pair.
        /// NotFound = Pair is not found.
        /// </summary>
        /// <param name="local"></param>
        /// <param name="remote"></param>
        /// <returns></returns>
        public CandidatePair FindMatchingCandidatePair(Candidate local, Candidate remote) {
            CandidatePair outCandidatePair = null;
            string candidatePairKey = CandidatePair.ToString(local, remote, false);
            // The ordinary hash takes precedence, and the waiting hash is consulted only on a
            // miss. The result is null when neither holds the key.
            if (!_OrdinaryCheckListHash.TryGetValue(candidatePairKey, out outCandidatePair)) {
                _WaitingForPermissionRequestResponseHash.TryGetValue(candidatePairKey, out outCandidatePair);
            }
            return outCandidatePair;
        }

        public CandidatePair FindMatchingCandidatePair(CandidatePair cp) {
            Candidate local = cp.Local;
            Candidate remote = cp.Remote;
            return FindMatchingCandidatePair(local, remote);
        }

        public override string ToString() {
            var sb = new StringBuilder();
            lock (_Lock) {
                foreach (var candidatePair in _OrdinaryCheckList.Values) {
                    sb.Append(candidatePair.ToString() + "\n");
                }
                foreach (var candidatePair in _WaitingForPermissionRequestResponseHash.Values) {
                    sb.Append(candidatePair.ToString() + "\n");
                }
            }
            // The trailing newline is trimmed, so an empty check list gives an empty string.
            return sb.ToString().TrimEnd('\n');
        }

        #endregion


    }
}
