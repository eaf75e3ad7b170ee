/*
 * A local candidate that sends the same way as a host candidate. Assigning LocalHostBaseCandidate
 * copies that candidate's application-data and STUN dispatch delegates onto this one. Construction
 * otherwise matches Candidate and passes the related address and port through.
 */
using System.Collections.Concurrent;
using System.Linq.Expressions;

using VALMEBEX.BelneLio.Rtp;
using VALMEBEX.BelneLio.Stun;

namespace VALMEBEX.BelneLio.Ice
{
    class LocalReflexiveCandidate : Candidate
    {
        private Candidate _Base;

        internal Candidate LocalHostBaseCandidate
        {
            get
            {
                return _Base;
            }
            // The delegates are copied at assignment time, so later changes on the base candidate
            // are not picked up; a null value throws when its delegates are read.
            set
            {
                _Base = value;
                DispatchApplicationData = value.DispatchApplicationData;
                DispatchStunMessage = value.DispatchStunMessage;
            }
        }

        public LocalReflexiveCandidate(object lockObject, string foundation, ProtocolType protocol, string address, int port, CandidateType type, 
            string relatedAddress, int relatedPort) : this(lockObject, foundation, protocol, address, port, type, relatedAddress, relatedPort, null)
        {
        }

        public LocalReflexiveCandidate(object lockObject, string foundation, ProtocolType protocol, string address, int port, CandidateType type,
            string relatedAddress, int relatedPort, LogContext context) : base(lockObject, foundation, protocol, address, port, type, relatedAddress, relatedPort, context)
        {

        }
    }
}
