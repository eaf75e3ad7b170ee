using System;
using System.Linq;

namespace VALMEBEX.BelneLio.Ice
{
    /// <summary>
    /// Valid candidate pairs, keyed by ToStringNoType, with one entry per key. Adds, Clear and
    /// snapshots lock the lock object passed in by the owner.
    /// </summary>
    internal class ValidList
    {
        private readonly ManagedConcurrentDictionary<string, CandidatePair> _CandidatePairs;
        private readonly object _lock;
        private bool _stopped;

        /// <summary>
        /// Creates a new instance.
        /// </summary>
        public ValidList(object lockObject)
        {
            _lock = lockObject;

            _CandidatePairs = new ManagedConcurrentDictionary<string, CandidatePair>();
        }

        public bool AddCandidatePair(CandidatePair candidatePair)
        {
            // The unlocked check skips the lock after Clear. It is repeated inside the lock
            // because Clear may run in between.
            if (_stopped)
            {
                return false;
            }

            lock (_lock)
            {
                if (_stopped)
                {
                    return false;
                }

                var key = candidatePair.ToStringNoType();
                // An existing entry is kept. Returns true only if the stored pair has this pair's
                // Id, so a duplicate key with a different Id returns false.
                var valuePair = _CandidatePairs.AddOrUpdate(key, candidatePair, (k, cp) => { return cp; });
                return valuePair.Id == candidatePair.Id;
            }
        }

        public void Clear()
        {
            // Set before locking so new adds are refused while the pairs are being stopped.
            _stopped = true;
            lock (_lock)
            {
                foreach (var candidatePair in _CandidatePairs.Values)
                {
                    candidatePair.Stop();
                }

                _CandidatePairs.Clear();
            }
        }

        public CandidatePair[] CandidatePairs
        {
            get
            {
                var index = 0;
                lock (_lock)
                {
                    var candidatePairs = new CandidatePair[_CandidatePairs.Count];
                    foreach (var candidatePair in _CandidatePairs.Values)
                    {
                        candidatePairs[index++] = candidatePair;
                    }
                    return candidatePairs;
                }
            }
        }

        public CandidatePair NominatedPairWithHighestPriority
        {
            get
            {
                CandidatePair nominatedPair = null;
                // Starts at 0, so a pair with priority 0 or below is never returned. Returns null
                // when no nominated, succeeded and usable pair exists.
                long highestPriority = 0;
                var validList = false;

                // even though the nominated pair may be in a succeeded state, it may still be closing, failed,
                // or closed at the time we're attempting to capture media to send. so we need to check the
                // local / remote state (depending upon whether they are candidates are relayed) before we
                // capture from the send capturer.
                foreach (var pair in CandidatePairs)
                {
                    if (pair.Nominated && pair.State == CandidatePairState.Succeeded)
                    {
                        if (pair.Local.Type == CandidateType.Relayed)
                        {
                            var localRelayedCandidate = (LocalRelayedCandidate)pair.Local;
                            if (localRelayedCandidate.RelayState != LocalRelayedCandidateState.Closed
                                && localRelayedCandidate.RelayState != LocalRelayedCandidateState.Closing
                                && localRelayedCandidate.RelayState != LocalRelayedCandidateState.Failed)
                            {
                                validList = true;
                            }
                        }
                        else
                        {
                            validList = true;
                        }

                        if (validList)
                        {
                            // Strictly greater, so on equal priority the first pair in snapshot
                            // order wins.
                            if (pair.Priority > highestPriority)
                            {
                                nominatedPair = pair;
                                highestPriority = pair.Priority;
                            }

                            // the nominated pair is valid - whether it has a higher priority isn't guaranteed
                            // though, we just keep going through all the nominated pairs in the list
                            validList = false;
                        }
                    }
                }

                return nominatedPair;
            }
        }

        public CandidatePair FindMatchingCandidatePair(Candidate local, Candidate remote)
        {
            CandidatePair candidatePair = null;

            // Reads without taking the lock. Returns null when no pair has this key.
            _CandidatePairs.TryGetValue(CandidatePair.ToString(local, remote, false), out candidatePair);

            return candidatePair;
        }
    }
}
