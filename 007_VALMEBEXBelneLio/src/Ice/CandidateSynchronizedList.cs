/*
 * A FrequentReadSynchronizedList of Candidate built on the caller's lock object; GetArray supplies
 * typed arrays.
 */
using System.Collections.Concurrent;

namespace VALMEBEX.BelneLio.Ice
{
    class CandidateSynchronizedList : FrequentReadSynchronizedList<Candidate>
    {
        public CandidateSynchronizedList(object _lock) : base(_lock)
        {

        }

        protected override Candidate[] GetArray(int count)
        {
            return new Candidate[count];
        }
    }
}
