/*
 * A FrequentReadSynchronizedHash of string keys to CandidatePair values, built on the caller's
 * lock object; GetArray supplies typed arrays.
 */
using System.Collections.Concurrent;

namespace VALMEBEX.BelneLio.Ice
{
    class CandidatePairSynchronizedHash : FrequentReadSynchronizedHash<string, CandidatePair>
    {
        public CandidatePairSynchronizedHash(object _lock) : base(_lock)
        {

        }

        protected override CandidatePair[] GetArray(int count)
        {
            return new CandidatePair[count];
        }
    }
}
