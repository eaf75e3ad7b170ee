/*
 * A FrequentReadSynchronizedList of CandidatePair built on the caller's lock object; GetArray
 * supplies typed arrays.
 */
using System.Collections.Concurrent;

namespace VALMEBEX.BelneLio.Ice
{
    class CandidatePairSynchronizedList : FrequentReadSynchronizedList<CandidatePair>
    {
        public CandidatePairSynchronizedList(object _lock) : base(_lock)
        {

        }

        protected override CandidatePair[] GetArray(int count)
        {
            return new CandidatePair[count];
        }
    }
}
